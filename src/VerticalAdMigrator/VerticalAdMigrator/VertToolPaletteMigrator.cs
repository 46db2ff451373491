/*
 * Extends the base tool palette migrator: it copies drawing files that tools reference into a
 * sibling content root, merges the content browser library once, and maps palette folders and
 * scheme names per profile. Migrate must run first, because it stores the profile name and
 * resolves the source content root from the registry, and later overrides rely on both. Inside
 * Migrate, the content browser pass backs up the target library folder, merges user-modified
 * catalogs and groups into it and restores the other files. It then migrates each catalog's
 * palette folder and records the folder in PathMap. MigrateCatalogSet later reads those PathMap
 * entries to copy the ribbon palette file, and MigrateDependencies copies drawings through the
 * shared mapFilePath cache.
 */
using Autodesk.AutoCAD.ADMigrator;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.Windows.ToolPalette;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace VerticalAdMigrator
{
    partial class VertToolPaletteMigrator : ToolPaletteMigrator
    {
        /// <summary>
        /// Static, so the content browser merge is offered at most once across every instance of
        /// this migrator, even when several profiles or locations are migrated.
        /// </summary>
        private static bool doContentBrowserMigration = true;
        /// <summary>
        /// Cache from a lower-cased source file path to the path tools should use after migration,
        /// so a drawing shared by many tools is resolved and copied only once per instance.
        /// </summary>
        Hashtable mapFilePath = new Hashtable();
        /// <summary>
        /// Cleared in Migrate when the content root is a non-loopback UNC path; dependent drawings
        /// are then not copied and keep their source paths.
        /// </summary>
        private bool isSourceContentRootLocal = true;
        private string m_strProfileName;
        /// <summary>
        /// Resolved on the first Migrate call and reused afterwards; strMigratedContentRoot is the
        /// same folder with MIGRATED_EXT appended, so D:\Content becomes D:\Content_Migrated.
        /// </summary>
        private string strSourceContentRoot;
        private string strMigratedContentRoot;

        /// <summary>
        /// Macro prefix in tool data paths, which expandMacro replaces with the source content
        /// root.
        /// </summary>
        private const string PATHSPEC_CONTENT_DIR = "%AECCONTENT_DIR%";
        private const string AEC_KEY = @"\AEC";
        private const string TOOLS_KEY = @"\General\Tools";
        private const string CONTENT_ROOT_NAME = "ToolContentRoot";
        private const string MIGRATED_EXT = "_Migrated";
        private const string RIBBON_TOOLS = "Ribbon Tools.atc";
        private const string TOOL_PALETTE = "ToolPalette";
        private const string PROFILE_AUTOCAD = "AutoCAD";

        /// <summary>
        /// Helper Class to contain dependent contents.
        /// </summary>
        private class DependentContent
        {
            public string strXPath;
            /// <summary>
            /// Absolute drawing path; migrateDependentContents overwrites it with the migrated
            /// location.
            /// </summary>
            public string strFilePath;

            public DependentContent(string xPath, string filePath)
            {
                strXPath = xPath;
                strFilePath = filePath;
            }
        }

        /// <summary>
        /// True only while MigrateContentBrowser runs; while it is set, IsSourceItemModifiedByUser
        /// uses the item's own user-modified flags.
        /// </summary>
        private bool IsMigratingContentBrowser { set; get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger"></param>
        public VertToolPaletteMigrator(IFileLog logger)
            : base(logger)
        {
            IsMigratingContentBrowser = false;
        }

        /// <summary>
        /// Do MacroReplacement
        /// </summary>
        /// <param name="strMacro"></param>
        /// <param name="strValue"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        private string expandMacro(string strMacro, string strValue, string path)
        {
            // Replaces strMacro only when path starts with it and strValue is not itself an
            // unresolved %...% value: path %AECCONTENT_DIR%\Doors\a.dwg with value D:\Content
            // gives D:\Content\Doors\a.dwg. Replace swaps every occurrence, not just the prefix.
            string strReturn = path;
            if (!strValue.StartsWith("%", StringComparison.Ordinal))
                if (path.StartsWith(strMacro, StringComparison.Ordinal))
                    strReturn = path.Replace(strMacro, strValue);
            return strReturn;
        }


        private string getContentRoot(ProductInfo productInfo)
        {
            string tcRoot = null;
            // Reads ToolContentRoot from HKEY_CURRENT_USER under <root>\AEC\<first
            // subkey>\General\Tools; only the first subkey name returned is consulted.
            if (productInfo != null && productInfo.m_regRootKey != null)
            {
                RegistryKey tcKey = Registry.CurrentUser.OpenSubKey(productInfo.m_regRootKey + AEC_KEY);
                if (null != tcKey)
                {
                    string[] subKeys = tcKey.GetSubKeyNames();
                    if (subKeys.Length != 0)
                    {
                        RegistryKey toolsKey = tcKey.OpenSubKey(subKeys[0] + TOOLS_KEY);
                        if (null != toolsKey && toolsKey.GetValue(CONTENT_ROOT_NAME) is string strKeyValue)
                        {
                            // One trailing backslash is removed so that appending MIGRATED_EXT
                            // yields a sibling folder, and so that taking Substring by this root's
                            // length leaves a remainder that starts with a backslash; D:\Content\
                            // becomes D:\Content.
                            if (strKeyValue.EndsWith("\\", StringComparison.Ordinal))
                            {
                                strKeyValue = strKeyValue.Substring(0, strKeyValue.Length - 1);
                            }
                            DirectoryInfo dirInfo = new DirectoryInfo(strKeyValue);
                            // A root that does not exist on disk is treated as missing.
                            if (true == dirInfo.Exists)
                            {
                                tcRoot = strKeyValue;
                            }
                        }
                    }
                }
            }
            // Having no usable root is an error, and the exception escapes through Migrate, so
            // migration cannot go on without this registry value.
            if (null == tcRoot)
            {
                if (productInfo != null && productInfo.m_regRootKey != null)
                {
                    throw new Exception("Content root can't be obtained in the registry " + productInfo.m_regRootKey);
                }
                else
                {
                    throw new Exception("Null product info or registry root key");
                }
            }
            return tcRoot;
        }

        private bool isDependentContent(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return false;

            // Only existing files with a .dwg extension, in any casing, count as dependent
            // content; all other references are left alone.
            if (filename.EndsWith(".dwg", StringComparison.InvariantCultureIgnoreCase))
            {
                // An ArgumentException from a malformed path is swallowed, and the name is then
                // treated as not dependent.
                try //try for InvalidArgument
                {
                    if (File.Exists(filename))
                        return true;
                }
                catch (ArgumentException)
                {
                }
            }

            return false;
        }

        private void loadDependentContent(List<DependentContent> contents, XmlNode node, string currentXPath)
        {
            // A ref attribute on any node is checked first and recorded with a path ending in
            // /@ref.
            XmlNode refNode = node.SelectSingleNode("@ref");
            if (refNode != null)
            {
                string strFileName = expandMacro(PATHSPEC_CONTENT_DIR, strSourceContentRoot, refNode.InnerText);
                if (isDependentContent(strFileName))
                {
                    contents.Add(new DependentContent(currentXPath + "/@ref", strFileName));
                }
            }
            if (node.HasChildNodes)
            {
                // A node whose only child is text is a leaf value, and its text is expanded and
                // tested as a file path. Any other node is walked child by child, appending each
                // child's name to the XPath, so <Block><File>x.dwg</File></Block> under Data
                // yields ./Block/File.
                if (node.ChildNodes.Count == 1 && node.ChildNodes[0].NodeType == XmlNodeType.Text)
                {
                    string strFileName = expandMacro(PATHSPEC_CONTENT_DIR, strSourceContentRoot, node.ChildNodes[0].InnerText);
                    if (isDependentContent(strFileName))
                    {
                        contents.Add(new DependentContent(currentXPath, strFileName));
                    }
                }
                else
                {
                    XmlNodeList children = node.ChildNodes;
                    foreach (XmlNode child in children)
                    {
                        loadDependentContent(contents, child, currentXPath + "/" + child.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Get the dependent variable content from the tool.
        /// </summary>
        /// <param name="tool">The source tool</param>
        /// <returns>The contents</returns>
        private List<DependentContent> loadDependentContents(Tool tool)
        {
            List<DependentContent> contents = new List<DependentContent>();
            // Works on the tool's internal XML form; only the first Data element under a Tool
            // element is searched, and a tool without one yields an empty list.
            string strXML = tool.GetXml(SaveFlags.AsInternal);
            if (strXML != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strXML);

                // Paths start at "." for the Data node itself.
                string strXPath = ".";
                if (doc.HasChildNodes)
                {
                    XmlNode dataNode = doc.SelectSingleNode(".//Tool//Data");
                    if (dataNode != null)
                    {
                        loadDependentContent(contents, dataNode, strXPath);
                    }
                }
            }
    
            return contents;
        }

        private void setDependentContents(Tool tool, List<DependentContent> contents)
        {
            // Writes each content's possibly rewritten file path back into the target tool at the
            // same relative XPath; it must run after migrateDependentContents has updated the
            // paths.
            if (contents == null || contents.Count == 0)
                return;
            foreach (DependentContent content in contents)
            {
                tool.UpdateToolData(content.strXPath, content.strFilePath);
            }
        }

        /// <summary>
        /// Migrate the dependent contents by migrating the original files to new locations 
        /// and update the path to dependen content objects.
        /// </summary>
        /// <param name="contents"></param>
        private void migrateDependentContents(List<DependentContent> contents)
        {
            if (contents == null || contents.Count == 0)
                return;
            foreach (DependentContent content in contents)
            {
                // On a cache hit, the path decided earlier for this file is reused; lower-casing
                // makes the lookup ignore case.
                string strTarget = mapFilePath[content.strFilePath.ToLower()] as string;
                if (strTarget != null)
                {
                    content.strFilePath = strTarget;
                }
                else
                {
                    string strSource = content.strFilePath;

                    DirectoryInfo sourceRootInfo = new DirectoryInfo(strSourceContentRoot);
                    // A copy happens only when the root is local, the file exists and its path
                    // lies under the source root (a prefix match ignoring case). Otherwise
                    // strFilePath is left as is and the file is mapped to itself.
                    if (isSourceContentRootLocal)
                    {
                        FileInfo srcFileInfo = new FileInfo(strSource);
                        if (srcFileInfo.Exists &&
                            strSource.StartsWith(strSourceContentRoot, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The relative tail is grafted onto the migrated root:
                            // D:\Content\Doors\a.dwg with root D:\Content becomes
                            // D:\Content_Migrated\Doors\a.dwg.
                            string target = strMigratedContentRoot + strSource.Substring(strSourceContentRoot.Length);
                            FileInfo tgtFileInfo = new FileInfo(target);
                            // An existing target file is kept and never overwritten, so copies
                            // made by earlier runs survive.
                            if (!tgtFileInfo.Exists)
                            {
                                if (!tgtFileInfo.Directory.Exists)
                                {
                                    tgtFileInfo.Directory.Create();
                                }
                                File.Copy(srcFileInfo.FullName, tgtFileInfo.FullName);
                            }
                            content.strFilePath = tgtFileInfo.FullName;
                        }
                    }
                    // Recorded after every cache miss, including files that were not moved, so
                    // later occurrences of the same file hit the cache instead of reaching Add
                    // again.
                    mapFilePath.Add(strSource.ToLower(), content.strFilePath);
                }
            }
        }

        protected override void MigrateDependencies(CatalogItem sourceItem, CatalogItem targetItem)
        {
            //This is the Default Implementation for Dependency Migration.

            Tool srcTool = sourceItem as Tool;
            // Drawing references are migrated only for tools whose source is user-modified at the
            // top level (no deep check); other item types are ignored. The contents list is
            // loaded, its paths are rewritten by migrating, and the result is written into the
            // target tool, in that order.
            if (null != srcTool && IsSourceItemModifiedByUser(srcTool, false))
            {
                //load dependent content
                List<DependentContent> contents = loadDependentContents(srcTool);

                // migrate dependent data
                migrateDependentContents(contents);

                // update tool target data
                Tool tgtTool = targetItem as Tool;
                if (tgtTool != null)
                {
                    setDependentContents(tgtTool, contents);
                }
            }
        }

        /// <summary> 
        /// Does the real tool palette migration
        /// </summary>
        /// <param name="profileName">The profile to migrate</param>
        /// <param name="profileMigrator">The profile migrator</param>
        /// <returns>true if successful else false</returns>
        public override bool Migrate(string profileName, ProfileMigrator profileMigrator)
        {
            // Stored before anything else, because GetSchemeNames, TranslateSourcePathToTargetPath
            // and ReplaceDefaultPaletteFilesWithUserDataCache read it.
            m_strProfileName = profileName;
            // The content root is resolved once per instance; getContentRoot throws when the
            // registry value is missing or the folder does not exist.
            if (strSourceContentRoot == null)
            {
                strSourceContentRoot = getContentRoot(SourceProductInfo);
                DirectoryInfo sourceInfo = new DirectoryInfo(strSourceContentRoot);
                strMigratedContentRoot = sourceInfo.FullName + VertToolPaletteMigrator.MIGRATED_EXT;

                // A UNC path to another machine marks the root as remote, which turns off copying
                // of dependent drawings; a loopback UNC path stays local.
                Uri sourceUri = new Uri(strSourceContentRoot);
                if (sourceUri.IsUnc && !sourceUri.IsLoopback)
                {
                    isSourceContentRootLocal = false;                
                }
            }

            #region "Do Content Browser migration first"
            if (false == SourceProductInfo.IsBeforeHammer() && true == doContentBrowserMigration)
            {
                // do the migration one time at the first location only
                // other components and locations still need to call above check so that we can set doContentBrowserMigration to false
                // so that we don't do content browser migration at next locations.
                doContentBrowserMigration = false;
                // Because the static flag is cleared before this prompt, declining it also skips
                // the merge for every later location and instance.
                if (MigratorMessageBox.Show(Properties.Resources.CBMigrationMessage,
                    Properties.Resources.CBMigrationCategory,
                    Properties.Resources.CBMigrationTitle) == System.Windows.Forms.DialogResult.OK)
                {
                    // The flag brackets MigrateContentBrowser, so the item-level modification
                    // check applies only to palette migrations started from within it.
                    IsMigratingContentBrowser = true;
                    MigrateContentBrowser();
                    IsMigratingContentBrowser = false;
                }
            }
            #endregion //"Do Content Browser migration first"

            // The base palette migration runs afterwards whether or not the content browser merge
            // happened, and its result is passed through MigUtil.Verify with a failure message.
            return MigUtil.Verify(base.Migrate(profileName, profileMigrator), String.Format("Failed to migrate profile {0}", profileName));
        }

        #region "Content Browser Migration"

        /// <summary>
        /// Merges the source product's ContentBrowserLibrary.cbl into the target's. The target
        /// folder is backed up and removed, the merge reads the backup copy and saves the result to
        /// the original location, and the backup is then copied back without overwrite to restore
        /// the other files. The failure paths after the backup copy the backup back with overwrite
        /// instead.
        /// </summary>
        private void MigrateContentBrowser()
        {
            LogHelper.LogGeneralInfo("Start to migrate content browser files.");
            string sourceCBLLocation = ContentBrowserMigratorUtilities.GetContentBrowserLocation(SourceProductInfo);
            string targetCBLLocation =
                ContentBrowserMigratorUtilities.GetContentBrowserLocation(TargetProductInfo);
            // Both library files must already exist; GetContentBrowserLocation can return null or
            // a fallback path that does not exist, and File.Exists is false for either.
            if (!File.Exists(sourceCBLLocation) || !File.Exists(targetCBLLocation))
            {
                LogHelper.LogError("Content Browser migration failed due to could not find the default source ContentBrowserLibrary.cbl, nothing happened.");
                return;

            }
            string targetContentBrowserFolder = Path.GetDirectoryName(targetCBLLocation);
            // BackupTargetContentDirectory deletes the folder after copying it, so from here on
            // the target library exists only in the backup.
            string backupFolder = BackupTargetContentDirectory(targetContentBrowserFolder);
            if (string.IsNullOrEmpty(backupFolder))
            {
                LogHelper.LogMessage("Failed to back up ontent browser folder: {0}",
                    targetContentBrowserFolder);
                LogHelper.LogError("Content Browser migration failed due to could not back up content browser folder: {0}, please close any applications may use this folder and try again.", targetContentBrowserFolder);
                return;
            }
            string targetContentBrowserBackupFileName = Path.Combine(backupFolder,
                Path.GetFileName(targetCBLLocation));
            // If the backup lacks the library file, the whole backup is copied back over the
            // folder and the merge stops.
            if (!File.Exists(targetContentBrowserBackupFileName))
            {
                ContentBrowserMigratorUtilities.CopyDirectoryAndFile(backupFolder, targetContentBrowserFolder, true);
                LogHelper.LogError("Content Browser migration failed due to could not find the default source ContentBrowserLibrary.cbl.");
                return;
            }
            XmlDocument sourceDoc = new XmlDocument();
            XmlDocument targetDoc = new XmlDocument();
            List<string> cbFolders = new List<string>();
            try
            {
                sourceDoc.Load(sourceCBLLocation);
                targetDoc.Load(targetContentBrowserBackupFileName);

                // A source whose root element is not Library is not merged, and the target folder
                // is restored from the backup unchanged.
                if (string.Compare(sourceDoc.DocumentElement.Name, "Library", StringComparison.Ordinal) != 0 ||
                    !sourceDoc.HasChildNodes)
                {
                    ContentBrowserMigratorUtilities.CopyDirectoryAndFile(backupFolder, targetContentBrowserFolder, true);
                    return;
                }
                // Catalogs are merged before groups, and the catalog URLs returned drive the
                // palette file migration once the library has been saved.
                cbFolders = MigrateCblCatalogs(ref sourceDoc, ref targetDoc);
                MigUtil.Verify(MigrateCblGroups(ref sourceDoc, ref targetDoc),
                    "There is some problem while migrating groups in CBL file.");
                // The backup step removed this folder, so it is recreated before saving.
                if (!Directory.Exists(targetContentBrowserFolder))
                {
                    Directory.CreateDirectory(targetContentBrowserFolder);
                }
                targetDoc.Save(targetCBLLocation);
            }
            catch (SystemException e)
            {
                // Any SystemException from loading, merging or saving restores the folder from the
                // backup, overwriting a partly saved file.
                ContentBrowserMigratorUtilities.CopyDirectoryAndFile(backupFolder, targetContentBrowserFolder, true);
                LogHelper.LogException("Failed to migrate ContentBrowserLibrary.cbl file due to exception: {0}, content browser migrateion ended with error.", e.ToString());
                LogHelper.LogError("Content Browser migration failed due to migrating ContentBrowserLibrary.cbl error, ContentBrowserLibrary.cbl will be restored.");
                return;
            }

            // On success overwrite is false, so the freshly saved library is kept and only the
            // other backed-up files are restored.
            ContentBrowserMigratorUtilities.CopyDirectoryAndFile(backupFolder, targetContentBrowserFolder, false);
            LogHelper.LogMessage("Successfully migrated ContentBrowserLibrary.cbl file");
            LogHelper.LogMessage("Start to migrate all the atc files....");

            // cbFolders is null when the source has no catalogs; otherwise each entry is a catalog
            // URL passed to migrateCblAtcFiles.
            if (cbFolders != null)
            {
                foreach (string cbFolder in cbFolders)
                {
                    migrateCblAtcFiles(cbFolder);
                }
            }
            LogHelper.LogMessage("Migration for all atc files is finished.");
            LogHelper.LogGeneralInfo("Content browser files migration ended.");
        }

        /// <summary>
        /// Returns the URLs of source catalogs that the target library also contains, or null when
        /// either document is null or the source has no catalogs. A user-modified source catalog is
        /// appended to the target when absent and replaces the target's copy when present;
        /// unmodified catalogs leave the target untouched.
        /// </summary>
        private List<string> MigrateCblCatalogs(ref XmlDocument sourceDoc, ref XmlDocument targetDoc)
        {
            if (sourceDoc == null || targetDoc == null)
            {
                return null;
            }
            // Parent node for the appended catalogs.
            XmlNode targetCatalogsNode = targetDoc.SelectSingleNode(ContentBrowserMigratorUtilities.LIBRARY_CATALOGS);

            List<string> cbFolders = new List<string>();
            XmlNodeList sourceCatalogs = sourceDoc.SelectNodes(ContentBrowserMigratorUtilities.LIBRARY_CATALOGS_CATALOG);
            if (sourceCatalogs.Count <= 0)
            {
                return null;
            }
            foreach (XmlNode catalog in sourceCatalogs)
            {
                string sourceCatalogId = ContentBrowserMigratorUtilities.GetCatalogItemId(catalog);
                // Catalogs without an ItemID value cannot be paired and are skipped entirely.
                if (string.IsNullOrEmpty(sourceCatalogId))
                {
                    continue;
                }
                bool bCatalogModifiedByUser = ContentBrowserMigratorUtilities.IsModifiedByUser(catalog);
                // Target catalogs are queried again for every source catalog, so later lookups see
                // earlier appends and replacements.
                XmlNode targetCatalog = ContentBrowserMigratorUtilities.GetCatalogItemByID(targetDoc.SelectNodes(
                    ContentBrowserMigratorUtilities.LIBRARY_CATALOGS_CATALOG), sourceCatalogId);
                string sourceFolderRaw = ContentBrowserMigratorUtilities.GetCatalogUrl(catalog);
                // The URL is collected for every catalog the target already has, modified or not,
                // and before any replacement.
                if (targetCatalog != null && !string.IsNullOrEmpty(sourceFolderRaw))
                {
                    cbFolders.Add(sourceFolderRaw);
                }
                if (bCatalogModifiedByUser)
                {
                    if (targetCatalog == null)
                    {
                        XmlNode newCatalogNode = targetDoc.ImportNode(catalog, true);
                        targetCatalogsNode.AppendChild(newCatalogNode);
                    }
                    else
                    {
                        // merge resources
                        MigrateRelatedFiles(catalog, Path.GetDirectoryName(sourceFolderRaw));
                        // The node imported here carries the image paths that MigrateRelatedFiles
                        // has just rewritten in place, so the target library points at the copied
                        // files; a false result from that call does not stop the replacement.
                        XmlNode newCatalogNode = targetDoc.ImportNode(catalog, true);
                        // ReplaceChild needs the matched catalog to be a direct child of the
                        // Catalogs node, which holds because both are selected through the same
                        // Library/Catalogs path.
                        targetCatalogsNode.ReplaceChild(newCatalogNode, targetCatalog);
                    }
                }
            }
            return cbFolders;
        }

        /// <summary>
        /// Applies the same merge rule as for catalogs, keyed by each group's idValue attribute:
        /// user-modified groups are appended or replace the target's copy, and all others are left
        /// alone. Returns false only for a null document; an empty source group list counts as
        /// success.
        /// </summary>
        private bool MigrateCblGroups(ref XmlDocument sourceDoc, ref XmlDocument targetDoc)
        {
            if (sourceDoc == null || targetDoc == null)
            {
                return false;
            }
            XmlNode targetGroups = targetDoc.SelectSingleNode(ContentBrowserMigratorUtilities.LIBRARY_GROUPS);
            XmlNodeList sourceGroups = sourceDoc.SelectNodes(ContentBrowserMigratorUtilities.LIBRARY_GROUPS_GROUP);
            if (sourceGroups.Count <= 0)
            {
                return true;
            }
            foreach (XmlNode group in sourceGroups)
            {
                string sourceGroupId = ContentBrowserMigratorUtilities.GetGroupItemId(group);
                if (string.IsNullOrEmpty(sourceGroupId))
                {
                    continue;
                }
                bool bIsGroupModifiedByUser = ContentBrowserMigratorUtilities.IsModifiedByUser(group);
                // Queried again on each pass, so groups appended earlier are found.
                XmlNode targetGroup = ContentBrowserMigratorUtilities.GetGroupItemByID(targetDoc.SelectNodes(
                    ContentBrowserMigratorUtilities.LIBRARY_GROUPS_GROUP), sourceGroupId);

                if (bIsGroupModifiedByUser)
                {
                    if (targetGroup == null) //target doesn't have this item, add new in
                    {
                        XmlNode newGroupNode = targetDoc.ImportNode(group, true);
                        targetGroups.AppendChild(newGroupNode);
                    }
                    else
                    {
                        XmlNode newGroupNode = targetDoc.ImportNode(group, true);
                        targetGroups.ReplaceChild(newGroupNode, targetGroup);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Copies a catalog's Image and CoverPage files to the target product's location and
        /// rewrites their paths in the given node. fileDirector is the folder of the catalog's URL
        /// and is used to root relative cover page paths.
        /// </summary>
        private bool MigrateRelatedFiles(XmlNode catalog, string fileDirector)
        {
            if (catalog == null || string.IsNullOrEmpty(fileDirector))
            {
                return false;
            }
            try
            {
                XmlNodeList catalogChildNodes = catalog.ChildNodes;
                foreach (XmlNode node in catalogChildNodes)
                {
                    if (string.Compare(node.Name, "Image", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        //copy the original file to target file system
                        string sourceImageRaw = node.Attributes.GetNamedItem("href").Value;
                        // Image href values are used as given; a file that does not exist is
                        // skipped and its href is left unchanged.
                        if (!File.Exists(sourceImageRaw))
                        {
                            continue;
                        }
                        // The target path comes from encoding the source path with the source
                        // product's variables and expanding it with the target's; a result equal
                        // to the source, ignoring case, means no copy is needed.
                        string targetImageRaw = TargetProductInfo.EnvVars.Expand(
                            SourceProductInfo.EnvVars.Encode(sourceImageRaw));
                        if (!String.IsNullOrEmpty(targetImageRaw)
                            && string.Compare(sourceImageRaw, targetImageRaw, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            // Overwrites an existing target file.
                            File.Copy(sourceImageRaw, targetImageRaw, true);
                            node.Attributes.GetNamedItem("href").Value = targetImageRaw;
                        }
                    }
                    if (string.Compare(node.Name, "CoverPage", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        // The cover page path is the node's first child value; relative paths are
                        // joined to fileDirector, so the value written back is always the absolute
                        // target path.
                        string sourceImageRaw = node.FirstChild.Value;
                        if (!string.IsNullOrEmpty(sourceImageRaw))
                        {
                            if (!Path.IsPathRooted(sourceImageRaw))
                            {
                                sourceImageRaw = Path.Combine(fileDirector, sourceImageRaw);
                            }
                            string targetImageRaw = TargetProductInfo.EnvVars.Expand(
                                SourceProductInfo.EnvVars.Encode(sourceImageRaw));
                            if (!string.IsNullOrEmpty(targetImageRaw)
                                && string.Compare(sourceImageRaw, targetImageRaw, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                // A missing cover file makes File.Copy throw, which ends the loop
                                // through the catch below.
                                File.Copy(sourceImageRaw, targetImageRaw, true);
                                node.FirstChild.Value = targetImageRaw;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception stops processing of the remaining child nodes and returns false,
                // while nodes already handled keep their rewritten paths.
                LogHelper.LogException("Failed to migrate related file {0} due to exception: {1}, content Browser migration will continue.", fileDirector, e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// While the content browser merge runs, the item's own user-modified flag decides, and
        /// with bDeepCheck any user-modified descendant makes the item count as modified; otherwise
        /// the base rule applies.
        /// </summary>
        protected override bool IsSourceItemModifiedByUser(CatalogItem sourceItem, bool bDeepCheck)
        {
            // should migration all the content browser files no matter modified by users or not
            if (IsMigratingContentBrowser)
            {
                if (sourceItem.IsUserModified())
                {
                    return true;
                }
                if (bDeepCheck && sourceItem.HasChildren)
                {
                    // Depth-first search that returns on the first modified child.
                    for (int i = 0; i < sourceItem.ChildCount; i++)
                    {
                        if (IsSourceItemModifiedByUser(sourceItem.GetChild(i), bDeepCheck))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            return base.IsSourceItemModifiedByUser(sourceItem, bDeepCheck);
        }

        /// <summary>
        /// Takes a catalog URL and migrates the palette folder that holds it into a "_migrated"
        /// sibling of the matching target folder, recording the source-to-target folder pair in
        /// PathMap.
        /// </summary>
        private void migrateCblAtcFiles(string atcFile)
        {
            if (string.IsNullOrEmpty(atcFile))
            {
                return;
            }
            string atcFileName = Path.GetFileName(atcFile);
            string sourceFolder = Path.GetDirectoryName(atcFile);
            if (!Directory.Exists(sourceFolder))
            {
                return;
            }

            // Uses the same encode-then-expand mapping as for images; the folder is skipped when
            // the mapping is empty, when the target folder does not exist, or when it equals the
            // source.
            string targetFolder = TargetProductInfo.EnvVars.Expand(SourceProductInfo.EnvVars.Encode(sourceFolder));
            if (string.IsNullOrEmpty(targetFolder) || !Directory.Exists(targetFolder)
                || string.Compare(targetFolder, sourceFolder, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                return;
            }

            // update the content browser to tool palette migration path map
            PathMap[CatalogExtensionMethods.PurgePath(sourceFolder)] = targetFolder;

            // PathMap is updated even for folders already migrated, so MigrateCatalogSet can find
            // a target for every catalog URL, while MigratedPaths stops a folder from being
            // migrated twice.
            if (MigratedPaths.Contains(CatalogExtensionMethods.PurgePath(sourceFolder)))
            {
                return;
            }

            LogHelper.LogMessage("start migrating ATC file {0}...", atcFile);
            // The backup step removes targetFolder; a null result, including for a missing folder,
            // skips this catalog.
            string backupFolder = BackupTargetContentDirectory(targetFolder);
            if (string.IsNullOrEmpty(backupFolder))
            {
                return;
            }
            // Migration output goes to a separate "_migrated" folder seeded with the backed-up
            // files, while targetFolder itself is restored from the backup afterwards.
            string targetMigratedFolder = targetFolder + "_migrated";
            try
            {
                //migrate the atc files:
                RecursivelySetDirectoryWritable(targetMigratedFolder);
                // Read-only bits on an earlier "_migrated" folder were cleared just before this
                // overwrite copy, which deletes and recreates that folder.
                ContentBrowserMigratorUtilities.CopyDirectoryAndFile(backupFolder, targetMigratedFolder, true, LogHelper);

                // MigrateCore reads palettes from the source folder and writes into the seeded
                // "_migrated" folder; the source folder is added to MigratedPaths only when this
                // completes without an exception.
                SchemeInfo from = new SchemeInfo(TOOL_PALETTE, sourceFolder, null, null);
                SchemeInfo to = new SchemeInfo(TOOL_PALETTE, targetMigratedFolder, null, null);
                MigrateCore(from, to);
                MigratedPaths.Add(CatalogExtensionMethods.PurgePath(sourceFolder));
            }
            catch (Exception e)
            {
                // On failure targetFolder is restored from the backup with overwrite, and this
                // catalog is skipped.
                ContentBrowserMigratorUtilities.CopyDirectoryAndFile(backupFolder, targetFolder, true);
                LogHelper.LogException("Failed to migrate atc file: {0}", atcFile);
                LogHelper.LogMessage("Failed to migrate atc file {0} due to excetption {1}", atcFile, e.ToString());
                return;
            }
            //Finally copy back:
            ContentBrowserMigratorUtilities.CopyDirectoryAndFile(backupFolder, targetFolder, false, LogHelper);
            // On the success path, targetFolder was refilled from the backup without overwrite
            // just above, which recreates it after the backup step removed it.
            LogHelper.LogMessage("Successfully migrated atc file: {0}", atcFile);
        }

        /// <summary>
        /// Copies a folder to "&lt;purged path&gt;_Backup", deletes the original, records a
        /// TargetBackupInfo and returns the backup path. It returns null when there was nothing to
        /// back up or when the step failed.
        /// </summary>
        private string BackupTargetContentDirectory(string locationToBackup)
        {
            if (string.IsNullOrEmpty(locationToBackup))
            {
                return null;
            }

            TargetBackupInfo info = new TargetBackupInfo();
            info.TargetLocation = locationToBackup;

            //Check to see if the targetToolPaletteLocation exists.
            //If it doesn't, then we don't need to do anything.
            if (!Directory.Exists(locationToBackup))
            {
                // A missing folder is recorded as a successful backup but still returns null,
                // which callers treat as a reason to stop.
                info.BackupAlreadyExists = false;
                info.BackupSucceeded = true;
                AddTargetBackupInfo(info);
                return null;
            }

            //If it does then we check if the backuplocation already exist too.
            //If it does , then that means the backup already succeeded sometime.
            info.BackupLocation = CatalogExtensionMethods.PurgePath(locationToBackup) + "_Backup";
            try
            {
                // An existing backup folder is reused as is and not refreshed, so repeat runs work
                // from the first backup; the original is still deleted below.
                if (Directory.Exists(info.BackupLocation))
                {
                    info.BackupAlreadyExists = true;
                    info.BackupSucceeded = true;
                    AddTargetBackupInfo(info);
                }
                else
                {
                    RecursivelySetDirectoryWritable(locationToBackup);
                    // CopyDirectoryAndFile logs its own copy errors instead of throwing, so the
                    // catch below handles failures of the permission pass, the delete and the
                    // other calls here.
                    ContentBrowserMigratorUtilities.CopyDirectoryAndFile(locationToBackup, info.BackupLocation, true, LogHelper);
                    info.BackupSucceeded = true;
                }
                if (Directory.Exists(locationToBackup))
                {
                    Directory.Delete(locationToBackup, true); // for this entry we need to destroy the current one as there might be unneeded icons and catalogs.
                }
            }
            catch (Exception e)
            {
                LogHelper.LogException("Failed to backup folder: {0} due to exception {1}, will not migrate this catalog.", locationToBackup, e.ToString());

                LogHelper.LogError("Content Browser Migration: File: {0} is not migrated due to backup failed, please close any applications may use this folder and try again.", locationToBackup);
                // recover from backup if needed
                ContentBrowserMigratorUtilities.CopyDirectoryAndFile(info.BackupLocation, locationToBackup, false, LogHelper);
                info.BackupSucceeded = false;
                return null;
            }
            finally
            {
                // Runs on every exit after the missing-folder check, so the record is added even
                // when the catch returns null.
                AddTargetBackupInfo(info);
            }
            LogHelper.LogMessage("Successfully to backup folder {0}", locationToBackup);
            return info.BackupLocation;
        }
        #endregion // Content Browser Migration

        protected override string[] GetSchemeNames()
        {
            // Profiles other than PROFILE_AUTOCAD migrate only the TOOL_PALETTE scheme; the
            // comparison ignores case and needs m_strProfileName to have been set by Migrate.
            if (!m_strProfileName.Equals(PROFILE_AUTOCAD, StringComparison.InvariantCultureIgnoreCase))
            {
                return new string[] { TOOL_PALETTE };
            }
            return base.GetSchemeNames();
        }

        protected string profileFolder(ProductInfo productInfo, string profile)
        {
            // Reads ToolPalettePath from HKEY_CURRENT_USER
            // <root>\aecProfile\Default\<profile>\General, falls back to the profile default when
            // the value is absent, and expands it for the product; returns null when the key is
            // missing.
            RegistryKey user_profile_key = Registry.CurrentUser.OpenSubKey(productInfo.m_regRootKey 
                + "\\aecProfile\\Default\\" + profile + "\\General");
            if (null != user_profile_key)
            {
                return user_profile_key.GetValue("ToolPalettePath",
                    GetDefaultPathFromProfile("General\\ToolPalettePath")).ToString().Expand(productInfo);
            }
            return null;
        }

        /// <summary>
        /// Returns the HAL Folder Name for a given Profile and Scheme
        /// 
        /// </summary>
        /// <returns>Path to the Scheme's Tool Palette S1 Folder</returns>
        protected string schemeToFolderName(ProductInfo product, string profile, string schemeName)
        {
            // For TOOL_PALETTE under a profile other than PROFILE_AUTOCAD, the scheme maps to the
            // last segment of the profile's palette path, so ...\Palettes\Arch gives Arch; in
            // every other case the scheme name is returned unchanged.
            if (schemeName.Equals(TOOL_PALETTE, StringComparison.InvariantCultureIgnoreCase)
                && !profile.Equals(PROFILE_AUTOCAD, StringComparison.InvariantCultureIgnoreCase))
            {
                string strPath = profileFolder(product, profile);
                if (strPath != null)
                {
                    return new DirectoryInfo(strPath).Name;
                }
            }
            return schemeName;
        }
        


        protected override string GetUserDataCacheTPFolder(string schemeName)
        {
            string[] schemes = GetSchemeNames();

            // Scheme names from GetSchemeNames, matched ignoring case, use the base folder; any
            // other name goes under <user data cache>\<language>\Support\<scheme>, or yields an
            // empty string when no cache folder is found.
            foreach (string scheme in schemes)
            {
                if (schemeName.Equals(scheme, StringComparison.InvariantCultureIgnoreCase))
                {
                    return base.GetUserDataCacheTPFolder(schemeName);
                }
            }

            string udataFolder = MigUtil.GetUserDataCacheFolder(TargetProductInfo.m_regRootKey);
            string language = MigUtil.GetProductLanguageFolder();

            if (!String.IsNullOrEmpty(udataFolder))
                //Since we are storing the Tool Palettes for the target product in User Data Cahce folder we filled in the length remainder of the string with the path we will lcoate them.
                return Path.Combine(udataFolder, language + @"\Support\" + schemeName);

            return String.Empty;
        }

        protected override void ReplaceDefaultPaletteFilesWithUserDataCache(string schemeName, string targetToolPaletteLocation)
        {
            String ribbontoolsPath = Path.Combine(targetToolPaletteLocation, VertToolPaletteMigrator.RIBBON_TOOLS);
            // Files are made writable before the base call replaces them, and the base receives
            // the profile's folder name rather than the raw scheme name.
            RecursivelySetDirectoryWritable(targetToolPaletteLocation);
            // profile AutoCAD does not need to rename HAL folder, others do
            base.ReplaceDefaultPaletteFilesWithUserDataCache(schemeToFolderName(TargetProductInfo, m_strProfileName, schemeName), targetToolPaletteLocation);

            // Afterwards the ribbon palette file, if present, is marked read-only; a file that is
            // already read-only is left as is.
            if (File.Exists(ribbontoolsPath) &&
                (File.GetAttributes(ribbontoolsPath) & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
            {
                File.SetAttributes(ribbontoolsPath, File.GetAttributes(ribbontoolsPath) | FileAttributes.ReadOnly);
            }
        }

        private void RecursivelySetDirectoryWritable(string dir)
        {
            // Clears the read-only bit on every file in the tree, depth first, and leaves the
            // folders' own attributes alone; a missing folder is a no-op.
            DirectoryInfo di = new DirectoryInfo(dir);

            if (!di.Exists)
            {
                return;
            }

            // Make all the files in this directory writable.
            FileInfo[] files = di.GetFiles();
            foreach (FileInfo file in files)
            {
                // XOR runs only after this check, so it clears the bit and never sets it.
                if ((file.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    // Set the read only bit to false
                    file.Attributes = file.Attributes ^ FileAttributes.ReadOnly;
                }
            }

            // Recursively descend the sub folders of this directory
            // making all the files in those folders writable.
            DirectoryInfo[] dirInfos = di.GetDirectories();
            foreach (DirectoryInfo dirInfo in dirInfos)
            {
                RecursivelySetDirectoryWritable(dirInfo.FullName);
            }
        }

        private static void RemoveCatalogItem(CatalogSet catalogSet, string strName)
        {
            foreach (CatalogItem catalog in catalogSet.Catalogs)
            {
                // Compares at most the first strName.Length characters ignoring case, so the name
                // acts as a prefix: with strName "Abc", a catalog named "abcdef" matches. Only the
                // first match is removed, and returning right after Remove ends the enumeration
                // over the changed collection.
                if (String.Compare(catalog.Name, 0, strName, 0, strName.Length, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    catalogSet.Catalogs.Remove(catalog);
                    return;
                }
            }
        }
                
        protected override bool MigrateCatalogSet(CatalogSet sourceCatalogSet, CatalogSet targetCatalogSet)
        {
            // The catalog named by this resource is removed from both sets before the base
            // migration, so the base never carries it over.
            String strRibbonTools = Properties.Resources.CBMigrationRibbonTools;
            RemoveCatalogItem(sourceCatalogSet, strRibbonTools); // never migrate Ribbon Tools.atc after Migrate
            RemoveCatalogItem(targetCatalogSet, strRibbonTools); // never migrate Ribbon Tools.atc at all
            bool result = base.MigrateCatalogSet(sourceCatalogSet, targetCatalogSet);
            // After the base run, CatalogPath is split on ';'. For each source path that
            // migrateCblAtcFiles put into PathMap, the target set's RIBBON_TOOLS file is copied
            // into the mapped folder. The base result is returned regardless of these copies.
            string[] aPaths = sourceCatalogSet.CatalogPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string aPath in aPaths)
            {
                if (PathMap.ContainsKey(CatalogExtensionMethods.PurgePath(aPath)))
                {
                    string newPath = PathMap[CatalogExtensionMethods.PurgePath(aPath)];
                    string roPath = Path.Combine(targetCatalogSet.CatalogPath, RIBBON_TOOLS);
                    if (File.Exists(roPath))
                        File.Copy(roPath, Path.Combine(newPath, RIBBON_TOOLS));
                }
            }
            return result;
        }

        /// <summary>
        /// Backup all the files and folders. Folders and files are allowed to be reset to read/write access
        /// </summary>
        public override void BackupTargetDirectory(List<string> locationsToBackup)
        {
            // Read-only bits are cleared in every listed location before the base backup runs.
            foreach (String dir in locationsToBackup)
            {
                RecursivelySetDirectoryWritable(dir);
            }
            base.BackupTargetDirectory(locationsToBackup);
        }

        protected override string TranslateSourcePathToTargetPath(string schemeName, string sourcePath)
        {
            // The custom handling applies only to TOOL_PALETTE under a profile other than
            // PROFILE_AUTOCAD.
            if (schemeName.Equals(TOOL_PALETTE, StringComparison.InvariantCultureIgnoreCase)
                && !m_strProfileName.Equals(PROFILE_AUTOCAD, StringComparison.InvariantCultureIgnoreCase))
            {
                string sourceRootPath = Path.Combine(MigUtil.GetRoamableRootFolder(SourceProductInfo.m_regRootKey), "support");
                // A source outside the "support" folder of the source product's roamable root gets
                // the first "Migrated <scheme> N" folder under the target's support folder that is
                // not yet a PathMap value, with N from 1 to 98. If "... 1" is taken the result is
                // "... 2", and an empty string is returned when all are taken.
                if (!sourcePath.StartsWith(sourceRootPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    // some custom tool palettes, let's put them to the other locations by preserving length
                    string targetRootPath = Path.Combine(MigUtil.GetRoamableRootFolder(TargetProductInfo.m_regRootKey), "support");
                    string format = String.Format("Migrated {0}", schemeName);
                    for (int i = 1; i < 99; i++)
                    {
                        string folder = Path.Combine(targetRootPath, String.Format("{0} {1}", format, i.ToString()));
                        if (!PathMap.ContainsValue(folder))
                            return folder;
                    }
                    return string.Empty;
                }
                // Sources inside the support folder go to the target profile's palette folder;
                // when that profile's key is missing, the base translation is used.
                string targetProfileFolder = profileFolder(TargetProductInfo, m_strProfileName);
                if (targetProfileFolder != null)
                {
                    return new DirectoryInfo(targetProfileFolder).FullName;
                }
            }
            return base.TranslateSourcePathToTargetPath(schemeName, sourcePath);
        }
    }
}
