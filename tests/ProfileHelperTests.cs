/*
 * Tests the registry profile helpers of VertAdMigrator against the laid-out target product. These
 * helpers list profile names with <<ACADMPP>> first, open a profile key, or FixedProfile when no
 * profile is named, and set the workspace name in both the profile and its General subkey. The
 * file also checks that GetSourceProductInfo reports the source product once PreProcess has run.
 * It checks too that VerticalHelp writes the help page and topic to the console, which the test
 * captures.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.CustomMigrator;
using Microsoft.Win32;
using Xunit;

namespace VerticalAdMigrator.Tests
{
    /// <summary>The profile helpers and the help that the host calls.</summary>
    public class ProfileHelperTests : InstalledProductsTest
    {
        private const string TargetKey = StandInInstallation.TargetKey;

        [Fact]
        public void ProfileHelpers_ListTheProfiles_AndSetTheWorkspaceOfEach()
        {
            string[] profiles = VertAdMigrator.GetProfiles(TargetKey);

            Assert.Equal(new[] { "<<ACADMPP>>" }, profiles);
            // The asserts read back both places the name is written: WorkspaceNameAtProfileSave on
            // the profile key and WSCURRENT under General.
            Assert.True(VertAdMigrator.SetProfileWorkspaceName(TargetKey, profiles[0], "Mechanical 3D"));
            using (RegistryKey profile = VertAdMigrator.GetProfileRegKey(TargetKey, profiles[0], false))
            {
                Assert.Equal("Mechanical 3D", profile.GetValue("WorkspaceNameAtProfileSave"));
                Assert.Equal("Mechanical 3D", profile.OpenSubKey("General").GetValue("WSCURRENT"));
            }
        }

        [Fact]
        public void GetProfiles_PutsAcadmppFirst_WhateverItsPlace()
        {
            // Three extra profiles beside <<ACADMPP>>; only their set is checked, lowercased and
            // sorted, so neither case nor the order the registry lists them in matters.
            foreach (string name in new[] { "Alpha", "Beta", "Zeta" })
                TargetProfile("General", name).Close();

            string[] profiles = VertAdMigrator.GetProfiles(TargetKey);

            Assert.Equal("<<ACADMPP>>", profiles[0]);
            Assert.Equal(new[] { "alpha", "beta", "zeta" }, profiles.Skip(1).Select(p => p.ToLowerInvariant()).OrderBy(p => p));
        }

        [Fact]
        public void GetProfiles_OfAProductWithoutProfiles_IsNull()
        {
            // A product key with no Profiles subkey at all; GetProfiles is expected to give null
            // rather than an empty array.
            Registry.CurrentUser.CreateSubKey(@"Software\Autodesk\AutoCAD\R23.0\ACAD-3105:409").Close();

            Assert.Null(VertAdMigrator.GetProfiles(@"Software\Autodesk\AutoCAD\R23.0\ACAD-3105:409"));
        }

        [Fact]
        public void GetProfileRegKey_OfANullProfile_OpensFixedProfile()
        {
            // With no profile name, GetProfileRegKey is expected to open FixedProfile under the
            // product key, told apart here by its Kind value.
            Registry.CurrentUser.CreateSubKey(TargetKey + @"\FixedProfile").SetValue("Kind", "fixed");

            using (RegistryKey profile = VertAdMigrator.GetProfileRegKey(TargetKey, null, false))
                Assert.Equal("fixed", profile.GetValue("Kind"));
        }

        [Fact]
        public void SetProfileWorkspaceName_AnswersFalse_ForAProfileWithoutItsGeneralKey()
        {
            // Creates only the profile key, with no General under it, which makes
            // SetProfileWorkspaceName answer false.
            TargetProfile("", "Bare").Close();

            Assert.False(VertAdMigrator.SetProfileWorkspaceName(TargetKey, "Bare", "Mechanical 3D"));
        }

        [Fact]
        public void GetSourceProductInfo_GivesTheSourceProduct_AfterPreProcess()
        {
            // The source info is read only after PreProcess, as the test name requires.
            PreProcess();

            ProductInfo source = VertAdMigrator.GetSourceProductInfo();

            Assert.Equal(StandInInstallation.SourceKey, source.m_regRootKey);
            Assert.Equal("R24.0", source.m_version);
            Assert.Equal("AutoCAD Mechanical 2021", source.m_productName);
        }

        [Fact]
        public void VerticalHelp_ShowsTheHelpPageThroughTheHost()
        {
            var output = new StringWriter();
            // The original writer is kept so the finally block puts it back even if VerticalHelp
            // throws, leaving console output of later tests unaffected.
            TextWriter console = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                VertAdMigrator.VerticalHelp(null, "/help/AdMigrator.htm", "MigrateCustomSettings");
            }
            finally
            {
                System.Console.SetOut(console);
            }

            // The expected text joins page and topic with '#', e.g.
            // /help/AdMigrator.htm#MigrateCustomSettings.
            Assert.Contains("/help/AdMigrator.htm#MigrateCustomSettings", output.ToString());
        }
    }
}
