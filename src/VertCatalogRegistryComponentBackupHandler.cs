/*
 * Backs up and restores two per-profile subkeys under each profile's preferences key in the
 * current user's registry: the catalog subkey is copied as a whole tree through
 * VerticalRegBackup.VerticalRegKeyBackup, and the part-base subkey keeps only its ConfigPath
 * value. One shared instance holds these backups in two dictionaries keyed by profile name.
 * Callers must set CurProdRegKeyName, call CreateBackup, and later call Restore for each profile
 * on that same instance. Restore first deletes the matching live subkeys under the profile's
 * preferences key and then writes the saved data back. Each step reports failure as a false
 * result, and the restore methods turn exceptions raised inside their try blocks into false.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace VerticalAdMigrator
{
    /// <summary>
    /// Creation goes through Instance(), since the constructor is protected.
    /// </summary>
    class VertCatalogRegistryKeyBackupHandler : VertRegistryKeyBackupHandler
    {
        static private VertCatalogRegistryKeyBackupHandler pInstance = null;

        /// <summary>
        /// These are subkey name fragments searched for under each profile's Preferences key. The
        /// catalog backup accepts AecbCatalog anywhere in a name, while the part-base backup and
        /// both restores match as an ordinal prefix.
        /// </summary>
        const string CATALOG = "AecbCatalog";
        const string PARTBASE = "AecbPartBase";
        /// <summary>
        /// This is the only value saved and rewritten for the part-base subkey, and it is compared
        /// case-sensitively against the key's value names.
        /// </summary>
        const string CONFIGPATH = "ConfigPath";

        /// <summary>
        /// Both maps stay null until the matching Create method passes its guards. A profile is
        /// absent when it has no catalog subkey, or for part base, no ConfigPath value.
        /// </summary>
        private Dictionary<string, CatalogRegKeyValue> m_prodCatalogRegKeyBackMap;
        private Dictionary<string, PartBaseRegkeyValue> m_partBaseRegKeyBackupMap;

        /// <summary>
        /// Pairs the catalog subkey name found for a profile with the tree copy made from it.
        /// Restore uses only the tree copy.
        /// </summary>
        private class CatalogRegKeyValue
        {
            public CatalogRegKeyValue()
            {
                m_vertRegBackup = null;
            }

            public string m_strKey { get; set; }
            public VerticalRegBackup.VerticalRegKeyBackup m_vertRegBackup { get; set; }
        }

        /// <summary>
        /// Holds the part-base subkey name and the ConfigPath value as text, which is all that
        /// restore writes back.
        /// </summary>
        private class PartBaseRegkeyValue
        {
            public string m_strKey { get; set; }
            public string m_strValue { get; set; }

            public PartBaseRegkeyValue() { }
        }

        /// <summary>
        /// Creates the shared instance on the first call and returns it afterwards, so backups made
        /// through it are still there for later Restore calls.
        /// </summary>
        public static VertCatalogRegistryKeyBackupHandler Instance()
        {
            if (pInstance == null)
            {
                pInstance = new VertCatalogRegistryKeyBackupHandler();
            }

            return pInstance;
        }

        /// <summary>
        /// An empty product key name makes every Create and Restore method return false until a
        /// caller assigns CurProdRegKeyName.
        /// </summary>
        protected VertCatalogRegistryKeyBackupHandler()
        {
            CurProdRegKeyName = "";
            m_prodCatalogRegKeyBackMap = null;
            m_partBaseRegKeyBackupMap = null;
        }

        /// <summary>
        /// Checks a key under HKEY_LOCAL_MACHINE and returns true only when its ProductName value
        /// contains MEP (case-sensitive). A missing key gives false.
        /// </summary>
        public bool SupportContentMigration(string strRegRootKey)
        {
            RegistryKey pRootKeyBase = Registry.LocalMachine.OpenSubKey(strRegRootKey);
            if (pRootKeyBase == null)
                return false;

            // If ProductName is absent, GetValue returns null and ToString throws, and the catch
            // turns this into false.
            try
            {
                //Check that the product is MEP
                string strProdKey = pRootKeyBase.GetValue("ProductName").ToString();
                if (strProdKey.Contains("MEP"))
                    return true;
            }
            catch (Exception e)
            {
                string strEx = e.ToString();
                return false;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the catalog map from scratch. The map is nulled first, so a failed guard leaves
        /// it null and a later catalog restore fails. The method returns true once profiles were
        /// found, even if none of them had a catalog subkey.
        /// </summary>
        private bool CreateCatalogBackup()
        {
            if (CurProdRegKeyName == null || CurProdRegKeyName.Length == 0)
            {
                return false;
            }

            //find names of all the possible profiles
            m_prodCatalogRegKeyBackMap = null;

            List<string> listProfiles = new List<string>();
            bool bRet = GetProfileProductNames(CurProdRegKeyName, PROFILENAME, listProfiles);

            if (!bRet || listProfiles.Count == 0)
            {
                return false;
            }

            m_prodCatalogRegKeyBackMap = new Dictionary<string, CatalogRegKeyValue>();
            // Each profile's preferences key is opened read-only under HKEY_CURRENT_USER, and
            // profiles without that key are skipped.
            foreach (string strProfile in listProfiles)
            {
                using RegistryKey pRegKeyProfilePreferences = Registry.CurrentUser.OpenSubKey(CurProdRegKeyName + "\\" + PROFILES + "\\" + strProfile + "\\" + PREFERENCES + "\\");
                if (pRegKeyProfilePreferences != null)
                {
                    string[] subkeyNames = pRegKeyProfilePreferences.GetSubKeyNames();

                    RegistryKey pCatalogSubKey = null;
                    CatalogRegKeyValue vertkeyValue = new CatalogRegKeyValue();
                    // Only the first subkey whose name contains AecbCatalog is used, in the order
                    // GetSubKeyNames returns them.
                    foreach (string keyName in subkeyNames)
                    {
                        if (keyName.Contains(CATALOG))
                        {
                            pCatalogSubKey = (pRegKeyProfilePreferences.OpenSubKey(keyName));
                            vertkeyValue.m_strKey = keyName;
                            break;
                        }
                    }
                    if (pCatalogSubKey != null)
                    {
                        vertkeyValue.m_vertRegBackup = new VerticalRegBackup.VerticalRegKeyBackup();

                        // The subtree is captured by CreateBackupRegTree before the key is closed.
                        // Restore later works from this copy, not from the live key.
                        vertkeyValue.m_vertRegBackup.CreateBackupRegTree(pCatalogSubKey);
                        pCatalogSubKey.Close();

                        m_prodCatalogRegKeyBackMap.Add(strProfile, vertkeyValue);
                    }                    
                }
            }

            return true;
        }

        /// <summary>
        /// Walks the profiles the same way as CreateCatalogBackup, but looks for the first subkey
        /// whose name begins with AecbPartBase and keeps only its ConfigPath value as a string.
        /// </summary>
        private bool CreatePartBaseBackup()
        {
            if (CurProdRegKeyName == null || CurProdRegKeyName.Length == 0)
            {
                return false;
            }

            //find names of all the possible profiles
            m_partBaseRegKeyBackupMap = null;

            List<string> listProfiles = new List<string>();
            bool bRet = GetProfileProductNames(CurProdRegKeyName, PROFILENAME, listProfiles);

            if (!bRet || listProfiles.Count == 0)
            {
                return false;
            }

            m_partBaseRegKeyBackupMap = new Dictionary<string, PartBaseRegkeyValue>();
            foreach (string strProfile in listProfiles)
            {
                using RegistryKey pRegKeyProfilePreferences = Registry.CurrentUser.OpenSubKey(CurProdRegKeyName + "\\" + PROFILES + "\\" + strProfile + "\\" + PREFERENCES + "\\");
                if (pRegKeyProfilePreferences != null)
                {
                    string[] subkeyNames = pRegKeyProfilePreferences.GetSubKeyNames();

                    RegistryKey pCatalogSubKey = null;
                    PartBaseRegkeyValue vertkeyValue = new PartBaseRegkeyValue();

                    foreach (string keyName in subkeyNames)
                    {
                        if (keyName.StartsWith(PARTBASE, StringComparison.Ordinal))
                        {
                            pCatalogSubKey = (pRegKeyProfilePreferences.OpenSubKey(keyName));
                            vertkeyValue.m_strKey = keyName;
                            break;
                        }
                    }

                    // A profile enters the map only if this subkey has a ConfigPath value;
                    // otherwise the prepared entry is dropped and the key is just closed.
                    if (pCatalogSubKey != null)
                    {
                        string[] valueNames = pCatalogSubKey.GetValueNames();
                        foreach (string strValueName in valueNames)
                        {
                            if (strValueName.Equals(CONFIGPATH))
                            {
                                vertkeyValue.m_strValue = pCatalogSubKey.GetValue(strValueName).ToString();
                                m_partBaseRegKeyBackupMap.Add(strProfile, vertkeyValue);
                                break;
                            }
                        }
                        pCatalogSubKey.Close();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces a profile's catalog subkeys with the saved tree. It fails when the map is null
        /// or empty, lacks the profile, or the profile's preferences key cannot be opened.
        /// </summary>
        public bool RestoreCatalogRegistryFromBackup(string strProfileProdName)
        {
            if (CurProdRegKeyName == null || CurProdRegKeyName.Length == 0 || m_prodCatalogRegKeyBackMap == null || m_prodCatalogRegKeyBackMap.Count == 0)
            {
                return false;
            }

            if (!m_prodCatalogRegKeyBackMap.ContainsKey(strProfileProdName))
            {
                return false;
            }

            //Open Prefereces reg key

            string strPreferencesRelativePath = string.Format("{0}\\{1}\\{2}\\{3}\\",
                                                                CurProdRegKeyName, PROFILES, strProfileProdName, PREFERENCES);

            using RegistryKey pRegKeyPreferences = Registry.CurrentUser.OpenSubKey(strPreferencesRelativePath);
            if (pRegKeyPreferences == null)
                return false;

            try
            {
                CatalogRegKeyValue pregkeyValue = m_prodCatalogRegKeyBackMap[strProfileProdName];

                //Delete all existing catalog subkeys
                string[] prefKeys = pRegKeyPreferences.GetSubKeyNames();
                // Every AecbCatalog-prefixed subkey is removed with its whole tree before the
                // saved tree is written back, so stale catalog keys are not left beside the
                // restored one. Deletion goes through the full path from HKEY_CURRENT_USER because
                // a key opened read-only cannot delete its subkeys.
                foreach (string keyName in prefKeys)
                {
                    if (keyName.StartsWith(CATALOG, StringComparison.Ordinal))
                    {
                        string strCatalogKeyRelativePath = string.Format("{0}{1}",
                                                strPreferencesRelativePath, keyName);

                        Registry.CurrentUser.DeleteSubKeyTree(strCatalogKeyRelativePath);
                    }
                }
                
                // Writing the tree back is handled by the backup object, which receives the
                // preferences key as the parent.
                pregkeyValue.m_vertRegBackup.RestoreCatalogRegistryFromBackupTree(pRegKeyPreferences); 
            }
            catch (Exception e)
            {
                string strException = e.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Recreates a profile's part-base subkey holding the saved ConfigPath value, using the
        /// same guards as the catalog restore.
        /// </summary>
        public bool RestorePartBaseFromBackup(string strProfileProdName)
        {
            if (CurProdRegKeyName == null || CurProdRegKeyName.Length == 0 || m_partBaseRegKeyBackupMap == null || m_partBaseRegKeyBackupMap.Count == 0)
            {
                return false;
            }

            if (!m_partBaseRegKeyBackupMap.ContainsKey(strProfileProdName))
            {
                return false;
            }

            //Open Prefereces reg key
            string strPreferencesRelativePath = string.Format("{0}\\{1}\\{2}\\{3}\\",
                                                CurProdRegKeyName, PROFILES, strProfileProdName, PREFERENCES);

            using RegistryKey pRegKeyPreferences = Registry.CurrentUser.OpenSubKey(strPreferencesRelativePath);
            if (pRegKeyPreferences == null)
                return false;

            try
            {
                PartBaseRegkeyValue pregkeyValue = m_partBaseRegKeyBackupMap[strProfileProdName];

                //Delete all existing partBase subkeys
                string[] prefKeys = pRegKeyPreferences.GetSubKeyNames();
                foreach (string keyName in prefKeys)
                {
                    if (keyName.StartsWith(PARTBASE, StringComparison.Ordinal))
                    {
                        string strCatalogKeyRelativePath = string.Format("{0}{1}",
                                                strPreferencesRelativePath, keyName);

                        Registry.CurrentUser.DeleteSubKeyTree(strCatalogKeyRelativePath);
                    }
                }

                // Builds the path from the key name recorded at backup time, without a trailing
                // separator.
                string strProfilePartBaseKeyRelativePath = string.Format("{0}\\{1}\\{2}\\{3}\\{4}",
                                                CurProdRegKeyName, PROFILES, strProfileProdName, PREFERENCES, pregkeyValue.m_strKey);
                                                
                //if the key is missing we will need to recreate the key
                RegistryKey pProfileRegKey = Registry.CurrentUser.OpenSubKey(strProfilePartBaseKeyRelativePath, true);
                // The loop above deletes every AecbPartBase-prefixed key, including this one. So
                // this open normally returns null, and CreateSubKey makes a fresh, empty key that
                // then receives only ConfigPath.
                if (pProfileRegKey == null)
                {
                    pProfileRegKey = Registry.CurrentUser.CreateSubKey(strProfilePartBaseKeyRelativePath);
                    if (pProfileRegKey == null)
                    {
                        return false;
                    }
                }

                // Writes the value as a string, because the backup stored it through ToString.
                pProfileRegKey.SetValue(CONFIGPATH, pregkeyValue.m_strValue);
                pProfileRegKey.Close();
            }
            catch (Exception e)
            {
                string strException = e.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Part-base backup runs only after a successful catalog backup. When the catalog backup
        /// fails, the part-base map from any earlier run is left as it was.
        /// </summary>
        public override bool CreateBackup()
        {
            bool bRet = CreateCatalogBackup();
            if (bRet)
            {
                bRet = CreatePartBaseBackup();
            }
            return bRet;
        }

        /// <summary>
        /// The part-base restore is placed first in the &amp;&amp; so that it always runs, even
        /// when the catalog restore failed. The result is true only if both succeed; for example,
        /// catalog false and part base true gives false.
        /// </summary>
        public override bool Restore(string strProfileName)
        {
            bool bRet = RestoreCatalogRegistryFromBackup(strProfileName);
            bRet = RestorePartBaseFromBackup(strProfileName) && bRet;
            return bRet;
        }
    }
}
