/*
 * Tests ribbon migration between the source and target acadm.cuix files and the ID mapping it
 * relies on. VertAdMigratorUidMappingReader maps element IDs both ways, old to new and new to old,
 * from the mapping file beside the test binaries; IDs with no entry come back unchanged. The
 * constructor runs PreProcess before each test. Tests that rewrite the mapping file rely on
 * Dispose to put the shipped text back before the base class removes the folders. Three probe
 * subclasses expose the protected ID lookups of the panel, tab and contextual tab state migrators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.Customization;
using Xunit;

namespace VerticalAdMigrator.Tests
{
    /// <summary>Ribbon migration, element IDs mapped through VertAdMigratorUidMapping.xml.</summary>
    public class RibbonMigrationTests : InstalledProductsTest
    {
        // Where VertAdMigratorUidMappingReader looks: under Mono it checks the one file name
        // "ACADM\VertAdMigratorUidMapping.xml" and XmlDocument.Load reads ACADM/VertAdMigratorUidMapping.xml.
        private static readonly string[] MappingFiles = { AppDomain.CurrentDomain.BaseDirectory + "ACADM\\VertAdMigratorUidMapping.xml", AppDomain.CurrentDomain.BaseDirectory + "ACADM/VertAdMigratorUidMapping.xml" };
        /// <summary>
        /// Read when the instance is built, before any test rewrites the file, so Dispose can
        /// restore it.
        /// </summary>
        private readonly string shippedMapping = File.ReadAllText(MappingFiles[0]);

        public RibbonMigrationTests()
        {
            PreProcess();
        }

        public override void Dispose()
        {
            // Restored before base.Dispose so a rewritten mapping never carries over into the next
            // test that reads the same file.
            WriteMapping(shippedMapping);
            base.Dispose();
        }

        private static void WriteMapping(string xml)
        {
            // Both spellings are written so whichever path the reader resolves sees the same
            // content.
            foreach (string file in MappingFiles)
                File.WriteAllText(file, xml);
        }

        private CustomizationSection Cui(string fileName)
        {
            // An empty CustomizationSection root is written when the file is missing, so
            // CustomizationSection is always given an existing file, e.g. custom.cuix in the
            // theory cases.
            if (!File.Exists(fileName))
                File.WriteAllText(fileName, "<CustomizationSection />");
            return new CustomizationSection(fileName);
        }

        [Fact]
        public void RibbonMigrator_MergesTheSourceRibbonIntoTheTargetUnderItsNewElementIDs()
        {
            // The asserts below reload the target file as plain XML, so the merge must have been
            // written back to disk.
            VertAdMigrator.GetRibbonMigrator(Cui(Source("roaming/Support/acadm.cuix")), Cui(Target("roaming/Support/acadm.cuix")), null).Migrate();

            XElement cui = XElement.Load(Target("roaming/Support/acadm.cuix"));
            XElement content = cui.Element("RibbonPanels").Elements().First();
            // The first panel must carry the new ID ACM_Panel_ContentLibrary with name Content
            // (mine) and revision 3, and list three buttons in this order. The panel list holds
            // just it and MY_Panel_Tools, so no copy under the old ID is left.
            Assert.Equal(new[] { "ACM_Panel_ContentLibrary", "Content (mine)", "3" }, new[] { "UID", "Name", "Revision" }.Select(a => (string)content.Attribute(a)));
            Assert.Equal(new[] { "ACM_Btn_Shaft", "ACM_Btn_Library", "MY_Btn_Bolt" }, content.Elements().Select(e => (string)e.Attribute("UID")));
            Assert.Equal(new[] { "ACM_Panel_ContentLibrary", "MY_Panel_Tools" }, cui.Element("RibbonPanels").Elements().Select(e => (string)e.Attribute("UID")));
            // Single() also asserts exactly one tab, under the new ID ACM_Tab_Home, whose panel
            // references point at the mapped panel IDs.
            XElement tab = cui.Element("RibbonTabs").Elements().Single();
            Assert.Equal(new[] { "ACM_Tab_Home", "Home (mine)" }, new[] { (string)tab.Attribute("UID"), (string)tab.Attribute("Name") });
            Assert.Equal(new[] { "ACM_Panel_ContentLibrary", "MY_Panel_Tools" }, tab.Elements("PanelRef").Select(e => (string)e.Attribute("Panel")));
            XElement state = cui.Element("ContextualTabStates").Elements().Single();
            Assert.Equal(new[] { "ACM_CTS_Parts", "Parts (mine)" }, new[] { (string)state.Attribute("UID"), (string)state.Attribute("Name") });
        }

        [Fact]
        public void MappingReader_GivesTheNewIDOfAnOldOne_AndTheOldIDOfANewOne()
        {
            var reader = new VertAdMigratorUidMappingReader();

            // Lookups work in both directions; MY_Panel_Tools has no entry and comes back as
            // given.
            Assert.Equal("ACM_Panel_ContentLibrary", reader.GetNewMappingId("ACM_Panel_Content"));
            Assert.Equal("ACM_Panel_Content", reader.GetOldMappingId("ACM_Panel_ContentLibrary"));
            Assert.Equal("MY_Panel_Tools", reader.GetNewMappingId("MY_Panel_Tools"));
            Assert.Equal("MY_Panel_Tools", reader.GetOldMappingId("MY_Panel_Tools"));
        }

        [Fact]
        public void MappingReader_SkipsListsWhoseTargetVersionIsNotNewerThanTheSourceRelease()
        {
            // Two lists for the same old ID: R24_0 is not newer than the source release and is
            // skipped, so OLD maps to NEW from R24_1, not to STALE.
            WriteMapping(@"<Product Name=""ACADM"">
                <AdMigratorMappingList TargetVersion=""R24_0""><AdMigratorMapping oldUID=""OLD"" newUID=""STALE"" /></AdMigratorMappingList>
                <AdMigratorMappingList TargetVersion=""R24_1""><AdMigratorMapping oldUID=""OLD"" newUID=""NEW"" /></AdMigratorMappingList></Product>");

            Assert.Equal("NEW", new VertAdMigratorUidMappingReader().GetNewMappingId("OLD"));
        }

        [Fact]
        public void MappingFileOfAnotherProduct_MapsNothing()
        {
            // Renaming the Product from ACADM to ACA makes the reader ignore every list, so both
            // lookups return their input.
            WriteMapping(shippedMapping.Replace("Name=\"ACADM\"", "Name=\"ACA\""));
            var reader = new VertAdMigratorUidMappingReader();

            Assert.Equal("ACM_Panel_Content", reader.GetNewMappingId("ACM_Panel_Content"));
            Assert.Equal("ACM_Panel_ContentLibrary", reader.GetOldMappingId("ACM_Panel_ContentLibrary"));
        }

        [Theory]
        [InlineData("acadm.cuix", true)]
        [InlineData("cui\\acadm\\custom.cuix", true)]
        [InlineData("custom.cuix", false)]
        public void PanelMigrator_MapsIDsOnlyForAnAcadmCui_ByFileOrParentFolderName(string fileName, bool mapped)
        {
            // The same section is passed as source and target; only the ID lookups are exercised,
            // not a migration.
            CustomizationSection cui = Cui(Folder + fileName);
            var panels = new PanelProbe(cui);

            // Cases: acadm.cuix by file name and cui\acadm\custom.cuix by parent folder are
            // mapped, while custom.cuix at the folder root returns its IDs unchanged.
            Assert.Equal(mapped ? "ACM_Panel_ContentLibrary" : "ACM_Panel_Content", panels.New("ACM_Panel_Content"));
            Assert.Equal(mapped ? "ACM_Panel_Content" : "ACM_Panel_ContentLibrary", panels.Old("ACM_Panel_ContentLibrary"));
        }

        [Fact]
        public void TabAndContextualTabStateMigrators_MapIDsForAnyCui()
        {
            // custom.cuix gets no panel mapping, yet tabs and contextual tab states are still
            // mapped for it.
            CustomizationSection cui = Cui(Folder + "custom.cuix");
            var tabs = new TabProbe(cui);
            var states = new StateProbe(cui);

            Assert.Equal("ACM_Tab_Home", tabs.New("ACM_Tab_Home2D"));
            Assert.Equal("ACM_Tab_Home2D", tabs.Old("ACM_Tab_Home"));
            Assert.Equal("ACM_CTS_Parts", states.New("ACM_CTS_PartReference"));
            Assert.Equal("ACM_CTS_PartReference", states.Old("ACM_CTS_Parts"));
        }

        private class PanelProbe : VertRibbonPanelMigrator
        {
            /// <summary>
            /// Subclassed only to reach the protected GetMappingNewElementID and
            /// GetMappingOldElementID; each probe gets a fresh mapping reader.
            /// </summary>
            public PanelProbe(CustomizationSection cui) : base(cui, cui, new Dictionary<string, string>(), null, new VertAdMigratorUidMappingReader()) { }
            public string New(string id) => GetMappingNewElementID(id);
            public string Old(string id) => GetMappingOldElementID(id);
        }

        private class TabProbe : VertRibbonTabMigrator
        {
            public TabProbe(CustomizationSection cui) : base(cui, cui, new Dictionary<string, string>(), null, new VertAdMigratorUidMappingReader()) { }
            public string New(string id) => GetMappingNewElementID(id);
            public string Old(string id) => GetMappingOldElementID(id);
        }

        private class StateProbe : VertRibbonCTSMigrator
        {
            /// <summary>
            /// The contextual tab state migrator takes no dictionary, unlike the panel and tab
            /// ones.
            /// </summary>
            public StateProbe(CustomizationSection cui) : base(cui, cui, null, new VertAdMigratorUidMappingReader()) { }
            public string New(string id) => GetMappingNewElementID(id);
            public string Old(string id) => GetMappingOldElementID(id);
        }
    }
}
