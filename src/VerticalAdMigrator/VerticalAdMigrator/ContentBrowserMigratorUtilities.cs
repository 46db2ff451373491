/*
 * Static helpers for a content browser library file: they read ids, revision flags and URLs from
 * its catalog and group XML nodes, find matching nodes in another document, copy directory trees
 * and locate the per-user library file for a product. The migrator in the other file passes the
 * XPath constants below to SelectNodes on each document, then pairs every source node with its
 * target counterpart by id using the lookup methods. Catalog ids live in the idValue attribute of
 * an ItemID child, while group ids sit in an idValue attribute on the group node itself. The class
 * holds only constants and keeps no state between calls.
 */
using Autodesk.AutoCAD.ADMigrator;
using Autodesk.AutoCAD.CustomMigrator;
using Microsoft.Win32;
using System;
using System.IO;
using System.Xml;

namespace VerticalAdMigrator
{
    partial class VertToolPaletteMigrator
    {
        /// <summary>
        /// Private to VertToolPaletteMigrator, so only that class's members can call these helpers.
        /// </summary>
        private static class ContentBrowserMigratorUtilities
        {
            /// <summary>
            /// These paths are evaluated against the XmlDocument itself, so they start from its
            /// Library root element.
            /// </summary>
            public const string LIBRARY_CATALOGS_CATALOG = "./Library/Catalogs/Catalog";
            public const string LIBRARY_CATALOGS = "./Library/Catalogs";
            public const string LIBRARY_GROUPS_GROUP = "./Library/Groups/Group";
            public const string LIBRARY_GROUPS = "./Library/Groups";
            /// <summary>
            /// Key looked up in the product's environment variables to find the user profile root.
            /// </summary>
            private const string USER_PROFILE_FOLDER = "userprofilefolder";
            private const string AUTODESK = "Autodesk";
            private const string CONTENT_BROWSER_LIBRARY_FILE = "ContentBrowserLibrary.cbl";
            /// <summary>
            /// Tried first; the "My Documents" name is used only when no library file exists under
            /// this one.
            /// </summary>
            private const string DOCUMENT_WIN7 = "Documents";
            private const string DOCUMENT_WINXP = "My Documents";

