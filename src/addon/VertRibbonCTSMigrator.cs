/*
 * Migrates ribbon CTS elements, routing every target lookup and ID translation through the shared
 * UID mapping reader, so a source element with an old UID matches the target element that now has
 * the new UID. The base migrator is told to keep target element IDs and revisions.
 */
using Autodesk.AutoCAD.ADMigrator;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.Customization;

namespace VerticalAdMigrator
{
    class VertRibbonCTSMigrator : RibbonCTSMigrator
    {
        private VertAdMigratorUidMappingReader mappingReader;


        public VertRibbonCTSMigrator(CustomizationSection sourceCUIx, CustomizationSection targetCUIx, IFileLog logger, VertAdMigratorUidMappingReader uidMappingReader) :
            base(sourceCUIx, targetCUIx, logger)
        {
            mappingReader = uidMappingReader;
            base.PreserveTargetElementID = true;
            base.RetainRevision = true;

        }

        /// <summary>
        /// Unmapped IDs pass through unchanged, so ordinary elements are still found by their own
        /// ID.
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
