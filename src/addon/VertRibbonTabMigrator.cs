/*
 * Migrates ribbon tabs, translating IDs both ways through the shared mapping reader and finding
 * target elements by their mapped new ID. It tells the base migrator to keep target element IDs
 * and revisions. Unlike the panel migrator, it applies the translation to every source CUI.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ADMigrator;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.Customization;
namespace VerticalAdMigrator
{
    internal class VertRibbonTabMigrator : RibbonTabMigrator
    {
        private VertAdMigratorUidMappingReader mappingReader;

        public VertRibbonTabMigrator(CustomizationSection sourceCUIx, CustomizationSection targetCUIx, Dictionary<string, string> uidMap, IFileLog logger, VertAdMigratorUidMappingReader uidMappingReader) :
            base(sourceCUIx, targetCUIx, uidMap, logger)
        {
            mappingReader = uidMappingReader;
            base.PreserveTargetElementID = true;
            base.RetainRevision = true;
        }

        /// <summary>
        /// Unmapped IDs pass through, so the search falls back to the source ID as is.
        /// </summary>
        protected override CustomizationElement FindItemInTarget(string elementID)
        {
            string oldmapTargetElementID = mappingReader.GetNewMappingId(elementID);
            return base.FindItemInTarget(oldmapTargetElementID);
        }

        protected override string GetMappingOldElementID(string sMappedNewId)
        {
            return mappingReader.GetOldMappingId(sMappedNewId);
        }

        protected override string GetMappingNewElementID(string sMappedOldId)
        {
            return mappingReader.GetNewMappingId(sMappedOldId);
        }
    }
}
