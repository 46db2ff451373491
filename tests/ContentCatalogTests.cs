/*
 * Tests of the content catalog migration, each run on a fresh temporary folder: the constructor
 * creates it and Dispose deletes it with everything in it. File tests write source and destination
 * part files with WritePart, run one FilesAction through Run, and check which files end up in the
 * destination. Registry tests write values under a key of their own in HKEY_CURRENT_USER and check
 * the values after the run. The last test saves a config to XML and reads it back.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static VerticalAdMigrator.VertContentCatalogMigratorConfig;

namespace VerticalAdMigrator.Tests
{
    /// <summary>Content catalog migration from a config.</summary>
    public class ContentCatalogTests : IDisposable
    {
        // Catalog folders end in "/": the code cuts the catalog file name off at the last "\\".
        private readonly string root = Path.Combine(Path.GetTempPath(), "catalog-" + Guid.NewGuid().ToString("N")) + "/";
        /// <summary>
        /// The source and destination catalog folders; like root, they end in "/" so file names can
        /// be appended directly.
        /// </summary>
        private string Src => root + "src/";
        private string Dst => root + "dst/";

        public ContentCatalogTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Writes part file name.xml into folder, with fileMigrate as "true" or "false", the part's
        /// GUID as Catalog_PartID, name.dwg as its Recipe and name.png as its image link, then
        /// writes the image and drawing files unless turned off. Returns the GUID so a test can
        /// give a second part the same one.
        /// </summary>
        private Guid WritePart(string folder, string name, bool fileMigrate, bool image = true, bool drawing = true, Guid? guid = null)
        {
            Directory.CreateDirectory(folder);
            Guid id = guid ?? Guid.NewGuid();
            File.WriteAllText(folder + name + ".xml",
                $@"<pXMLTable fileMigrate=""{fileMigrate.ToString().ToLower()}"" xmlns:xlink=""http://www.w3.org/1999/xlink"">
  <ColumnConst context=""Catalog_PartID"">{id}</ColumnConst>
  <ColumnConstView><Recipe>{name}.dwg</Recipe><Images><URL xlink:href=""{name}.png""/></Images></ColumnConstView>
</pXMLTable>");
            if (image)
                File.WriteAllText(folder + name + ".png", "image of " + name);
            if (drawing)
                File.WriteAllText(folder + name + ".dwg", "drawing of " + name);
            return id;
        }

        /// <summary>
        /// Wraps the actions in one action group of a new config and returns what RunMigrate gives.
        /// </summary>
        private static bool Run(params IAction[] actions)
        {
            var group = new ActionGroup();
            group.Actions.AddRange(actions);
            var config = new VertContentCatalogMigratorConfig();
            config.ActionGroups.Add(group);
            return VertContentCatalogMigratorCore.RunMigrate(config);
        }

        /// <summary>
        /// The catalog paths end in "\\catalog.apc". Since the code cuts at the last "\\",
        /// "&lt;root&gt;src/\\catalog.apc" leaves "&lt;root&gt;src/" as the folder the part files
        /// are read from.
        /// </summary>
        private bool MigrateFiles(bool migrateAll = false, bool overwriteMigratable = false)
        {
            return Run(new FilesAction
            {
                SourceAPC = Src + "\\catalog.apc",
                DestinationAPC = Dst + "\\catalog.apc",
                MigrateAllSourceParts = migrateAll,
                OverwriteMigratableParts = overwriteMigratable
            });
        }

        [Fact]
        public void RunMigrate_CopiesPartWithItsImageAndDrawing()
        {
            WritePart(Src, "bolt", true);

            Assert.True(MigrateFiles());

            // The part file is expected to be copied unchanged, next to its image and drawing.
            Assert.Equal(File.ReadAllText(Src + "bolt.xml"), File.ReadAllText(Dst + "bolt.xml"));
            Assert.Equal("image of bolt", File.ReadAllText(Dst + "bolt.png"));
            Assert.Equal("drawing of bolt", File.ReadAllText(Dst + "bolt.dwg"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PartNotMarkedFileMigrate_CopiedOnlyWhenMigrateAllSourceParts(bool migrateAll)
        {
            WritePart(Src, "nut", false);

            MigrateFiles(migrateAll);

            // A part whose fileMigrate is false reaches the destination only when
            // MigrateAllSourceParts is set.
            Assert.Equal(migrateAll, File.Exists(Dst + "nut.xml"));
        }

        [Theory]
        [InlineData(false, false, true)]
        [InlineData(true, false, false)]
        [InlineData(true, true, true)]
        public void DestinationPartOfSameGuid_ReplacedAndRenamedDel_UnlessMigratableAndNotOverwritten(bool destMarked, bool overwriteMigratable, bool replaced)
        {
            // Cases: an unmarked destination part is always replaced. A marked one is replaced
            // only with OverwriteMigratableParts. A replaced part file is kept renamed as
            // oldbolt.xml.del.
            Guid id = WritePart(Src, "bolt", true);
            // The destination part has another file name but the same GUID, so the migration
            // treats it as the same part.
            WritePart(Dst, "oldbolt", destMarked, guid: id);

            MigrateFiles(overwriteMigratable: overwriteMigratable);

            Assert.Equal(replaced, File.Exists(Dst + "bolt.xml"));
            Assert.Equal(replaced, File.Exists(Dst + "oldbolt.xml.del"));
            Assert.Equal(!replaced, File.Exists(Dst + "oldbolt.xml"));
        }

        [Fact]
        public void TakenImageAndDrawingNames_GetSerialNames_AndCopiedPartFileIsRewritten()
        {
            WritePart(Src, "bolt", true);
            // The destination already holds bolt.png and bolt.dwg, so the copies are expected as
            // bolt1.png and bolt1.dwg, leaving the existing files untouched.
            Directory.CreateDirectory(Dst);
            File.WriteAllText(Dst + "bolt.png", "another image");
            File.WriteAllText(Dst + "bolt.dwg", "another drawing");

            MigrateFiles();

            Assert.Equal("another image", File.ReadAllText(Dst + "bolt.png"));
            Assert.Equal("image of bolt", File.ReadAllText(Dst + "bolt1.png"));
            Assert.Equal("drawing of bolt", File.ReadAllText(Dst + "bolt1.dwg"));
            var part = new VertContentCatalogMigratorCore.Part();
            // Reads only the Image and Recipe entries of the copied part file, which should now
            // name the serial files.
            Assert.True(part.LoadFromXML(Dst + "bolt.xml", VertContentCatalogMigratorCore.Part.Property.Image, VertContentCatalogMigratorCore.Part.Property.Recipe));
            Assert.Equal("bolt1.png", part.Image);
            Assert.Equal("bolt1.dwg", part.Recipe);
        }

        [Theory]
        [InlineData(false, true, false)]
        [InlineData(true, false, false)]
        [InlineData(false, true, true)]
        public void PartWithoutItsImageOrDrawing_NotCopied_AndDestinationPartOfSameGuidKept(bool image, bool drawing, bool destPart)
        {
            // Cases: no image; no drawing; no image with a destination part of the same GUID. In
            // each, nothing is copied and any destination part stays as it was.
            Guid id = WritePart(Src, "bolt", true, image, drawing);
            if (destPart)
                WritePart(Dst, "oldbolt", false, guid: id);
            // MEPCMFlag turns on the migrator's log, c:\cm_logger.txt, a file name in the current folder here
            using (RegistryKey flag = Registry.CurrentUser.CreateSubKey(@"Software\Autodesk\AutoCAD"))
                flag.SetValue("MEPCMFlag", "true");
            // The log's name is taken relative to the current folder, so the test switches to root
            // to keep the log inside the temporary folder. The finally block restores the folder
            // and removes the flag even when the run throws.
            string folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = root;
            try
            {
                MigrateFiles();
            }
            finally
            {
                Environment.CurrentDirectory = folder;
                using (RegistryKey flag = Registry.CurrentUser.OpenSubKey(@"Software\Autodesk\AutoCAD", true))
                    flag.DeleteValue("MEPCMFlag");
            }

            Assert.False(File.Exists(Dst + "bolt.xml"));
            Assert.Equal(destPart, File.Exists(Dst + "oldbolt.xml"));
            // The log must not report the part as migrated.
            Assert.DoesNotContain("is migrated", File.ReadAllText(root + @"c:\cm_logger.txt"));
        }

        [Fact]
        public void RegAppend_SetsAbsentValue_KeepsPresentOne_AndRenumbersSupportPaths()
        {
            // A key unique to this run, so parallel or repeated runs do not share values.
            string key = @"Software\VertAdMigratorTests\" + Guid.NewGuid().ToString("N");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
            {
                k.SetValue("Path2", "b.apc");
                k.SetValue("Path5", "c.apc");
            }

            // Path7 is absent and is set; Path2 is present, so it keeps b.apc rather than taking
            // other.apc. The values are then renumbered from 0 in their old order: Path2 b.apc,
            // Path5 c.apc, Path7 new.apc become path0, path1, path2.
            Run(new RegAction { Fullname = @"HKEY_CURRENT_USER\" + key + @"\Path7", Value = "new.apc" },
                new RegAction { Fullname = @"HKEY_CURRENT_USER\" + key + @"\Path2", Value = "other.apc" });

            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
            {
                Assert.Equal(new[] { "path0", "path1", "path2" }, k.GetValueNames().OrderBy(n => n));
                Assert.Equal(new[] { "b.apc", "c.apc", "new.apc" }, new[] { "path0", "path1", "path2" }.Select(n => k.GetValue(n)));
            }
        }

        [Fact]
        public void CatalogPackage_SourceCatalogPathWithForwardSlashes_IsAppendedToTheTargetCatalog()
        {
            string key = @"Software\VertAdMigratorTests\" + Guid.NewGuid().ToString("N");
            // The source profile's catalog path uses forward slashes, and the target profile
            // already lists another catalog.
            foreach (var (release, apc) in new[] { ("Src", "C:/Catalogs/Pipe.apc"), ("Dst", @"C:\Catalogs\Duct.apc") })
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key + @"\" + release))
                    k.SetValue("AllUsersFolder", @"C:\ProgramData\Autodesk\");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key + @"\" + release + @"\Profiles\P\Preferences\AecbCatalog\Cat1"))
                    k.SetValue("Path0", apc);
            }

            // Migrate takes the profile name, then the source and target registry root keys.
            Assert.True(new VertContentCatalogMigratorImp().Migrate("P", key + @"\Src", key + @"\Dst"));

            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key + @"\Dst\Profiles\P\Preferences\AecbCatalog\Cat1"))
                Assert.Contains(@"c:\catalogs\pipe.apc", k.GetValueNames().Select(n => k.GetValue(n)));
        }

        [Fact]
        public void SaveToXML_ThenReadFromXML_GivesTheSameActions()
        {
            var group = new ActionGroup();
            group.Actions.Add(new FilesAction { SourceAPC = "a.apc", DestinationAPC = "b.apc", MigrateAllSourceParts = true, OverwriteHighVersionParts = true });
            group.Actions.Add(new RegAction { Fullname = @"HKEY_CURRENT_USER\Software\Catalog\Path0", Value = "b.apc" });
            var config = new VertContentCatalogMigratorConfig();
            config.ActionGroups.Add(group);

            config.SaveToXML(root + "config.xml");
            var read = new VertContentCatalogMigratorConfig();
            read.ReadFromXML(root + "config.xml");

            // Each group's XML must match after the round trip, and each action must come back as
            // its own type.
            Assert.Equal(config.ActionGroups.Select(g => g.ToXML().ToString()), read.ActionGroups.Select(g => g.ToXML().ToString()));
            Assert.IsType<FilesAction>(read.ActionGroups[0].Actions[0]);
            Assert.IsType<RegAction>(read.ActionGroups[0].Actions[1]);
        }
    }
}
