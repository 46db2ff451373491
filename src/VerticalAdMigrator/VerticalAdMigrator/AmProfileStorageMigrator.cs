/*
 * Extends ProfileStorageMigrator so that tool palette data moves along with the profile properties
 * from a source profile to a destination profile. MigrationImpl runs the base property and
 * startup-info steps when ShouldMigrateProperties is set, and the two palette steps when
 * ShouldMigrateToolPaletteGroups is set. The palette steps copy whole XML subtrees from
 * SrcParser's document into DstParser's. Each source node is imported into the destination XmlDoc,
 * then appended, or swapped in for an existing node of the same name. The outcome is logged
 * through LogHelper.
 */
using System.Xml;
using Autodesk.AutoCAD.CustomMigrator;

namespace VerticalAdMigrator
{
    class AmProfileStorageMigrator : ProfileStorageMigrator
    {
        public AmProfileStorageMigrator(IFileLog logger,
           string srcRegRootKey,
           string dstRegRootKey,
           string profileName)
            : base(logger, srcRegRootKey, dstRegRootKey, profileName)
        {
        }

        protected override void MigrationImpl()
        {
            // The two flags are independent, so either group of steps can run without the other.
            if (ShouldMigrateProperties)
            {
                MigrateProperties();
                MigrateStartUpInfo();
            }

            if (ShouldMigrateToolPaletteGroups)
            {
                MigratePaletteSchemes();
                MigrateToolsInfo();
            }
        }

        private void MigrateToolsInfo()
        {
            // Without a source AcApData section, nothing is copied and nothing is logged.
            XmlNode srcAcAppDataSectionNode = SrcParser.AcApDataSection;
            if (srcAcAppDataSectionNode != null)
            {
                XmlNode srcToolsInfoNode = srcAcAppDataSectionNode.SelectSingleNode("ToolsInfo");
                if (srcToolsInfoNode != null)
                {
                    XmlNode dstAcAppDataSectionNode = DstParser.GetAcApDataSection();
                    if (dstAcAppDataSectionNode == null)
                    {
                        // A missing destination section ends the step without copying or logging.
                        return;
                    }

                    XmlNode dstToolsInfoNode = dstAcAppDataSectionNode.SelectSingleNode("ToolsInfo");
                    if (dstToolsInfoNode == null)
                    {
                        // The node must be imported, as a deep copy, into the destination
                        // document. XmlNode.AppendChild rejects a node created by another
                        // document.
                        XmlNode importedToolsInfoNode = DstParser.XmlDoc.ImportNode(srcToolsInfoNode, true);
                        dstAcAppDataSectionNode.AppendChild(importedToolsInfoNode);
                    }
                    else
                    {
                        // Replacing the node instead of appending another keeps a single ToolsInfo
                        // element in the destination.
                        dstAcAppDataSectionNode.ReplaceChild(DstParser.XmlDoc.ImportNode(srcToolsInfoNode, true), dstToolsInfoNode);
                    }

                    LogHelper.LogMessage("Tools Info are migrated.");
                }
                else
                {
                    LogHelper.LogMessage("Tools Info are NOT found in src, skip migrate");
                }
            }
        }

        private void MigratePaletteSchemes()
        {
            XmlNode srcStorageRootNode = SrcParser.StorageRootSection;
            XmlNode dstStorageRootNode = DstParser.StorageRootSection;
            // Both storage roots must exist. Otherwise neither scheme is touched and one combined
            // message is logged.
            if (srcStorageRootNode != null && dstStorageRootNode != null)
            {
                XmlNode paletteSchemesNode = srcStorageRootNode.SelectSingleNode("ToolPaletteScheme");
                XmlNode authorPaletteSchemesNode = srcStorageRootNode.SelectSingleNode("AuthorPaletteScheme");

                if (paletteSchemesNode != null)
                {
                    XmlNode importedSchemesNode = DstParser.XmlDoc.ImportNode(paletteSchemesNode, true);
                    XmlNode dstSchemesNode = dstStorageRootNode.SelectSingleNode("ToolPaletteScheme");
                    if (dstSchemesNode == null)
                    {
                        dstStorageRootNode.AppendChild(importedSchemesNode);
                    }
                    else
                    {
                        dstStorageRootNode.ReplaceChild(importedSchemesNode, dstSchemesNode);
                    }

                    LogHelper.LogMessage("Tool Palette Schemes are migrated.");
                }
                else
                {
                    LogHelper.LogMessage("Tool Palette Schemes are NOT found in src, skip migrate");
                }

                // The author scheme is handled independently of the tool palette scheme, so either
                // can be migrated without the other.
                if (authorPaletteSchemesNode != null)
                {
                    XmlNode importedSchemesNode = DstParser.XmlDoc.ImportNode(authorPaletteSchemesNode, true);
                    XmlNode dstSchemesNode = dstStorageRootNode.SelectSingleNode("AuthorPaletteScheme");
                    if (dstSchemesNode == null)
                    {
                        dstStorageRootNode.AppendChild(importedSchemesNode);
                    }
                    else
                    {
                        dstStorageRootNode.ReplaceChild(importedSchemesNode, dstSchemesNode);
                    }

                    LogHelper.LogMessage("Author Palette Schemes are migrated.");
                }
                else
                {
                    LogHelper.LogMessage("Author Palette Schemes are NOT found in src, skip migrate");
                }
            }
            else
            {
                LogHelper.LogMessage("Tool Palette and Author Palette Schemes are NOT migrated, because StorageRoot section not found in either src or target.");
            }
        }
    }
}
