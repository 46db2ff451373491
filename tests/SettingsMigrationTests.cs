/*
 * Tests rule-driven settings migration. Each test writes its own rules into AmAdMigrator.xml, or
 * keeps the shipped ones, then seeds source and target profile values and files, runs PreProcess
 * then Start, and checks the target registry and folders. Registry rules Retain, Overwrite and
 * Delete act on one value, on all values of a key, or on a key tree when recursive is set. File
 * rules copy by extension with optional overwrite and backup, or delete by extension, by name or a
 * whole folder. Several tests change the target between PreProcess and Start, checking that Start
 * works from the target as it was at PreProcess.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace VerticalAdMigrator.Tests
{
    /// <summary>Settings migration by rules, PreProcess then Start.</summary>
    public class SettingsMigrationTests : InstalledProductsTest
    {
        [Fact]
        public void PreProcessThenStart_AppliesTheShippedRules_AndLogsBothSections()
        {
            // Runs with the rules shipped in the laid-out install folder.
            Migrate();

            // Path values must end up pointing into the target folders, e.g. ToolPalettePath
            // becomes Target("roaming/Support/ToolPalette").
            Assert.Equal(Target("roaming/Support/ToolPalette"), TargetValue("General", "ToolPalettePath"));
            Assert.Equal("33,40,48", TargetValue("Drawing Window", "ModelBackground"));
            Assert.Equal("ACM2022", TargetValue("Acadm", "Version"));
            Assert.Equal("aliases of 2021", File.ReadAllText(Target("roaming/Support/acadm.pgp")));
            Assert.False(File.Exists(Target("local/Support/acadm.mnr")));
            // The log must hold a PreProcess and then a PostProcess Section, in that order.
            XDocument log = XDocument.Parse(File.ReadAllText(Target("roaming/Migration\\ammigration.xml")));
            Assert.Equal(new[] { "PreProcess", "PostProcess" }, log.Root.Elements("Section").Select(s => (string)s.Attribute("Name")));
        }

        [Fact]
        public void RetainOneValue_FromBackup_ElseFromDefaultValue_ElseFromSourceReencodedForTarget()
        {
            // Three Retain rules test the order of fallbacks: a backed-up target value first, then
            // DefaultValue with %RoamableRootFolder% expanded, then the source value with its
            // source folder rewritten to the target's.
            WriteRules(@"<RegRule><RegKey>General</RegKey><ValueName>Kept</ValueName><Action>Retain</Action></RegRule>
                <RegRule><RegKey>General</RegKey><ValueName>Defaulted</ValueName><Action>Retain</Action><DefaultValue>%RoamableRootFolder%Defaults</DefaultValue></RegRule>
                <RegRule><RegKey>General</RegKey><ValueName>FromSource</ValueName><Action>Retain</Action></RegRule>");
            using (RegistryKey general = SourceProfile("General"))
            {
                general.SetValue("Kept", "source");
                general.SetValue("Defaulted", "source");
                general.SetValue("FromSource", Source("roaming/Support/Fonts"));
            }
            using (RegistryKey general = TargetProfile("General"))
                general.SetValue("Kept", "target");

            // PreProcess runs alone so Kept can be changed before Start; the assert expects the
            // value from before PreProcess, target, to win.
            PreProcess();
            using (RegistryKey general = TargetProfile("General"))
                general.SetValue("Kept", "changed by the host");
            VertAdMigrator.Start();

            Assert.Equal("target", TargetValue("General", "Kept"));
            // %RoamableRootFolder%Defaults expands to Target("roaming/Defaults"), taking
            // precedence over the value the source holds.
            Assert.Equal(Target("roaming/Defaults"), TargetValue("General", "Defaulted"));
            // The source path Source("roaming/Support/Fonts") must come back as
            // Target("roaming/Support/Fonts").
            Assert.Equal(Target("roaming/Support/Fonts"), TargetValue("General", "FromSource"));
        }

        [Fact]
        public void Overwrite_OneValue_AllValuesOfTheKey_AndRecursively()
        {
            // A ValueName limits Overwrite to that value; without one, every value of Colors is
            // copied but not its Sub subkey; recursive="1" also copies the subkeys of Dialogs.
            WriteRules(@"<RegRule><RegKey>General</RegKey><ValueName>A</ValueName><Action>Overwrite</Action></RegRule>
                <RegRule><RegKey>Colors</RegKey><Action>Overwrite</Action></RegRule>
                <RegRule><RegKey>Dialogs</RegKey><Action recursive=""1"">Overwrite</Action></RegRule>");
            WriteGeneralColorsAndDialogs(subKey => SourceProfile(subKey), "source");
            using (RegistryKey general = TargetProfile("General"))
            {
                general.SetValue("A", "target");
                general.SetValue("B", "target");
            }
            // Target-only values such as Z and Dialogs\Save must survive, since Overwrite copies
            // source values without clearing the target's.
            TargetProfile("Colors").SetValue("Z", "target");
            TargetProfile(@"Dialogs\Save").SetValue("Size", "target");

            Migrate();

            Assert.Equal("source", TargetValue("General", "A"));
            Assert.Equal("target", TargetValue("General", "B"));
            Assert.Equal("source", TargetValue("Colors", "X"));
            Assert.Equal("target", TargetValue("Colors", "Z"));
            // Colors\Sub exists only in the source and must not be created, because the Colors
            // rule is not recursive.
            Assert.Null(TargetValue(@"Colors\Sub", "V"));
            Assert.Equal("source", TargetValue(@"Dialogs\Open", "Size"));
            Assert.Equal("target", TargetValue(@"Dialogs\Save", "Size"));
        }

        [Fact]
        public void Delete_OneValue_AllValuesOfTheKey_AndTheKeyRecursively()
        {
            // The same three scopes for Delete: one value, every value of Colors while Sub stays,
            // and the whole Dialogs tree.
            WriteRules(@"<RegRule><RegKey>General</RegKey><ValueName>A</ValueName><Action>Delete</Action></RegRule>
                <RegRule><RegKey>Colors</RegKey><Action>Delete</Action></RegRule>
                <RegRule><RegKey>Dialogs</RegKey><Action recursive=""1"">Delete</Action></RegRule>");
            WriteGeneralColorsAndDialogs(subKey => TargetProfile(subKey), "target");

            Migrate();

            Assert.Null(TargetValue("General", "A"));
            Assert.Equal("target", TargetValue("General", "B"));
            Assert.Null(TargetValue("Colors", "X"));
            Assert.Equal("target", TargetValue(@"Colors\Sub", "V"));
            // The Dialogs key itself must be gone, not just emptied.
            Assert.Null(TargetProfile("").OpenSubKey("Dialogs"));
        }

        /// <summary>General A and B, Colors X with Sub\V, Dialogs\Open Size: all set to value in the profile.</summary>
        private static void WriteGeneralColorsAndDialogs(Func<string, RegistryKey> profile, string value)
        {
            using (RegistryKey general = profile("General"))
            {
                general.SetValue("A", value);
                general.SetValue("B", value);
            }
            using (RegistryKey colors = profile("Colors"))
            {
                colors.SetValue("X", value);
                colors.CreateSubKey("Sub").SetValue("V", value);
            }
            // The nested path creates Dialogs and Open in one call.
            profile(@"Dialogs\Open").SetValue("Size", value);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CopyFileRule_CopiesNewFiles_AndReplacesOnlyWithOverwrite_KeepingABak(bool overwrite)
        {
            // acadm.lin exists only in the source and is copied either way; acadm.pgp exists in
            // both and is replaced only when overwrite is 1, with the old target kept as
            // acadm.pgp.bak.
            WriteRules($@"<FileRule><Copy overwrite=""{(overwrite ? 1 : 0)}"" backup=""1"">
                <SrcDir>%RoamableRootFolder%Support</SrcDir><DestDir>%RoamableRootFolder%Support</DestDir><Extensions>pgp;lin</Extensions></Copy></FileRule>");
            File.WriteAllText(Source("roaming/Support/acadm.lin"), "lines of 2021");

            Migrate();

            Assert.Equal("lines of 2021", File.ReadAllText(Target("roaming/Support/acadm.lin")));
            // E.g. with overwrite the target pgp holds aliases of 2021 and the .bak aliases of
            // 2022; without it the pgp keeps aliases of 2022 and no .bak exists.
            Assert.Equal(overwrite ? "aliases of 2021" : "aliases of 2022", File.ReadAllText(Target("roaming/Support/acadm.pgp")));
            Assert.Equal(overwrite, File.Exists(Target("roaming/Support/acadm.pgp.bak")));
            if (overwrite)
                Assert.Equal("aliases of 2022", File.ReadAllText(Target("roaming/Support/acadm.pgp.bak")));
        }

        [Fact]
        public void DeleteFileRule_ByExtension_ByName_AndAWholeFolderWithItsBackup()
        {
            // Delete by extension keeps other files in the folder such as acadm.cfg, Specific
            // keeps other.pgp, and Dir delete="1" removes the folder while backup="1" keeps its
            // content in a sibling named Old_backup.
            WriteRules(@"<FileRule><Delete><Dir>%LocalRootFolder%Support</Dir><Extensions>mnr</Extensions></Delete></FileRule>
                <FileRule><Delete><Dir>%RoamableRootFolder%Support</Dir><Specific>acadm.pgp</Specific></Delete></FileRule>
                <FileRule><Delete backup=""1""><Dir delete=""1"">%RoamableRootFolder%Old</Dir></Delete></FileRule>");
            File.WriteAllText(Target("local/Support/acadm.cfg"), "settings");
            File.WriteAllText(Target("roaming/Support/other.pgp"), "aliases");
            Directory.CreateDirectory(Target("roaming/Old"));
            File.WriteAllText(Target("roaming/Old/a.txt"), "old");

            Migrate();

            Assert.False(File.Exists(Target("local/Support/acadm.mnr")));
            Assert.True(File.Exists(Target("local/Support/acadm.cfg")));
            Assert.False(File.Exists(Target("roaming/Support/acadm.pgp")));
            Assert.True(File.Exists(Target("roaming/Support/other.pgp")));
            Assert.False(Directory.Exists(Target("roaming/Old")));
            Assert.Equal("old", File.ReadAllText(Target("roaming/Old_backup/a.txt")));
        }

        [Fact]
        public void AcmTemplates_CopiedOnlyWhenTheTargetTemplateFolderChanged()
        {
            // No rules, so the template copy checked here does not come from a FileRule.
            WriteRules("");
            string template = Target("local/Acadm\\Template/ACM_ISO.dwt");

            // First run: nothing is written into the target Template folder between PreProcess and
            // Start, so the 2022 template stays.
            Migrate();
            Assert.Equal("ISO template of 2022", File.ReadAllText(template));

            PreProcess();
            // Writing into the target Template folder after PreProcess counts as a change, after
            // which Start copies the 2021 ACM template over.
            File.WriteAllText(Target("local/Template/Migrated.dwt"), "template migrated by the host");
            Thread.Sleep(500);
            VertAdMigrator.Start();
            Assert.Equal("ISO template of 2021", File.ReadAllText(template));
        }

        [Fact]
        public void Start_RemovesTargetProfilesInNeitherTheSourceNorTheBackup()
        {
            // No rules, so profile cleanup is the only effect checked.
            WriteRules("");
            TargetProfile("General", "TargetOnly").SetValue("A", "target");
            SourceProfile("General", "Shared").SetValue("A", "source");

            PreProcess();
            TargetProfile("General", "Shared").SetValue("A", "migrated by the host");
            // Stray is made after PreProcess and is absent from the source, so Start removes it;
            // TargetOnly, present at PreProcess, and Shared, present in the source, stay.
            TargetProfile("General", "Stray").SetValue("A", "made by the host");
            VertAdMigrator.Start();

            string[] profiles = Registry.CurrentUser.OpenSubKey(StandInInstallation.TargetKey + @"\Profiles").GetSubKeyNames();
            // Compared lowercased and sorted, so neither case nor listing order matters.
            Assert.Equal(new[] { "<<acadmpp>>", "shared", "targetonly" }, profiles.Select(p => p.ToLowerInvariant()).OrderBy(p => p));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NoIdentityIni_OrAnEmptySourceKey_NothingIsMigrated(bool noIdentityIni)
        {
            // Two cases: identity.ini is removed while the source key is valid, or identity.ini
            // stays and the source key is empty; either way nothing may change.
            if (noIdentityIni)
                File.Delete(Install + "identity.ini");

            VertAdMigrator.PreProcess(noIdentityIni ? StandInInstallation.SourceKey : "", new ArrayList());
            VertAdMigrator.Start();

            // ModelBackground keeps the target's 255,255,255 rather than the migrated 33,40,48,
            // and no migration log is written.
            Assert.Equal("255,255,255", TargetValue("Drawing Window", "ModelBackground"));
            Assert.False(File.Exists(Target("roaming/Migration\\ammigration.xml")));
        }

        [Fact]
        public void RestoreRegistryFromBackupTree_WritesBackTheBackedUpValues()
        {
            var regUtils = new AmRegistryUtils(null, null);
            // Not valid until CreateBackupRegTree has run.
            Assert.False(regUtils.IsBackupValid());
            // Backs up the target Profiles tree given as a path under HKEY_CURRENT_USER, unlike
            // VerticalRegKeyBackup, which takes an open key.
            regUtils.CreateBackupRegTree(StandInInstallation.TargetKey + @"\Profiles");
            using (RegistryKey general = TargetProfile("General"))
                general.SetValue("WSCURRENT", "Drafting");

            // Restoring against HKEY_CURRENT_USER writes the backed-up value over the later
            // change, so WSCURRENT goes back to Mechanical.
            regUtils.RestoreRegistryFromBackupTree(Registry.CurrentUser);

            Assert.Equal("Mechanical", TargetValue("General", "WSCURRENT"));
        }
    }
}