            /// <summary>
            /// Get the value of ItemID from XmlNode
            /// </summary>
            /// <param name="node">The XmlNode instance</param>
            /// <returns>the value of ItemID</returns>
            public static string GetCatalogItemId(XmlNode node)
            {
                if (node == null)
                {
                    return null;
                }
                // Returns the idValue of the first child named ItemID, matched ignoring case, or
                // null when node is null or has no such child.
                XmlNodeList childNodes = node.ChildNodes;
                foreach (XmlNode entryNode in childNodes)
                {
                    if (string.Compare(entryNode.Name, "ItemID", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        return entryNode.Attributes.GetNamedItem("idValue").Value;
                    }
                }
                return null;
            }

            /// <summary>
            /// Get the group item's id value
            /// </summary>
            /// <param name="group"></param>
            /// <returns></returns>
            public static string GetGroupItemId(XmlNode group)
            {
                if (group == null)
                {
                    return null;
                }
                // Unlike catalogs, a group carries its id directly as an idValue attribute on the
                // node.
                return group.Attributes.GetNamedItem("idValue").Value;
            }

            /// <summary>
            /// Check the value of Revision to tell the related item has changed or not
            /// </summary>
            /// <param name="node"></param>
            /// <returns></returns>
            public static bool IsModifiedByUser(XmlNode node)
            {
                if (node == null)
                {
                    return false;
                }
                XmlAttributeCollection attributes = node.Attributes;
                // A missing Revision attribute counts as unmodified.
                XmlNode revisionAttribute = attributes.GetNamedItem("Revision");
                if (revisionAttribute == null)
                {
                    return false;
                }
                // Only the last character after trimming decides: Revision "2.1 " trims to "2.1"
                // and gives true, "10" gives false and "11" gives true.
                return revisionAttribute.Value.Trim().EndsWith("1", StringComparison.Ordinal);
            }

            /// <summary>
            /// Get the catalog item in nodeList which's internal id value is the same as id
            /// </summary>
            /// <param name="nodeList">The list to search</param>
            /// <param name="id">The id value to search</param>
            /// <returns></returns>
            public static XmlNode GetCatalogItemByID(XmlNodeList nodeList, string id)
            {
                // Returns the first node in list order that has an ItemID child whose idValue
                // equals id, ignoring case; returns null on an empty list or when nothing matches.
                if (nodeList.Count <= 0)
                {
                    return null;
                }
                foreach (XmlNode node in nodeList)
                {
                    XmlNodeList childNodes = node.ChildNodes;
                    foreach (XmlNode entryNode in childNodes)
                    {
                        // Here the child name must be exactly "ItemID" (ordinal), whereas
                        // GetCatalogItemId accepts any casing of that name.
                        if (string.Compare(entryNode.Name, "ItemID", StringComparison.Ordinal) == 0 &&
                            string.Compare(id, entryNode.Attributes.GetNamedItem("idValue").Value,
                                StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            return node;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Return the group item in groups which's internal id value is groupId
            /// </summary>
            /// <param name="groups"></param>
            /// <param name="groupId"></param>
            /// <returns></returns>
            public static XmlNode GetGroupItemByID(XmlNodeList groups, string groupId)
            {
                if (groups.Count <= 0)
                {
                    return null;
                }

                // Matches on the group's own idValue attribute, ignoring case, and returns the
                // first hit.
                foreach (XmlNode group in groups)
                {
                    if (string.Compare(groupId, group.Attributes.GetNamedItem("idValue").Value,
                        StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        return group;
                    }
                }
                return null;
            }

            /// <summary>
            /// Get the url value of a XmlNode object
            /// </summary>
            /// <param name="node">The xml node whcih contain a "Url" node.</param>
            /// <returns>The url value</returns>
            public static string GetCatalogUrl(XmlNode node)
            {
                if (node == null)
                {
                    return null;
                }
                XmlNodeList childNodes = node.ChildNodes;
                foreach (XmlNode entryNode in childNodes)
                {
                    // Only the first Url child is examined: if it lacks an href attribute the
                    // result is null, even when a later Url child has one.
                    if (string.Compare(entryNode.Name, "Url", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        XmlAttributeCollection attributes = entryNode.Attributes;
                        XmlNode attrUrl = attributes.GetNamedItem("href");
                        if (attrUrl == null)
                        {
                            return null;
                        }
                        return attrUrl.Value;
                    }
                }
                return null;
            }

            /// <summary>
            /// Copy source folder and file to target
            /// </summary>
            /// <param name="source">The source directory</param>
            /// <param name="target">The target location</param>
            /// <param name="overwriteTarget">Overwrite the target</param>
            /// <param name="logger">The log</param>
            public static void CopyDirectoryAndFile(string source, string target, bool overwriteTarget, CatalogMigrationLogHelper logger = null)
            {
                // Any exception in this call is caught below, logged when a logger is given, and
                // stops the rest of this level's copy; a missing source folder is a silent no-op.
                try
                {
                    if (!Directory.Exists(source))
                    {
                        return;
                    }
                    // With overwriteTarget the target tree is deleted and recreated empty, so
                    // files that exist only in the target are lost; without it, existing target
                    // files are kept and only missing ones are added.
                    if (Directory.Exists(target) && overwriteTarget)
                    {
                        Directory.Delete(target, true);
                        Directory.CreateDirectory(target);
                    }
                    if (!Directory.Exists(target))
                    {
                        Directory.CreateDirectory(target);
                    }
                    string[] fileNames = Directory.GetFiles(source);
                    foreach (string fileName in fileNames)
                    {
                        string tempPath = Path.GetFileName(fileName);
                        string sourceFileName = Path.Combine(source, tempPath);
                        string targetFileName = Path.Combine(target, tempPath);
                        if (!File.Exists(targetFileName) || overwriteTarget)
                        {
                            File.Copy(sourceFileName, targetFileName, overwriteTarget);
                        }
                        // The read-only bit is cleared on every target file, including ones left
                        // untouched because they already existed; XOR clears the bit here because
                        // the check has just shown that it is set.
                        if ((File.GetAttributes(targetFileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            File.SetAttributes(targetFileName,
                                File.GetAttributes(targetFileName) ^ FileAttributes.ReadOnly);
                        }
                    }
                    string[] dirs = Directory.GetDirectories(source);
                    foreach (string dir in dirs)
                    {
                        string tempPath = Path.GetFileName(dir);
                        string sourceDir = Path.Combine(source, tempPath);
                        string targetDir = Path.Combine(target, tempPath);
                        // Each subfolder is copied by a recursive call with the same flags and
                        // logger; that call catches and logs its own failures, so this level goes
                        // on to the next subfolder and still logs success.
                        CopyDirectoryAndFile(sourceDir, targetDir, overwriteTarget, logger);
                    }
                }
                catch (Exception e)
                {
                    if (logger != null)
                    {
                        logger.LogException("Failed to copy folder: {0} to target folder: {1} due to exception: {2}", new[] { source, target, e.ToString() });
                    }
                    return;
                }

                // A success message is logged for each folder level that finishes, not once for
                // the whole tree.
                if (logger != null)
                {
                    logger.LogMessage("Successfully copied folder: {0} to target folder: {1}", new[] { source, target });
                }
            }

            /// <summary>
            /// Builds &lt;user profile&gt;\Documents\&lt;AUTODESK&gt;\&lt;resource
            /// folder&gt;\&lt;ProductNameShort&gt;\ContentBrowserLibrary.cbl for the product. It
            /// returns null when the profile folder variable is empty, when the product's key under
            /// HKEY_LOCAL_MACHINE is missing, or when that key has no ProductNameShort value.
            /// </summary>
            public static string GetContentBrowserLocation(ProductInfo productInfo)
            {
                string userProfileFolder = productInfo.EnvVars.GetValue(USER_PROFILE_FOLDER);
                if (string.IsNullOrEmpty(userProfileFolder))
                {
                    return null;
                }
                using RegistryKey productKey = Registry.LocalMachine.OpenSubKey(productInfo.m_regRootKey);
                if (productKey == null)
                {
                    return null;
                }
                string strShortName = productKey.GetValue("ProductNameShort")?.ToString();
                if (string.IsNullOrEmpty(strShortName))
                {
                    return null;
                }
                string libFolder = Properties.Resources.CBMyContentBrowserLibraryFolder;
                string destinationFileName = Path.Combine(userProfileFolder, DOCUMENT_WIN7,
                    AUTODESK, libFolder, strShortName, CONTENT_BROWSER_LIBRARY_FILE);
                // If the Documents path has no file, the My Documents path is returned without
                // checking that it exists, so callers must test the result with File.Exists.
                if (!File.Exists(destinationFileName))
                {
                    destinationFileName = Path.Combine(userProfileFolder, DOCUMENT_WINXP,
                        AUTODESK, libFolder, strShortName, CONTENT_BROWSER_LIBRARY_FILE);
                }
                return destinationFileName;
            }
        }
    }
}
