/*
 * Migrates ribbon panels, finding target panels and items through the shared mapping reader, so a
 * source element with an old UID matches the target element that now has the new UID. The lookups
 * always map. The old/new ID translations the base asks for are applied only when the source CUI
 * is recognised as the ACADM one, and otherwise return the ID unchanged.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ADMigrator;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.Customization;

namespace VerticalAdMigrator
{
    internal class VertRibbonPanelMigrator : RibbonPanelMigrator
    {
        private VertAdMigratorUidMappingReader mappingReader;

        public VertRibbonPanelMigrator(CustomizationSection sourceCUIx, CustomizationSection targetCUIx, Dictionary<string, string> uidMap, IFileLog logger, VertAdMigratorUidMappingReader uidMappingReader) :
            base(sourceCUIx, targetCUIx, uidMap, logger)
        {
            mappingReader = uidMappingReader;
            base.PreserveTargetElementID = true;
            base.RetainRevision = true;
        }



        /// <summary>
        /// Unmapped IDs come back unchanged, so the search then uses the source ID itself within
        /// the given container.
        /// </summary>
        protected override RibbonItem FindItemInTargetContainer(string sourceElementID, CustomizationCollection targetContainer)
        {
            string oldmapTargetElementID = mappingReader.GetNewMappingId(sourceElementID);
            return base.FindItemInTargetContainer(oldmapTargetElementID, targetContainer);
        }

        protected override CustomizationElement FindItemInTarget(string elementID)
        {
            string oldmapTargetElementID = mappingReader.GetNewMappingId(elementID);
            return base.FindItemInTarget(oldmapTargetElementID);
        }



        // UID mapping applies to the ACADM CUI only.
        protected override string GetMappingOldElementID(string sMappedNewId)
        {
            return IsAcadmCUI() ? mappingReader.GetOldMappingId(sMappedNewId) : sMappedNewId;
        }

        protected override string GetMappingNewElementID(string sMappedOldId)
        {
            return IsAcadmCUI() ? mappingReader.GetNewMappingId(sMappedOldId) : sMappedOldId;
        }

        // Whether the source CUI is the ACADM CUI (its file name or its parent folder name is "acadm")
        protected bool IsAcadmCUI()
        {
            // For example, C:\x\acadm\custom.cuix qualifies through its parent folder name even
            // though its file name differs.
            string parentFolder = GetParentFolderName(SourceCS.CUIFileName);
            bool fileIsAcadm = SourceCS.CUIFileBaseName.IsEqualNoCase("acadm");
            bool pathIsAcadm = parentFolder != null && parentFolder.IsEqualNoCase("acadm");
            return fileIsAcadm || pathIsAcadm;
        }

        /// <summary>
        /// Splits on backslashes only: "C:\x\acadm\a.cuix" gives ["C:", "x", "acadm", "a.cuix"] and
        /// returns "acadm". A path without a backslash returns null.
        /// </summary>
        protected string GetParentFolderName(string sFullPath)
        {
            string[] folders = sFullPath.Split('\\');
            int noOfFolders = folders.Length;
            if (noOfFolders > 1)
                return folders[noOfFolders - 2];
            else
                return null;
        }


    }
}
