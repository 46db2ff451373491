/*
 * Backs up, restores, copies, retains and deletes registry settings under HKEY_CURRENT_USER,
 * moving data between a source and a destination product root. CreateBackupRegTree walks a key
 * depth-first and builds a RegItemTree of RegItem nodes through the shared iterator. As it goes,
 * it writes each key's values to a parallel "Profiles - Backup" path.
 * RestoreRegistryFromBackupTree later replays that tree into the original paths. The Overwrite,
 * Retain and Delete methods take paths relative to HKEY_CURRENT_USER and log each action through
 * VertAdMigrator.logger; their Recursive forms visit the union of subkey names found on both
 * sides. RetainOneRegValue and CloneKey(string) read from the backup by swapping "Profiles" for
 * "Profiles - Backup" in the destination path, so they rely on a backup having been written first.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.CustomMigrator;
using Microsoft.Win32;
using System.Linq;

namespace VerticalAdMigrator
{
    public class AmRegistryUtils
    {
        //  it is okay to call a tree copy operation here because we do not
        // support overwriting registry settings from 1 user to another
        private RegItemTree m_tree;
        /// <summary>
        /// Cursor into m_tree that both the backup and restore recursions move, push and pop; its
        /// position at entry to each recursive call is the parent node being filled or replayed.
        /// </summary>
        private RegItemTreeIterator m_treeIterator;
        /// <summary>
        /// Only m_regRootKey and EnvVars of these are used here: the roots locate the profile keys
        /// in CleanupProfiles, and EnvVars converts values in RetainOneRegValue.
        /// </summary>
        private ProductInfo srcProductInfo, destProductInfo;

        /// <summary>
        /// No tree exists until CreateBackupRegTree runs, so IsBackupValid is false and
        /// RestoreRegistryFromBackupTree does nothing until then.
        /// </summary>
        public AmRegistryUtils(ProductInfo srcProductInfo, ProductInfo destProductInfo) {
            m_tree = null;
            m_treeIterator = null;
            this.srcProductInfo = srcProductInfo;
            this.destProductInfo = destProductInfo;
        }
    
        public bool IsBackupValid()
        {
            // True only once a tree exists and its data-less start node has at least one child,
            // i.e. a root key was actually opened and recorded.
            return m_tree != null && m_tree.IsValid();
        }

        ///////////////////
        // public functions

        public void CreateBackupRegTree(RegistryKey RegKey)
        {
            // Each call discards any earlier tree and starts a fresh iterator at the empty start
            // node, so the key passed in becomes that node's single child.
            m_tree = new RegItemTree();
            m_treeIterator = new RegItemTreeIterator(m_tree);

            // reinitalize
            m_treeIterator.InitIterator();
            CreateBackupRegTreeRecursive(RegKey);
        }

        /// <summary>
        /// The name is opened read-only relative to HKEY_CURRENT_USER; if it does not exist,
        /// nothing is recorded and m_tree keeps whatever it held before.
        /// </summary>
        public void CreateBackupRegTree(string RegistryName)
        {
            RegistryKey key = null;

            key = Registry.CurrentUser.OpenSubKey(RegistryName);
            if (key != null)
                CreateBackupRegTree(key);
            key?.Close();
        }

        ////////////////////////////////////////////////////////
        // protected functions
        protected void CreateBackupRegTreeRecursive(RegistryKey RegKey)
        {
            // One RegItem per registry key; values are captured into it before it is linked into
            // the tree.
            RegItem curItem = new RegItem();

            curItem.m_strName = RegKey.Name;
            // Marks the profiles container itself, for example a key whose full name ends in
            // "\Profiles", so its backup name is built by suffixing instead of substitution.
            if (RegKey.Name.EndsWith("profiles", StringComparison.OrdinalIgnoreCase))
                    curItem.rootProfileNode = true;

            string strKey = RegKey.Name;
            string currentUserKey = Registry.CurrentUser.ToString();

            // RegKey.Name is a full name such as "HKEY_CURRENT_USER\Software\X\Profiles\P1";
            // stripping the root prefix and the following backslash leaves
            // "Software\X\Profiles\P1", the form every CurrentUser call here expects.
            if (strKey.IndexOf(currentUserKey, StringComparison.OrdinalIgnoreCase) == 0)
            {
                strKey = strKey.Substring(currentUserKey.Length);

                // remove the preceding \ if its there
                strKey = strKey.TrimStart('\\');
            }
            curItem.m_strPath = strKey;

            // Example: "Software\X\Profiles\P1" gets "Software\X\Profiles - Backup\P1", while the
            // root "Software\X\Profiles" gets "Software\X\Profiles - Backup". The match ignores
            // case and replaces every "\Profiles\" in the path.
            if (!curItem.rootProfileNode)
                curItem.BackupNodeName = System.Text.RegularExpressions.Regex.Replace(strKey,
                    "\\\\Profiles\\\\",
                    "\\Profiles - Backup\\", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            else
                curItem.BackupNodeName = strKey + " - Backup";

            // get all value names and add data
            String[] strArrayValueNames = RegKey.GetValueNames();
            // Only values that SetCurrentValue classifies as string, DWORD (Int32) or binary are
            // added to the collection; other kinds, such as QWORD or multi-string values, are left
            // out of the backup.
            if (strArrayValueNames != null)
                foreach (String strValueName in strArrayValueNames)
                {
                    object o = RegKey.GetValue(strValueName);
                    curItem.SetCurrentValue(strValueName, o);
                    curItem.AddCurrentValueToValueCollection();
                }


            // add an item to the registry tree for backup
            curItem.BackupItemInRegistry();
            // The backup key is written before the item is linked; the item becomes the last child
            // of the iterator's current node.
            m_treeIterator.InsertCurrentChild(curItem);

            // get all the SubKeyNames - recursive call
            String[] strArraySubKeyNames = RegKey.GetSubKeyNames();
            if (strArraySubKeyNames != null)
                foreach (String strSubKeyName in strArraySubKeyNames)
                {
                    using RegistryKey SubKey = RegKey.OpenSubKey(strSubKeyName);
                    // Save the parent's position, then step to its last child, which is the node
                    // just inserted for this key, so the recursive call nests the subkey's item
                    // under it. Popping afterwards returns to the parent; without it, later
                    // subkeys would be attached under the wrong node.
                    m_treeIterator.PushTraverseLoc();
                    m_treeIterator.NextChild();
                    // down to the child just inserted, the last one
                    while (m_treeIterator.HasSiblingAfter())
                        m_treeIterator.NextSibling();
                    CreateBackupRegTreeRecursive(SubKey);
                    m_treeIterator.PopTraverseLoc();
                }
        }

        /// <summary>
        /// Merges the subkey names of two HKEY_CURRENT_USER paths. Example: source {A, B} and
        /// destination {B, C} give {A, B, C} in no fixed order. If both keys are missing the result
        /// is empty, and if one is missing the other's names are used. The HashSet compares names
        /// case-sensitively.
        /// </summary>
        private String[] UnionRegSubKeyNames(string srcRegKey, string destRegKey)
        {
            using RegistryKey srcRegistryKey = Registry.CurrentUser.OpenSubKey(srcRegKey);
            using RegistryKey destRegistryKey = Registry.CurrentUser.OpenSubKey(destRegKey);

            if (srcRegistryKey == null && destRegistryKey == null)
                return new String[] { };

            if (srcRegistryKey == null && destRegistryKey != null)
                return destRegistryKey.GetSubKeyNames();

            if (srcRegistryKey != null && destRegistryKey == null)
                return srcRegistryKey.GetSubKeyNames();

            var hashsrc = new HashSet<string>(srcRegistryKey.GetSubKeyNames());
            var hashdest = new HashSet<string>(destRegistryKey.GetSubKeyNames());
            hashsrc.UnionWith(hashdest);
            return hashsrc.ToArray();
        }



        /////////////////////////////////////////////////////////////////////////////
        // this public function iterates over the tree and writes out the registry entries
        public void RestoreRegistryFromBackupTree(RegistryKey RegKey)
        {
            // safety
            if (m_tree == null || m_tree.GetStartNode() == null)
                return;

            // A new iterator is created because the build pass leaves the old one positioned
            // inside the tree. The start node carries no data, so the first NextChild lands on the
            // recorded root key.
            m_treeIterator = new RegItemTreeIterator(m_tree);
            // reinitalize
            m_treeIterator.InitIterator();

            // get the first child where the user's portion resides
            m_treeIterator.NextChild();

            // now iterate over all the siblings
            while (m_treeIterator.IsCurrentValid())
            {
                // CreateBackupRegTree links exactly one top-level item, so this loop normally runs
                // once and the recursion does the rest.
                RestoreRegistryFromBackupTreeRecursive(RegKey);
                m_treeIterator.NextSibling();
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        protected void RestoreRegistryFromBackupTreeRecursive(RegistryKey RegKeyParent)
        {
            // grab the current item and restore it - create a key if it does not exist
            RegItem curItem = m_treeIterator.GetCurrentItem();
            using RegistryKey RegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(curItem.m_strPath);

            // write out the values
            if (curItem.Values != null)
                foreach (RegValuePair regValuePair in curItem.Values)
                    RegKey.SetValue(regValuePair.Name, regValuePair.Value);

            // Each key is recreated from its stored HKEY_CURRENT_USER-relative path rather than
            // through the parent key, and stored values overwrite existing ones. Values present in
            // the registry but absent from the backup are left in place. Children are replayed
            // with the same push, first child, walk siblings, pop pattern used when building.
            if (m_treeIterator.HasChild())
            {
                m_treeIterator.PushTraverseLoc();
                m_treeIterator.NextChild();

                // now iterate over all the siblings
                while (m_treeIterator.IsCurrentValid())
                {
                    RestoreRegistryFromBackupTreeRecursive(RegKey);

                    // set our child position
                    m_treeIterator.NextSibling();
                }
                // Restores the cursor to this node so the caller's NextSibling moves on to this
                // node's next sibling.
                m_treeIterator.PopTraverseLoc();
            }
        }

        internal void CleanupProfiles()
        {
            // Deletes destination profiles that appear neither in the destination's backup nor in
            // the source. Example: source {A}, destination {A, B, C} and backup {B} delete only C.
            // Names are compared case-sensitively. All three Profiles keys are read through
            // GetAllProfileNames.
            VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.Info, "Start registry profiles cleanup");
            // src profiles
            var srcProfileNames = new HashSet<string>(GetAllProfileNames(srcProductInfo.m_regRootKey + @"\Profiles"));
            // target profiles
            var targetProfileNames = new HashSet<string>(GetAllProfileNames(destProductInfo.m_regRootKey + @"\Profiles"));
            // target profile backups
            var targetProfileBackupNames = new HashSet<string>(GetAllProfileNames(destProductInfo.m_regRootKey + @"\Profiles - Backup"));
            // profiles to delete
            var toDelete = targetProfileNames.Except(targetProfileBackupNames.Union(srcProfileNames));
            // delete profiles
            var keyprofiles = Registry.CurrentUser.OpenSubKey(destProductInfo.m_regRootKey + @"\Profiles", true);
            foreach (var toDeleteKey in toDelete)
            {
                // Removes the profile key together with all of its subkeys, through the Profiles
                // key opened writable above.
                keyprofiles.DeleteSubKeyTree(toDeleteKey);
                VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.DeleteRecursive, @"Delete registry key: [" + destProductInfo.m_regRootKey + @"\Profiles\" + toDeleteKey + @"]");
            }
            keyprofiles.Close();
            VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.Info, "Finish registry profiles cleanup");
        }
        /// <summary>
        /// Requires root to exist under HKEY_CURRENT_USER, because GetSubKeyNames is called on the
        /// opened key directly.
        /// </summary>
        public string[] GetAllProfileNames(string root)
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(root);
            return key.GetSubKeyNames();
        }

        /// <summary>
        /// Acts and logs only when the key exists and currently holds the named value.
        /// </summary>
        internal void DeleteOneRegValue(string destRegKey, string valueName)
        {
            using var dstKey = Registry.CurrentUser.OpenSubKey(destRegKey, true);
            if (dstKey != null && dstKey.GetValue(valueName) != null)
            {
                dstKey.DeleteValue(valueName);
                dstKey.Close();
                VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.DeleteOne, @"[" + destRegKey + @" @ " + valueName + @"]");
            }
        }

        /// <summary>
        /// Logs before checking that the key exists. Only the key's values are removed; the key and
        /// its subkeys stay.
        /// </summary>
        internal void DeleteAllRegValues(string destRegKey)
        {
            VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.DeleteAll, @"[" + destRegKey + @"]");

            RegistryKey TargetKey;

            TargetKey = Registry.CurrentUser.OpenSubKey(destRegKey, true);
            if (TargetKey != null)
            {
                foreach (var valueName in TargetKey.GetValueNames())
                {
                    TargetKey.DeleteValue(valueName);
                    VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.DeleteOne, @"[" + destRegKey + @" @ " + valueName + @"]");
                }
                TargetKey.Close();
            }
        }

        /// <summary>
        /// Splits the path at its last backslash. Example: "Software\X\Profiles\P1" gives parent
        /// "Software\X\Profiles" and name "P1". Paths with no backslash, only a leading one or a
        /// trailing one are ignored. The false argument makes a missing subkey a no-op instead of
        /// an error.
        /// </summary>
        internal void DeleteRegKey(string destRegKey)
        {
            var index = destRegKey.LastIndexOf(@"\", StringComparison.OrdinalIgnoreCase);
            if (index <= 0 || index == destRegKey.Length - 1)
            {
                return;
            }
            var parentKey = destRegKey.Substring(0, index);
            var keyName = destRegKey.Substring(index + 1);

            var dstKey = Registry.CurrentUser.OpenSubKey(parentKey, true);
            if (dstKey != null)
            {
                dstKey.DeleteSubKeyTree(keyName, false);
                dstKey.Close();
                VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.DeleteRecursive, @"[" + destRegKey + @"]");
            }
        }

        /// <summary>
        /// Copies one value verbatim, keeping its registry type, and creates the destination key if
        /// needed. Nothing happens when the source key or value is absent.
        /// </summary>
        internal void OverwriteOneRegValue(string srcRegKey, string destRegKey, string valueName)
        {
            using var srcKey = Registry.CurrentUser.OpenSubKey(srcRegKey);
            if (srcKey != null && srcKey.GetValue(valueName) != null)
            {
                var dstKey = OpenDestRegKey(destRegKey, true);
                dstKey.SetValue(valueName, srcKey.GetValue(valueName));
                dstKey.Close();

                VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.OverwriteOne, @"[" + destRegKey + @" @ " + valueName + @"] -> """ + srcKey.GetValue(valueName)?.ToString() + @"""");
            }
        }

        /// <summary>
        /// Copies every source value one by one; destination values with no source counterpart are
        /// kept.
        /// </summary>
        internal void OverwriteAllRegValues(string srcRegKey, string destRegKey)
        {
            VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.OverwriteAll, @"[" + destRegKey + @"]");
            using var srcKey = Registry.CurrentUser.OpenSubKey(srcRegKey);
            if (srcKey != null)
            {
                foreach (var valueName in srcKey.GetValueNames())
                {
                    OverwriteOneRegValue(srcRegKey, destRegKey, valueName);
                }
            }
        }

        /// <summary>
        /// Handles the values at this level, then recurses into the union of subkey names. A
        /// destination-only branch is visited but receives nothing, because its source key is
        /// missing. A source-only branch is created as soon as a value is written there.
        /// </summary>
        internal void OverwriteRecursiveRegValues(string srcRegKey, string destRegKey)
        {
            VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.OverwriteRecursive, @"[" + destRegKey + @"]");

            OverwriteAllRegValues(srcRegKey, destRegKey);

            var subKeyNames = UnionRegSubKeyNames(srcRegKey, destRegKey);
            foreach (var subKeyName in subKeyNames)
            {
                OverwriteRecursiveRegValues(srcRegKey + @"\" + subKeyName, destRegKey + @"\" + subKeyName);
            }
        }

        /// <summary>
        /// Chooses the value in this order. First, the backup copy, whose path is destRegKey with
        /// every case-sensitive "Profiles" replaced by "Profiles - Backup". Second, a non-empty
        /// default, expanded with the destination's EnvVars. Third, the source value, passed
        /// through the source's EnvVars.Encode and then the destination's Expand. A null default
        /// converts to an empty string and skips the second step; a non-empty default must be a
        /// string because of the cast.
        /// </summary>
        internal void RetainOneRegValue(string srcRegKey, string destRegKey, string valueName, object defaultVal)
        {
            RegistryKey SrcKey = null;

            SrcKey = Registry.CurrentUser.OpenSubKey(destRegKey.Replace("Profiles", "Profiles - Backup"));
            if (SrcKey != null && SrcKey.GetValue(valueName) != null)
            {
                var dstKey = OpenDestRegKey(destRegKey, true);
                dstKey.SetValue(valueName, SrcKey.GetValue(valueName));
                dstKey.Close();

                VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.RetainFromBackup, @"[" + destRegKey + @" @ " + valueName + @"] -> """ + SrcKey.GetValue(valueName)?.ToString() + @"""");
            }
            else if (!string.IsNullOrEmpty(Convert.ToString(defaultVal)))
            {
                var dstKey = OpenDestRegKey(destRegKey, true);
                string defaultStrVal = destProductInfo.EnvVars.Expand((string)defaultVal);
                dstKey.SetValue(valueName, defaultStrVal);
                dstKey.Close();
                VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.RetainFromDefault, @"[" + destRegKey + @" @ " + valueName + @"] -> """ + defaultStrVal + @"""");
            }
            else
            {
                using var srcKey = Registry.CurrentUser.OpenSubKey(srcRegKey);
                if (srcKey != null && srcKey.GetValue(valueName) != null)
                {
                    // In this branch the value is stored through ToString, so a source DWORD or
                    // binary value is written as a string.
                    var destEncVal = srcProductInfo.EnvVars.Encode((srcKey.GetValue(valueName)).ToString());
                    var dstKey = OpenDestRegKey(destRegKey, true);
                    var fillDestEnvVars = destProductInfo.EnvVars.Expand(destEncVal);

                    dstKey.SetValue(valueName, fillDestEnvVars);
                    dstKey.Close();

                    VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.RetainFromSrc, @"[" + destRegKey + @" @ " + valueName + @"] -> """ + fillDestEnvVars + @"""");
                }
            }
            SrcKey?.Close();
        }

        /// <summary>
        /// Opens the destination key, creating it and any missing parent keys via CreateSubKey
        /// first if it is absent, then reopens it. The result is null only if creation failed.
        /// </summary>
        private RegistryKey OpenDestRegKey(string destRegKey, bool openForWrite)
        {
            RegistryKey destKey = Registry.CurrentUser.OpenSubKey(destRegKey, openForWrite);
            if (destKey == null)
                CreateDestinationEntry(destRegKey);
            return destKey ?? Registry.CurrentUser.OpenSubKey(destRegKey, openForWrite);
        }

        /// <summary>
        /// A null default is passed for each value, so every value comes from the backup or,
        /// failing that, from the source.
        /// </summary>
        internal void RetainAllRegValues(string srcRegKey, string destRegKey)
        {
            VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.RetainAll, @"[" + destRegKey + @"]");
            using var srcKey = Registry.CurrentUser.OpenSubKey(srcRegKey);
            if (srcKey != null)
            {
                foreach (var valueName in srcKey.GetValueNames())
                {
                    RetainOneRegValue(srcRegKey, destRegKey, valueName, null);
                }
            }
        }

        /// <summary>
        /// Same traversal as OverwriteRecursiveRegValues, but each value follows
        /// RetainOneRegValue's order of backup, then source.
        /// </summary>
        internal void RetainRecursiveRegValues(string srcRegKey, string destRegKey)
        {
            VertAdMigrator.logger.LogXMLElement(AmLogOperation.Registry, AmLogCategory.RetainRecursive, @"[" + destRegKey + @"]");

            RetainAllRegValues(srcRegKey, destRegKey);

            var subKeyNames = UnionRegSubKeyNames(srcRegKey, destRegKey);
            foreach (var subKeyName in subKeyNames)
            {
                RetainRecursiveRegValues(srcRegKey + @"\" + subKeyName, destRegKey + @"\" + subKeyName);
            }
        }

        ////////////////////////////////////////////////////////////////////////////
        // this function copies one registry sub-tree to another sub-tree
        // so this is good for emurating a save operation

        // passes in the Registry to copy and where to put the copy
        // what this does is quash the old registry entry and replace it with the other
        internal void CloneKey(string TargetKey)
        {
            //memory allocations for this function
            RegistryKey SrcKey = null, DestKey = null;

            // targeted source registry key

            SrcKey = Registry.CurrentUser.OpenSubKey(TargetKey.Replace("Profiles", "Profiles - Backup"));
            // Only when a backup copy exists is the target deleted whole and recreated empty
            // before copying, so values and subkeys missing from the backup do not survive. With
            // no backup, the target is left untouched.
            if (SrcKey != null)
            {
                DeleteDestinationEntry(TargetKey);  // erase first

                // now recreate it to be up to date
                CreateDestinationEntry(TargetKey);
                DestKey = Registry.CurrentUser.OpenSubKey(TargetKey, true);
                CloneKey(SrcKey, DestKey);
                SrcKey.Close();
                DestKey.Close();
            }
        }

        //////////////////////////////////////////////////////////////////////////
        // this function recurses the source subtree and clones it into the
        // target location
        private bool CloneKey(RegistryKey Source, RegistryKey Target)
        {
            // memory allocations for this function
            object obj;
            // Copies all values, skipping any that read as null, then recreates each subkey under
            // Target and recurses depth-first, closing both handles after each branch. It always
            // returns true.
            RegistryKey srcPtr, newPtr;

            // allocate them
            srcPtr = null;
            newPtr = null;

            // first get all the values contained within the source key
            foreach (String strSrcValName in Source.GetValueNames())
            {
                obj = Source.GetValue(strSrcValName);
                if (obj != null)
                    Target.SetValue(strSrcValName, obj);
            }

            // now get all of the sub keys
            foreach (String strSrcSubKeyName in Source.GetSubKeyNames())
            {
                // CreateSubKey opens the subkey if it already exists, so copying into a partly
                // populated target merges rather than fails.
                srcPtr = Source.OpenSubKey(strSrcSubKeyName);
                newPtr = Target.CreateSubKey(strSrcSubKeyName);
                CloneKey(srcPtr, newPtr);
                srcPtr.Close();
                newPtr.Close();
            }
            return true;
        }

        /// <summary>
        /// CreateSubKey creates the key and any missing intermediate keys, or opens it if present.
        /// The handle is only used to confirm success and is closed at once.
        /// </summary>
        private bool CreateDestinationEntry(string RegistryKey)
        {
            // safety
            if (RegistryKey == null)
                return false;

            // we have a valid destination, so lets make sure there is a registry entry
            Microsoft.Win32.RegistryKey DstKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKey);

            if (DstKey != null)
            {
                DstKey.Close();
                return true;
            }
            else
                return false;
        }
        private void DeleteDestinationEntry(string RegistryKey)
        {
            // safety
            if (RegistryKey == null)
                return;

            Microsoft.Win32.RegistryKey KeyToDelete = Microsoft.Win32.Registry.CurrentUser;

            // The key is opened first so that a missing key is skipped without an exception.
            // ArgumentException is ignored, and other system exceptions are logged when a logger
            // exists.
            try
            {
                using (Microsoft.Win32.RegistryKey existingKey = KeyToDelete.OpenSubKey(RegistryKey))
                    if (existingKey != null)
                        KeyToDelete.DeleteSubKeyTree(RegistryKey);
            }
            catch (System.ArgumentException) { }  // don't worry about handling this exception
            catch (System.SystemException e)
            {
                string strError = string.Format("User does not have proper permission to write to this key. But they should because it is in HKCU. Name:{0} Msg:{1}",
                                RegistryKey, e.Message);
                VertAdMigrator.logger?.LogXMLElement(AmLogOperation.Error, AmLogCategory.Delete, strError);
            }
        }
    };
}
