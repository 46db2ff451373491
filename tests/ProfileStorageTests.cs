/*
 * Tests migrating the Profile.aws of the <<ACADMPP>> profile from the source to the target
 * installation through the migrator that GetProfileStorageMigrator returns. Each test runs
 * MigrateStorage, which builds the migrator for the two product keys, sets whether tool palette
 * groups move, runs it and loads the target file back. The sections checked are ToolPaletteScheme,
 * AuthorPaletteScheme and AcApData/ToolsInfo. MessageLog collects the lines the migrator logs in
 * memory so tests can look for them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.CustomMigrator;
using Xunit;

namespace VerticalAdMigrator.Tests
{
    /// <summary>Profile storage migration through GetProfileStorageMigrator.</summary>
    public class ProfileStorageTests : InstalledProductsTest
    {
        /// <summary>
        /// xUnit builds one instance per test, so Messages holds only this test's log lines.
        /// </summary>
        private readonly MessageLog log = new MessageLog();

        private string SourceStorage => Source("roaming/Support/Profiles/<<ACADMPP>>/Profile.aws");
        private string TargetStorage => Target("roaming/Support/Profiles/<<ACADMPP>>/Profile.aws");

        private XElement MigrateStorage(bool toolPaletteGroups = true)
        {
            ProfileStorageMigrator migrator = VertAdMigrator.GetProfileStorageMigrator(log, StandInInstallation.SourceKey, StandInInstallation.TargetKey, "<<ACADMPP>>");
            migrator.ShouldMigrateToolPaletteGroups = toolPaletteGroups;
            migrator.Migrate();
            // Reloads the target from disk, so the asserts see what the migrator wrote, not an
            // in-memory copy.
            return XElement.Load(TargetStorage);
        }

        [Fact]
        public void ProfileStorageMigrator_MovesPaletteSchemesAndToolsInfoToTheTarget()
        {
            Assert.True(VertAdMigrator.SupportToolPaletteMigration());

            XElement target = MigrateStorage();

            Assert.Equal("Mechanical 2021", (string)target.Element("ToolPaletteScheme").Attribute("Name"));
            Assert.Equal("My Tools", (string)target.Element("AuthorPaletteScheme").Attribute("Name"));
            Assert.Equal("My Catalog", (string)target.Element("AcApData").Element("ToolsInfo").Attribute("Catalog"));
        }

        [Fact]
        public void EachSection_AppendedWhenTheTargetHasNone_ReplacingTheTargetsWhenItHasOne()
        {
            // The target starts with AuthorPaletteScheme and ToolsInfo but no ToolPaletteScheme;
            // the asserts expect exactly one of each, all from the source, so existing sections
            // are replaced, not duplicated, and the missing one is added.
            File.WriteAllText(TargetStorage, "<StorageRoot><AuthorPaletteScheme Name=\"Theirs\" /><AcApData><ToolsInfo Catalog=\"Theirs\" /></AcApData></StorageRoot>");

            XElement target = MigrateStorage();

            Assert.Equal(new[] { "Mechanical 2021" }, target.Elements("ToolPaletteScheme").Select(e => (string)e.Attribute("Name")));
            Assert.Equal(new[] { "My Tools" }, target.Elements("AuthorPaletteScheme").Select(e => (string)e.Attribute("Name")));
            Assert.Equal(new[] { "My Catalog" }, target.Element("AcApData").Elements("ToolsInfo").Select(e => (string)e.Attribute("Catalog")));
        }

        [Fact]
        public void SourceWithoutThem_LeavesTheTargetAsItWas_AndLogsIt()
        {
            // A source whose AcApData is empty lacks all three sections; the target is then
            // compared node by node with its state before migrating.
            File.WriteAllText(SourceStorage, "<StorageRoot><AcApData /></StorageRoot>");
            XElement before = XElement.Load(TargetStorage);

            XElement target = MigrateStorage();

            Assert.True(XNode.DeepEquals(before, target));
            Assert.Contains("Tool Palette Schemes are NOT found in src, skip migrate", log.Messages);
            Assert.Contains("Author Palette Schemes are NOT found in src, skip migrate", log.Messages);
            Assert.Contains("Tools Info are NOT found in src, skip migrate", log.Messages);
        }

        [Fact]
        public void WithToolPaletteGroupsOff_NothingOfThemMoves()
        {
            XElement before = XElement.Load(TargetStorage);

            // With the flag off the target is unchanged and the migrator logs nothing at all, not
            // even the skip messages.
            XElement target = MigrateStorage(toolPaletteGroups: false);

            Assert.True(XNode.DeepEquals(before, target));
            Assert.Empty(log.Messages);
        }

        /// <summary>
        /// Keeps every logged line in order so tests can look for exact messages.
        /// </summary>
        private class MessageLog : IFileLog
        {
            public readonly List<string> Messages = new List<string>();

            public void Log(string message)
            {
                Messages.Add(message);
            }
        }
    }
}
