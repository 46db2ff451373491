/*
 * Saves and restores two values kept in subkeys of each profile's preferences key in the current
 * user's registry. It covers the profiles found for both PROFILENAME and the AutoCAD Architecture
 * profile name. Each pair in m_arrRegKeys names a subkey prefix and a value name, and CreateBackup
 * turns every value it finds into a RegKeyRecord holding profile, parent path, actual subkey name,
 * value name and value. Restore replays one profile's records, but a value is written back only
 * when its key or value is missing or it holds an empty string, so existing settings survive. The
 * shared instance must run CreateBackup before Restore, because the record list is created there.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace VerticalAdMigrator
{
    class VertCustomizedCatalogRegistryKeyBackupHandler : VertRegistryKeyBackupHandler
    {
        const string ACAPROFILENAME = "AutoCAD Architecture";

        private class RegKeyValue
        {
            public string m_strKeyName { get; set; }
            public string m_strValueName { get; set; }

            public RegKeyValue(string keyName, string valueName)
            {
                m_strKeyName = keyName;
                m_strValueName = valueName;
            }
        }

        private List<RegKeyValue> m_arrRegKeys;

        /// <summary>
        /// Stores its five fields in a string-keyed dictionary, one entry per property. The
        /// constructor assigns every property, so no getter reads a missing key.
        /// </summary>
        private class RegKeyRecord
        {
            Dictionary<string, object> m_dictRecord;

            public RegKeyRecord(string strProfileName, string strParentPath, string strKeyName, string strValueName, object val)
            {
                m_dictRecord = new Dictionary<string, object>();
                ProfileName = strProfileName;
                ParentPath = strParentPath;
                KeyName = strKeyName;
                ValueName = strValueName;
                Value = val;
            }

            public string ProfileName
            {
                get => m_dictRecord["profileName"] as string;
                set => m_dictRecord["profileName"] = value;
            }

            public string ParentPath
            {
                get => m_dictRecord["parentPath"] as string;
                set => m_dictRecord["parentPath"] = value;
            }

            public string KeyName
            {
                get => m_dictRecord["keyName"] as string;
                set => m_dictRecord["keyName"] = value;
            }

            public string ValueName
            {
                get => m_dictRecord["valueName"] as string;
                set => m_dictRecord["valueName"] = value;
            }

            public object Value
            {
                get => m_dictRecord["value"];
                set => m_dictRecord["value"] = value;
            }
        };

        private List<RegKeyRecord> m_arrRegKeyRecords;

        static private VertCustomizedCatalogRegistryKeyBackupHandler pInstance = null;
        /// <summary>
        /// Returns the shared instance, created on first access; its records persist between
        /// CreateBackup and Restore.
        /// </summary>
        public static VertCustomizedCatalogRegistryKeyBackupHandler instance
        {
            get
            {
                if (pInstance == null)
                {
                    pInstance = new VertCustomizedCatalogRegistryKeyBackupHandler();
                }
                return pInstance;
            }
        }

        /// <summary>
        /// Sets up the fixed list of subkey name prefixes and the value to save from each one.
        /// Adding a pair here extends both backup and restore.
        /// </summary>
        protected VertCustomizedCatalogRegistryKeyBackupHandler() : base()
        {
            m_arrRegKeys = new List<RegKeyValue>();
            m_arrRegKeys.Add(new RegKeyValue("AecGuiBase", "SILocationRoot"));
            m_arrRegKeys.Add(new RegKeyValue("AecbUiBldSrv", "SISystermLocationRoot"));
        }

        /// <summary>
        /// Reads the value again and stores it as an object, keeping whatever .NET type the
        /// registry returned. It returns false and adds no record when the value is absent.
        /// </summary>
        private bool CreateBackupDirect(RegistryKey keyToBackup, string strKeyName, string strValueName, string strProfileName, string strPrefRelativePath)
        {
            object value = keyToBackup.GetValue(strValueName);
            if (value == null)
                return false;

            RegKeyRecord newRecord = new RegKeyRecord(strProfileName, strPrefRelativePath, strKeyName, strValueName, value);
            m_arrRegKeyRecords.Add(newRecord);
            return true;
        }

        //the SourceSILocationRoot key may have some GUID appended to the name, so we'll need to check for match against the name begining 
        private string GetMatchSubKeyName(RegistryKey keyParent, string strKeyName)
        {
            // Returns the first match in GetSubKeyNames order, or null when no subkey has the
            // prefix. The comparison is ordinal, so letter case must match.
            string[] arrSubKeys = keyParent.GetSubKeyNames();
            foreach (string subKeyName in arrSubKeys)
            {
                if (subKeyName.StartsWith(strKeyName, StringComparison.Ordinal))
                    return subKeyName;
            }
            return null;
        }

        /// <summary>
        /// Clears earlier records before looking up profiles, so a failed lookup leaves Restore
        /// with no records.
        /// </summary>
        public override bool CreateBackup()
        {
            if (CurProdRegKeyName == null || CurProdRegKeyName.Length == 0)
            {
                return false;
            }

            m_arrRegKeyRecords = new List<RegKeyRecord>();

            List<string> listProfiles = new List<string>();
            bool bRet = GetProfileProductNames(CurProdRegKeyName, PROFILENAME, listProfiles);

            if (!bRet || listProfiles.Count == 0)
            {
                return false;
            }

            // Passes the same list again to collect AutoCAD Architecture profiles. A false result
            // here aborts the whole backup even though the first lookup succeeded.
            bRet = GetProfileProductNames(CurProdRegKeyName, ACAPROFILENAME, listProfiles);

            if (!bRet || listProfiles.Count == 0)
            {
                return false;
            }

            foreach (string strProfile in listProfiles)
            {
                string strPreferencesKeyPath = CurProdRegKeyName + "\\" + PROFILES + "\\" + strProfile + "\\" + PREFERENCES + "\\";
                RegistryKey pRegKeyProfilePreferences = Registry.CurrentUser.OpenSubKey(strPreferencesKeyPath);
                if (pRegKeyProfilePreferences != null)
                {
                    // Tries each configured pair against each profile. A pair whose subkey or
                    // value is missing simply produces no record.
                    foreach (RegKeyValue curKeyNameValue in m_arrRegKeys)
                    {
                        string matchSubkeyName = GetMatchSubKeyName(pRegKeyProfilePreferences, curKeyNameValue.m_strKeyName);
                        if (matchSubkeyName != null)
                        {
                            RegistryKey allTrustedPaths = pRegKeyProfilePreferences.OpenSubKey(matchSubkeyName);
                            if (allTrustedPaths != null)
                            {
                                if (allTrustedPaths.GetValue(curKeyNameValue.m_strValueName) != null)
                                {
                                    // The recorded parent path is relative to HKEY_CURRENT_USER
                                    // and ends with a separator, which is the form NeedRestore and
                                    // RestoreRecord open.
                                    this.CreateBackupDirect(allTrustedPaths, matchSubkeyName, curKeyNameValue.m_strValueName, strProfile, strPreferencesKeyPath);
                                }
                                allTrustedPaths.Close();
                            }
                        }
                    }
                    pRegKeyProfilePreferences.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// Decides whether a record should be written. It returns false when the profile's
        /// preferences key is gone, and true when the subkey or value is missing or the value is an
        /// empty REG_SZ string. Any other existing value returns false: SILocationRoot set to "" is
        /// restored, while any non-empty text is kept.
        /// </summary>
        bool NeedRestore(RegKeyRecord keyRec)
        {
            RegistryKey pParentKey = Registry.CurrentUser.OpenSubKey(keyRec.ParentPath);
            //Parent key with preferences doesnot exist
            if (pParentKey == null)
                return false;

            RegistryKey pSubKey = pParentKey.OpenSubKey(keyRec.KeyName);
            if (pSubKey == null)
            {
                pParentKey.Close();
                return true;
            }

            object curVal = pSubKey.GetValue(keyRec.ValueName);
            // The kind is queried only when the value exists. An empty expandable or multi-string
            // value counts as present and is not replaced.
            RegistryValueKind curValKind = curVal != null ? pSubKey.GetValueKind(keyRec.ValueName) : RegistryValueKind.Unknown;
            pSubKey.Close();
            pParentKey.Close();

            if (curVal == null)
                return true;

            if (curValKind == RegistryValueKind.String)
            {
                string strVal = curVal as string;
                if (strVal.Length == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Tries a writable open first and creates the subkey only when that open returns null.
        /// </summary>
        RegistryKey OpenCreateSubKey(RegistryKey keyParent, string strSubKey)
        {
            RegistryKey newSubKey = keyParent.OpenSubKey(strSubKey, true); // check for write access
            if (newSubKey == null)
            {
                newSubKey = keyParent.CreateSubKey(strSubKey);
            }

            return newSubKey;
        }

        /// <summary>
        /// Returns true without writing when NeedRestore finds nothing to do, so true here means
        /// "no change needed or written", not necessarily "written".
        /// </summary>
        bool RestoreRecord(RegKeyRecord keyRec)
        {
            if (!NeedRestore(keyRec))
                return true;

            // Reopens the parent for writing, since NeedRestore opened it only for reading.
            RegistryKey pParentKey = Registry.CurrentUser.OpenSubKey(keyRec.ParentPath, true);
            //Parent key with preferences doesnot exist
            if (pParentKey == null)
                return false;

            RegistryKey pSubKey = OpenCreateSubKey(pParentKey, keyRec.KeyName);
            if (pSubKey != null)
            {
                // SetValue with an object chooses the registry kind from the .NET type, so a
                // stored string becomes REG_SZ and an int becomes DWORD.
                pSubKey.SetValue(keyRec.ValueName, keyRec.Value);
                pSubKey.Close();
                pParentKey.Close();
                return true;
            }
            pParentKey.Close();
            return false;
        }

        /// <summary>
        /// RestoreRecord results are ignored, so this returns true whenever the product key name is
        /// set. A record is replayed only when its profile name matches exactly, case included.
        /// </summary>
        public override bool Restore(string strProfileName)
        {
            if (CurProdRegKeyName == null || CurProdRegKeyName.Length == 0)
            {
                return false;
            }

            foreach (RegKeyRecord curKeyRecord in m_arrRegKeyRecords)
            {
                if (curKeyRecord.ProfileName.Equals(strProfileName))
                {
                    this.RestoreRecord(curKeyRecord);
                }
            }

            return true;
        }
    }
}
