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
            XmlNode srcAcAppDataSectionNode = SrcParser.AcApDataSection;
            if (srcAcAppDataSectionNode != null)
            {
                XmlNode toolsInfoNode1 = srcAcAppDataSectionNode.SelectSingleNode("ToolsInfo");
                if (toolsInfoNode1 != null)
                {
                    XmlNode dstAcAppDataSectionNode = DstParser.GetAcApDataSection();
                    if (dstAcAppDataSectionNode == null)
                    {
                        return;
                    }

                    XmlNode toolsInfoNode2 = dstAcAppDataSectionNode.SelectSingleNode("ToolsInfo");
                    if (toolsInfoNode2 == null)
                    {
                        XmlNode toolsInfoNode3 = DstParser.XmlDoc.ImportNode(toolsInfoNode1, true);
                        dstAcAppDataSectionNode.AppendChild(toolsInfoNode3);
                    }
                    else
                    {
                        dstAcAppDataSectionNode.ReplaceChild(DstParser.XmlDoc.ImportNode(toolsInfoNode1, true), toolsInfoNode2);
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
            if (srcStorageRootNode != null && dstStorageRootNode != null)
            {
                XmlNode paletteSchemesNode = srcStorageRootNode.SelectSingleNode("ToolPaletteScheme");
                XmlNode authorPaletteSchemesNode = srcStorageRootNode.SelectSingleNode("AuthorPaletteScheme");

                if (paletteSchemesNode != null)
                {
                    XmlNode paletteSchemesNode1 = DstParser.XmlDoc.ImportNode(paletteSchemesNode, true);
                    XmlNode paletteSchemesNode2 = dstStorageRootNode.SelectSingleNode("ToolPaletteScheme");
                    if (paletteSchemesNode2 == null)
                    {
                        dstStorageRootNode.AppendChild(paletteSchemesNode1);
                    }
                    else
                    {
                        dstStorageRootNode.ReplaceChild(paletteSchemesNode1, paletteSchemesNode2);
                    }

                    LogHelper.LogMessage("Tool Palette Schemes are migrated.");
                }
                else
                {
                    LogHelper.LogMessage("Tool Palette Schemes are NOT found in src, skip migrate");
                }

                if (authorPaletteSchemesNode != null)
                {
                    XmlNode paletteSchemesNode1 = DstParser.XmlDoc.ImportNode(authorPaletteSchemesNode, true);
                    XmlNode paletteSchemesNode2 = dstStorageRootNode.SelectSingleNode("AuthorPaletteScheme");
                    if (paletteSchemesNode2 == null)
                    {
                        dstStorageRootNode.AppendChild(paletteSchemesNode1);
                    }
                    else
                    {
                        dstStorageRootNode.ReplaceChild(paletteSchemesNode1, paletteSchemesNode2);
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
