/*
 * Builds the panel, tab and CTS ribbon migrators with one shared UID map and one shared mapping
 * reader. All of them therefore use the same loaded mapping, and the top-level old/new ID
 * translations use it too.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ADMigrator;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.Customization;
using System.Windows.Forms;

namespace VerticalAdMigrator
{
    class VertRibbonMigrator : RibbonMigrator
    {
        private Dictionary<string, string> UIDMap { get; set; }
        /// <summary>
        /// Field initializers run before the base constructor, so the reader captures the source
        /// product info at the moment VertAdMigrator.GetRibbonMigrator creates this object.
        /// </summary>
        VertAdMigratorUidMappingReader mVertAdMigratorUidMappingReader = new VertAdMigratorUidMappingReader();



        public VertRibbonMigrator(CustomizationSection sourceCS, CustomizationSection targetCS, IFileLog logger)
            : base(sourceCS, targetCS, logger)
        {
            UIDMap = new Dictionary<string, string>();
            PanelMigrator = new VertRibbonPanelMigrator(sourceCS, targetCS, UIDMap, logger, mVertAdMigratorUidMappingReader);
            TabMigrator = new VertRibbonTabMigrator(sourceCS, targetCS, UIDMap, logger, mVertAdMigratorUidMappingReader);
            CTSMigrator = new VertRibbonCTSMigrator(sourceCS, targetCS, logger, mVertAdMigratorUidMappingReader);

            PreserveTargetElementID = true;
        }

        protected override string GetMappingOldElementID(string sMappedNewId)
        {
            return mVertAdMigratorUidMappingReader.GetOldMappingId(sMappedNewId);
        }


        protected override string GetMappingNewElementID(string sMappedOldId)
        {
            return mVertAdMigratorUidMappingReader.GetNewMappingId(sMappedOldId);
        }


    }
}
