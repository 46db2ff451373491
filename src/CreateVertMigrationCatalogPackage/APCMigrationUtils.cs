/*
 * Reads each product's catalog settings from the current user's registry, pairs each source APC
 * file with a target APC file that has the same pXML id GUID, and turns each pairing into an
 * action group of registry and file-copy actions for VertContentCatalogMigratorCore.RunMigrate.
 * Migrate sets the order: it stores the profile and product keys, reads both user root folders,
 * builds the registry-key maps and roots, reads both catalog path maps, and only then generates
 * settings. Each source path is classed as inside or outside its product's user root folder and
 * matched or unmatched in the target, and that pair picks one of six generator methods.
 * VertContentCatalogMigratorConfig holds the resulting groups and can write them to XML and read
 * them back.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Xml.XPath;

namespace VerticalAdMigrator
{
    /// <summary>
    /// Holds per-run state in fields that Migrate fills in a fixed order; the generator methods
    /// read those fields, so they are only meaningful after Migrate has reached
    /// GenerateMigrateSettings.
    /// </summary>
    class VertContentCatalogMigratorImp
    {
        /// <summary>
        /// constructor
        /// </summary>
        public VertContentCatalogMigratorImp()
        {
        }

        /// <summary>
        /// The first position in each name describes the source path and the second the target,
        /// relative to each product's user root folder; NO means no target APC with the same GUID
        /// was found.
        /// </summary>
        protected enum ApcMigrateOption
        {
            APC_MIGRATE_OUTSIDE_NO = 0,
            APC_MIGRATE_INSIDE_NO = 1,
            APC_MIGRATE_OUTSIDE_INSIDE = 2,
            APC_MIGRATE_INSIDE_INSIDE = 3,
            APC_MIGRATE_OUTSIDE_OUTSIDE = 4,
            APC_MIGRATE_INSIDE_OUTSIDE = 5,
        };

        ///<summary>
        /// Identity attributes read from an APC file
        ///</summary>   
        public class APCFileAttributes
        {
            /// <summary>
            /// constructor
            /// </summary>
            protected APCFileAttributes()
            {
                // Every instance starts invalid, with an empty GUID and Version -1, so IsValid is
                // false until a GUID is parsed.
                Invalid();
            }


            /// <summary>
            /// Constructs from the given APC file.
            /// </summary>
            public static APCFileAttributes GetApcFileAttributes(string strFileName)
            {
                APCFileAttributes retAttributes = new APCFileAttributes();
                retAttributes.Filename = strFileName;

                // Any exception while loading or reading the XML, such as a missing file or
                // malformed content, is swallowed and reported only through IsValid.
                try
                {

                    System.Xml.XPath.XPathDocument doc = new System.Xml.XPath.XPathDocument(strFileName);

                    System.Xml.XPath.XPathNavigator nav = doc.CreateNavigator();
                    //There should only be one pXML element
                    var id = (string)nav.Evaluate("string(/pXML/@id)");
                    Guid pXMLIDasGuid = Guid.Empty;
                    // The "D" format needs 32 hex digits in hyphenated groups with no braces; on
                    // failure the out value is Guid.Empty, so the return value can be ignored.
                    Guid.TryParseExact(id, "D", out pXMLIDasGuid); // parse Apc file Guid "D" Mode, return success or not;

                    retAttributes.GUID = pXMLIDasGuid;
                    // Version is fixed at 0 here, so validity rests on the GUID alone: an id that
                    // fails to parse leaves Empty and 0, which IsValid reports as false.
                    retAttributes.Version = 0;
                }
                catch
                {
                    // Invalid also clears Filename, so a failed read loses the name that was set
                    // above.
                    retAttributes.Invalid();
                }

                return retAttributes;
            }

            /// <summary>
            /// Filename
            /// </summary>
            public string Filename { get; set; }

            /// <summary>
            /// GUID
            /// </summary>
            public Guid GUID { get; set; }

            /// <summary>
            /// Version
            /// </summary>
            public float Version { get; set; }

            /// <summary>
            /// whether is valid
            /// </summary>
            public bool IsValid
            {
                // Valid when either a non-empty GUID or a positive Version is present; with
                // Version only ever 0 or -1 in this class, only the GUID decides.
                get { return !this.GUID.Equals(System.Guid.Empty) || this.Version > 0; }
            }

            /// <summary>
            /// reset to the invalid state
            /// </summary>
            public void Invalid()
            {
                Filename = "";
                GUID = System.Guid.Empty;
                Version = -1.0f;
            }
        }

        /// <summary>
        /// Product registry paths relative to HKEY_CURRENT_USER, set by Migrate and used to open
        /// the profile Preferences keys.
        /// </summary>
        protected string m_strSourceProductRegKey;
        protected string m_strTargetProductRegKey;
        protected string m_strProfileName;
        protected string m_strSourceUserFolder;
        /// <summary>
        /// Lower-cased, backslash-separated, ending in a backslash, or empty when the product key
        /// is missing; IsAPCInside and SplitAPCFilePath compare APC paths against these.
        /// </summary>
        protected string m_strTargetUserFolder;

        /// <summary>
        /// Maps a catalog subkey name to the normalized path values found under it; null when the
        /// product has no usable catalog.
        /// </summary>
        protected Dictionary<string, StringCollection> m_sourceCatalogApcFileMap { get; set; }
        protected Dictionary<string, StringCollection> m_targetCatalogApcFileMap { get; set; }

        /// <summary>
        /// Full key names starting with the HKEY_CURRENT_USER name and ending in a backslash, e.g.
        /// "HKEY_CURRENT_USER\&lt;product&gt;\Profiles\&lt;profile&gt;\Preferences\&lt;catalog
        /// key&gt;\".
        /// </summary>
        protected string m_strSourceRegKeyRoot;
        protected string m_strTargetRegKeyRoot;

        /// <summary>
        /// Maps a normalized APC path to the relative key "&lt;catalog subkey&gt;\&lt;value
        /// name&gt;" it came from, e.g. "3\Path2"; generators look up source paths here.
        /// </summary>
        protected Dictionary<string, string> m_sourceRegApcFileMap;
        protected Dictionary<string, string> m_targetRegApcFileMap;

        private const string PROFILES = "Profiles";		//Profiles
        private const string PREFERENCES = "Preferences";	//Preferences
        /// <summary>
        /// Matched as a case-insensitive substring of Preferences subkey names, not as an exact
        /// name.
        /// </summary>
        private const string CATALOG = "AecbCatalog";		//property key in registry
        private const string USERROOTFOLDER = "AllUsersFolder";

        /// <summary>
        /// Created on first use by GenerateMigrateSettings and reset on later runs.
        /// </summary>
        private VertContentCatalogMigratorConfig m_apcMigrateConfig = null;

        /// <summary>
        /// Returns true without migrating when either product has no catalog path values; otherwise
        /// returns whatever RunMigrate reports.
        /// </summary>
        public Boolean Migrate(string profileName, string strSourceProdRegKey, string strTargetProdRegKey)
        {
            m_strProfileName = profileName;
            m_strSourceProductRegKey = strSourceProdRegKey;
            m_strTargetProductRegKey = strTargetProdRegKey;

            // Must run before GenerateMigrateSettings, because the inside and outside
            // classification and path rebasing depend on both user folders.
            GetUsersRootFolder();

            // The source map and both roots feed GetAPCFileRegKey for every registry action, so
            // these must be filled before any generator runs.
            GetRegistryKeyAndApcFileMap(m_strSourceProductRegKey, out m_sourceRegApcFileMap, out m_strSourceRegKeyRoot);
            GetRegistryKeyAndApcFileMap(m_strTargetProductRegKey, out m_targetRegApcFileMap, out m_strTargetRegKeyRoot);

            // The target catalog is only read when the source has one; an empty source leaves the
            // target map from any earlier run untouched.
            m_sourceCatalogApcFileMap = getContentRoot(m_strSourceProductRegKey);
            if (m_sourceCatalogApcFileMap != null)
            {
                m_targetCatalogApcFileMap = getContentRoot(m_strTargetProductRegKey);
                if (m_targetCatalogApcFileMap != null)
                {
                    GenerateMigrateSettings();

                    bool bRet = VertContentCatalogMigratorCore.RunMigrate(m_apcMigrateConfig);

                    return bRet;
                }
            }

            return true;
        }

        protected void GetUsersRootFolder()
        {
            m_strSourceUserFolder = "";
            m_strTargetUserFolder = "";

            using var reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(m_strSourceProductRegKey);
            if (reg != null)
            {
                var v = reg.GetValue(USERROOTFOLDER);
                m_strSourceUserFolder = v.ToString();
                m_strSourceUserFolder = m_strSourceUserFolder.ToLower();
                // Forward slashes become backslashes and case is lowered so the later plain
                // substring test matches APC paths normalized the same way.
                m_strSourceUserFolder = m_strSourceUserFolder.Replace('/', '\\');
                if (!m_strSourceUserFolder.EndsWith("\\", StringComparison.Ordinal))
                {
                    m_strSourceUserFolder += '\\';
                }
            }
            using var targetReg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(m_strTargetProductRegKey);
            if (targetReg != null)
            {
                m_strTargetUserFolder = targetReg.GetValue(USERROOTFOLDER).ToString();
                m_strTargetUserFolder = m_strTargetUserFolder.ToLower();
                m_strTargetUserFolder = m_strTargetUserFolder.Replace('/', '\\');
                if (!m_strTargetUserFolder.EndsWith("\\", StringComparison.Ordinal))
                {
                    m_strTargetUserFolder += '\\';
                }
            }

        }

        /// <summary>
        /// Walks Profiles\&lt;profile&gt;\Preferences under the product key, takes the first subkey
        /// whose name contains the catalog marker, and records the root key name plus a
        /// path-to-relative-key map; both outputs stay null when Preferences cannot be opened.
        /// </summary>
        protected void GetRegistryKeyAndApcFileMap(string strProdInfoRegKey,
                                                   out Dictionary<string, string> mapRegKeyAndApcFile,
                                                   out string strRegKeyRoot)
        {
            mapRegKeyAndApcFile = null;
            strRegKeyRoot = null;

            List<string> listStrings = new List<string>();
            // Uses the root key's name so strRegKeyRoot is a full key name; GetAPCFileRegKey later
            // strips this prefix again.
            listStrings.Add(Microsoft.Win32.Registry.CurrentUser.ToString());
            listStrings.Add(strProdInfoRegKey);
            listStrings.Add(PROFILES);
            listStrings.Add(m_strProfileName);
            listStrings.Add(PREFERENCES);

            // The path literals must match PROFILES and PREFERENCES, which are used only to build
            // the root string.
            using var reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strProdInfoRegKey + @"\Profiles\" + m_strProfileName + @"\Preferences\");
            if (reg != null)
            {
                var profileList = reg.GetSubKeyNames();
                Microsoft.Win32.RegistryKey regCatalog = null;
                foreach (var p in profileList)
                {
                    // The first matching subkey wins; the search stops there, and the key is
                    // closed explicitly after the loop below rather than by using.
                    if (p.IndexOf(CATALOG, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        regCatalog = reg.OpenSubKey(p);
                        listStrings.Add(p);
                        break;
                    }
                }

                // When no catalog subkey matched, the root still ends at "...\Preferences\" and
                // the map stays null.
                strRegKeyRoot = string.Join("\\", listStrings);
                if (!strRegKeyRoot.EndsWith("\\", StringComparison.Ordinal))
                {
                    strRegKeyRoot += "\\";
                }
                // The list is then reused as a stack: catalog name pushed, value name pushed,
                // joined, then popped in reverse order.
                listStrings.Clear();

                if (regCatalog != null)
                {
                    mapRegKeyAndApcFile = new Dictionary<string, string>();

                    var catalogList = regCatalog.GetSubKeyNames();
                    foreach (var catalog in catalogList)
                    {
                        using var regCatalogProp = regCatalog.OpenSubKey(catalog);
                        if (regCatalogProp != null)
                        {
                            listStrings.Add(catalog);
                            var propList = regCatalogProp.GetValueNames();
                            foreach (var prop in propList)
                            {
                                // Any value whose name contains "path" in any case qualifies, e.g.
                                // "Path1" or "ContentPath".
                                var strPath = "path";//property key in registry
                                var lowerProp = prop.ToLower();
                                if (lowerProp.Contains(strPath))
                                {
                                    listStrings.Add(prop);
                                    string fieldPropValue = regCatalogProp.GetValue(prop) as string;
                                    // Normalization must match getContentRoot exactly so later
                                    // lookups find the same key: "C:/Data/Cat.apc/" becomes
                                    // "c:\data\cat.apc".
                                    fieldPropValue = fieldPropValue.Replace('/', '\\').TrimEnd('\\');
                                    fieldPropValue = fieldPropValue.ToLower();
                                    string RegKey = string.Join("\\", listStrings);

                                    // When two registry values name the same APC path, the one
                                    // read later replaces the earlier relative key.
                                    if (mapRegKeyAndApcFile.ContainsKey(fieldPropValue))
                                    {
                                        mapRegKeyAndApcFile[fieldPropValue] = RegKey;
                                    }
                                    else
                                    {
                                        mapRegKeyAndApcFile.Add(fieldPropValue, RegKey);
                                    }
                                    // Pops the value name so the next path value is joined under
                                    // the same catalog.
                                    listStrings.RemoveAt(listStrings.Count - 1);
                                }
                            }
                            // Pops the catalog name before moving to the next catalog subkey.
                            listStrings.RemoveAt(listStrings.Count - 1);
                        }
                    }
                    regCatalog.Close();
                }
            }
        }

        /// <summary>
        /// Repeats the same Preferences and catalog traversal but groups normalized path values by
        /// catalog subkey name; returns null for a null key, a missing Preferences key, no catalog
        /// subkey, or no path values.
        /// </summary>
        private Dictionary<string, StringCollection> getContentRoot(string strProdRegKey)
        {
            if (strProdRegKey != null)
            {
                using var reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strProdRegKey + @"\Profiles\" + m_strProfileName + @"\Preferences\");
                if (reg != null)
                {
                    var profileList = reg.GetSubKeyNames();
                    Microsoft.Win32.RegistryKey regCatalog = null;
                    foreach (var p in profileList)
                    {
                        if (p.IndexOf(CATALOG, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            regCatalog = reg.OpenSubKey(p);
                            break;
                        }
                    }
                    if (regCatalog != null)
                    {
                        /* find catalog numbers */
                        var APCFileMap = new Dictionary<string, StringCollection>();
                        var catalogList = regCatalog.GetSubKeyNames();
                        foreach (var catalog in catalogList)
                        {
                            /* read data in the catalog number */
                            using var regCatalogProp = regCatalog.OpenSubKey(catalog);
                            if (regCatalogProp != null)
                            {
                                var propList = regCatalogProp.GetValueNames();
                                foreach (var prop in propList)
                                {
                                    var strPath = "path";//property key in registry
                                    var lowerProp = prop.ToLower();
                                    if (lowerProp.Contains(strPath))
                                    {
                                        string fieldPropValue = regCatalogProp.GetValue(prop) as string;
                                        fieldPropValue = fieldPropValue.Replace('/', '\\').TrimEnd('\\');
                                        fieldPropValue = fieldPropValue.ToLower();
                                        // A StringCollection accepts duplicates, so two values
                                        // holding the same path in one catalog appear twice.
                                        if (APCFileMap.ContainsKey(catalog))
                                        {
                                            APCFileMap[catalog].Add(fieldPropValue);
                                        }
                                        else
                                        {
                                            var col = new StringCollection();
                                            col.Add(fieldPropValue);
                                            APCFileMap.Add(catalog, col);
                                        }
                                    }
                                }
                            }
                        }
                        regCatalog.Close();
                        // An empty map is turned into null, which makes Migrate skip the run.
                        if (APCFileMap.Count > 0)
                        {
                            return APCFileMap;	//get effective APC file path for migration.
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Emits exactly one generator call per source path, including duplicates, choosing the
        /// option from the match result and both inside tests; does nothing if either catalog map
        /// is null.
        /// </summary>
        protected void GenerateMigrateSettings()
        {
            if (m_sourceCatalogApcFileMap == null || m_targetCatalogApcFileMap == null)
            {
                return;
            }

            // Reusing the instance with Reset keeps a second Migrate call from carrying over
            // earlier action groups.
            if (m_apcMigrateConfig == null)
            {
                m_apcMigrateConfig = new VertContentCatalogMigratorConfig();
            }
            else
            {
                m_apcMigrateConfig.Reset();
            }

            foreach (var apcGroup in m_sourceCatalogApcFileMap)
            {
                foreach (var srcApcFile in apcGroup.Value)
                {
                    // Returns the first target path with the same GUID in dictionary order; null
                    // when none matches or the source file cannot be read.
                    string targetApcfile = GetIdenticalApcFileInMap(srcApcFile, m_targetCatalogApcFileMap);
                    if (targetApcfile == null)
                    {
                        if (!IsAPCInside(srcApcFile, m_strSourceUserFolder))
                        {
                            GenerateAPCMigrateSetting(srcApcFile, null, ApcMigrateOption.APC_MIGRATE_OUTSIDE_NO);
                        }
                        else
                        {
                            GenerateAPCMigrateSetting(srcApcFile, null, ApcMigrateOption.APC_MIGRATE_INSIDE_NO);
                        }
                    }
                    else
                    {
                        // The target is tested first against the target user folder, then the
                        // source against the source user folder.
                        if (!IsAPCInside(targetApcfile, m_strTargetUserFolder))
                        {
                            if (!IsAPCInside(srcApcFile, m_strSourceUserFolder))
                            {
                                GenerateAPCMigrateSetting(srcApcFile, targetApcfile, ApcMigrateOption.APC_MIGRATE_OUTSIDE_OUTSIDE);
                            }
                            else
                            {
                                GenerateAPCMigrateSetting(srcApcFile, targetApcfile, ApcMigrateOption.APC_MIGRATE_INSIDE_OUTSIDE);
                            }
                        }
                        else
                        {
                            if (!IsAPCInside(srcApcFile, m_strSourceUserFolder))
                            {
                                GenerateAPCMigrateSetting(srcApcFile, targetApcfile, ApcMigrateOption.APC_MIGRATE_OUTSIDE_INSIDE);
                            }
                            else
                            {
                                GenerateAPCMigrateSetting(srcApcFile, targetApcfile, ApcMigrateOption.APC_MIGRATE_INSIDE_INSIDE);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A plain ordinal substring test, not a prefix test; an empty root folder therefore counts
        /// every path as inside.
        /// </summary>
        protected bool IsAPCInside(string apcPath, string rootPath)
        {
            if (apcPath.Contains(rootPath))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A linear scan that reparses both files on every comparison, so each source file is read
        /// once per target path checked.
        /// </summary>
        protected string GetIdenticalApcFileInMap(string strApcFile, Dictionary<string, StringCollection> apcMap)
        {
            foreach (var p in apcMap)
            {
                foreach (var apc in p.Value) //p is collection
                {
                    if (IsApcFileIdEqual(apc, strApcFile))
                    {
                        return apc;
                    }
                    
                }
            }
            return null;	/* doesn't find apc file id equal strApcFile */
        }

        /// <summary>
        /// Reads both files' ids; unreadable files or ids that fail to parse never compare equal,
        /// even to each other.
        /// </summary>
        protected bool IsApcFileIdEqual(string strApcFile1, string strApcFile2)
        {
            APCFileAttributes apc1 = APCFileAttributes.GetApcFileAttributes(strApcFile1);
            APCFileAttributes apc2 = APCFileAttributes.GetApcFileAttributes(strApcFile2);

            // This check stops two failed reads, both holding Guid.Empty, from being reported as
            // equal.
            if (!apc1.IsValid || !apc2.IsValid)
                return false;

            if (apc1.GUID.Equals(apc2.GUID))
                return true;

            return false;
        }

        #region Create catalog migrator package file

        /// <summary>
        /// Routes each option to its generator; the default branch is not reached for the six
        /// defined values.
        /// </summary>
        protected void GenerateAPCMigrateSetting(string strSourceApc, string strTargetApc, ApcMigrateOption option)
        {
            switch (option)
            {
                case ApcMigrateOption.APC_MIGRATE_INSIDE_INSIDE:
                    {
                        GenerateAPCMigrateSettingSourceInsideTargetInside(strSourceApc, strTargetApc);
                        break;
                    }
                case ApcMigrateOption.APC_MIGRATE_OUTSIDE_NO:
                    {
                        GenerateAPCMigrateSettingSourceOutsideTargetNo(strSourceApc, strTargetApc);
                        break;
                    }
                case ApcMigrateOption.APC_MIGRATE_INSIDE_NO:
                    {
                        GenerateAPCMigrateSettingSourceInsideTargetNo(strSourceApc, strTargetApc);
                        break;
                    }
                case ApcMigrateOption.APC_MIGRATE_OUTSIDE_INSIDE:
                    {
                        GenerateAPCMigrateSettingSourceOutsideTargetInside(strSourceApc, strTargetApc);
                        break;
                    }
                case ApcMigrateOption.APC_MIGRATE_INSIDE_OUTSIDE:
                    {
                        GenerateAPCMigrateSettingSourceInsideTargetOutside(strSourceApc, strTargetApc);
                        break;
                    }
                case ApcMigrateOption.APC_MIGRATE_OUTSIDE_OUTSIDE:
                    {
                        GenerateAPCMigrateSettingSourceOutsideTargetOutside(strSourceApc, strTargetApc);
                        break;
                    }
                // Values outside the enum produce no action group.
                default:
                    return;
            }
        }

        /// <summary>
        /// Builds a group with a single file action copying the source APC to the target APC, with
        /// no registry change.
        /// </summary>
        protected void GenerateAPCMigrateSettingSourceInsideTargetInside(string strSourceApc, string strTargetApc)
        {
            VertContentCatalogMigratorConfig.ActionGroup package = new VertContentCatalogMigratorConfig.ActionGroup();
            
            VertContentCatalogMigratorConfig.FilesAction filesAction = new VertContentCatalogMigratorConfig.FilesAction();
            filesAction.SourceAPC = strSourceApc;
            filesAction.DestinationAPC = strTargetApc;

            package.Actions.Add(filesAction);

            m_apcMigrateConfig.ActionGroups.Add(package);
        }

        protected void SplitAPCFilePath(string strApcFile, string strApcFileRoot, ref string strApcFileBranch)
        {
            int rootLength = strApcFileRoot.Length;	//last char is '\\'
            strApcFileBranch = strApcFile.Substring(rootLength);
        }

        /// <summary>
        /// Turns a relative key like "3\Path5" into a full target key name: the subkey "3\" is kept
        /// and the number is lowered by the count of values under the source catalog key.
        /// </summary>
        protected string GetAPCFileRegKey(string strSourceRegKeyRoot, string strTargetRegKeyRoot, string strRegKeyPath)
        {
            // The position is that of the backslash, so +1 keeps it in strSubKey and +5 skips
            // "\Path" to reach the digits.
            int backSlashPos = strRegKeyPath.IndexOf(@"\Path", StringComparison.OrdinalIgnoreCase);
            string strSubKey = strRegKeyPath.Substring(0, backSlashPos + 1);	/* end with \ */
            // Convert.ToInt32 below requires this remainder to be only digits.
            string strEndNum = strRegKeyPath.Substring(backSlashPos + 5);		/* ex. "Path5" -> "5" */

            String strRoot = Microsoft.Win32.Registry.CurrentUser.ToString() + "\\";	//end with "\\"
            backSlashPos = strSourceRegKeyRoot.IndexOf(strRoot, StringComparison.Ordinal);
            // Removes the "HKEY_CURRENT_USER\" prefix by length so the key can be opened relative
            // to CurrentUser.
            strSourceRegKeyRoot = strSourceRegKeyRoot.Substring(strRoot.Length);			//remove "HKEY_CURRENT_USER"

            string strFullKeyName = strSourceRegKeyRoot + strSubKey;
            using Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strFullKeyName);
            // Counts every value under the catalog subkey, not only path values.
            var pathList = regKey.GetValueNames();
            int paths = pathList.Length;

            // For example, "Path5" with 3 values under the source subkey gives 2.
            int difference = System.Convert.ToInt32(strEndNum) - paths;	/*Path5 is the last one, Path3 - 2paths = Path1 */

            // With that example the result is "<target root>3\Path2", a full name starting with
            // the HKEY_CURRENT_USER name.
            string strTargetKey = strTargetRegKeyRoot + strSubKey + @"Path" + System.Convert.ToString(difference);

            return strTargetKey;
        }

        /// <summary>
        /// Source outside the user folder with no target match: only a registry action writing the
        /// unchanged source path into the computed target key.
        /// </summary>
        protected void GenerateAPCMigrateSettingSourceOutsideTargetNo(string strSourceApc, string strTargetApc)
        {
            VertContentCatalogMigratorConfig.ActionGroup package = new VertContentCatalogMigratorConfig.ActionGroup();

            VertContentCatalogMigratorConfig.RegAction regAction = new VertContentCatalogMigratorConfig.RegAction();
            regAction.Fullname = GetAPCFileRegKey(m_strSourceRegKeyRoot, m_strTargetRegKeyRoot, m_sourceRegApcFileMap[strSourceApc]);
            // The value is the original source path; no file is copied in this case.
            regAction.Value = strSourceApc;

            package.Actions.Add(regAction);

            m_apcMigrateConfig.ActionGroups.Add(package);
        }

        /// <summary>
        /// Source inside the user folder with no target match: the path is rebased onto the target
        /// user folder, the registry action points to the new path, and a file action copies the
        /// source there.
        /// </summary>
        protected void GenerateAPCMigrateSettingSourceInsideTargetNo(string strSourceApc, string strTargetApc)
        {
            string strTargetApcFile = null;
            string strApcFileBranch = null;
            SplitAPCFilePath(strSourceApc, m_strSourceUserFolder, ref strApcFileBranch);
            // For source folder "c:\a\2020\", target folder "c:\a\2021\" and source
            // "c:\a\2020\cat\x.apc", this gives "c:\a\2021\cat\x.apc".
            strTargetApcFile = m_strTargetUserFolder + strApcFileBranch;

            VertContentCatalogMigratorConfig.ActionGroup package = new VertContentCatalogMigratorConfig.ActionGroup();

            VertContentCatalogMigratorConfig.RegAction regAction = new VertContentCatalogMigratorConfig.RegAction();
            regAction.Fullname = GetAPCFileRegKey(m_strSourceRegKeyRoot, m_strTargetRegKeyRoot, m_sourceRegApcFileMap[strSourceApc]);
            regAction.Value = strTargetApcFile;

            VertContentCatalogMigratorConfig.FilesAction filesAction = new VertContentCatalogMigratorConfig.FilesAction();
            filesAction.SourceAPC = strSourceApc;
            filesAction.DestinationAPC = strTargetApcFile;

            package.Actions.Add(regAction);
            package.Actions.Add(filesAction);

            m_apcMigrateConfig.ActionGroups.Add(package);
        }

        /// <summary>
        /// Source outside, matching target inside: the registry action keeps the source path, and
        /// when the paths differ a file action runs from the target APC into the source APC with
        /// MigrateAllSourceParts set.
        /// </summary>
        protected void GenerateAPCMigrateSettingSourceOutsideTargetInside(string strSourceApc, string strTargetApc)
        {
            bool bNeedUpdateApc = true;
            // Paths are compared ignoring case; identical paths need no file action, only the
            // registry entry.
            if (strSourceApc.Equals(strTargetApc, StringComparison.OrdinalIgnoreCase))
            {
                bNeedUpdateApc = false;
            }

            string strFullKeyPath = m_strTargetRegKeyRoot + m_sourceRegApcFileMap[strSourceApc];

            VertContentCatalogMigratorConfig.ActionGroup package = new VertContentCatalogMigratorConfig.ActionGroup();

            VertContentCatalogMigratorConfig.RegAction regAction = new VertContentCatalogMigratorConfig.RegAction();
            regAction.Fullname = GetAPCFileRegKey(m_strSourceRegKeyRoot, m_strTargetRegKeyRoot, m_sourceRegApcFileMap[strSourceApc]);
            regAction.Value = strSourceApc;

            package.Actions.Add(regAction);
            
            if (bNeedUpdateApc)
            {
                VertContentCatalogMigratorConfig.FilesAction filesAction = new VertContentCatalogMigratorConfig.FilesAction();
                // The direction is reversed here: the target APC is the file action's source and
                // the source APC its destination.
                filesAction.SourceAPC = strTargetApc;
                filesAction.DestinationAPC = strSourceApc;
                filesAction.MigrateAllSourceParts = true;

                package.Actions.Add(filesAction);
            }

            m_apcMigrateConfig.ActionGroups.Add(package);
        }

        /// <summary>
        /// Source inside, target outside: identical paths produce no group; otherwise a single
        /// source-to-target file action, as in the inside-inside case.
        /// </summary>
        protected void GenerateAPCMigrateSettingSourceInsideTargetOutside(string strSourceApc, string strTargetApc)
        {
            bool bNeedUpdateApc = true;
            if (strSourceApc.Equals(strTargetApc, StringComparison.OrdinalIgnoreCase))
            {
                bNeedUpdateApc = false;
            }

            if (bNeedUpdateApc)
            {
                GenerateAPCMigrateSettingSourceInsideTargetInside(strSourceApc, strTargetApc);
            }
        }

        /// <summary>
        /// Both outside: identical paths produce no group; otherwise one source-to-target file
        /// action and no registry change.
        /// </summary>
        protected void GenerateAPCMigrateSettingSourceOutsideTargetOutside(string strSourceApc, string strTargetApc)
        {
            bool bNeedUpdateApc = true;
            if (strSourceApc.Equals(strTargetApc, StringComparison.OrdinalIgnoreCase))
            {
                bNeedUpdateApc = false;
            }

            if (bNeedUpdateApc)
            {
                GenerateAPCMigrateSettingSourceInsideTargetInside(strSourceApc, strTargetApc);
            }
        }
        #endregion
    }

    /// <summary>
    /// Holds ordered action groups, each an ordered list of actions; in XML the root, group and
    /// action elements are named after their classes and action fields become attributes.
    /// </summary>
    public class VertContentCatalogMigratorConfig
    {
        #region Base Action class

        /// <summary>
        /// FromXML reports whether the element was accepted; the implementations here return true
        /// once their attribute loop completes.
        /// </summary>
        public interface IAction
        {
            System.Xml.Linq.XElement ToXML();
            bool FromXML(System.Xml.Linq.XElement elem);
        }

        #endregion

        #region Operate Registry Action

        /// <summary>
        /// Describes one registry write: the value in Value under the key named by Fullname, with
        /// Method defaulting to "Append".
        /// </summary>
        public class RegAction : IAction
        {
            /// <summary>
            /// Public so FromXML can set it, while Method itself has no setter.
            /// </summary>
            public String _method;
            public RegAction()
            {
                Reset();
            }

            public void Reset()
            {
                _method = "Append";
                Fullname = "";
                Value = "";
            }
            public string Method { get { return _method; } }
            public string Fullname { get; set; }
            public string Value { get; set; }

            public System.Xml.Linq.XElement ToXML()
            {
                // The element name comes from GetType().Name, so a subclass would write a name
                // that ActionGroup.FromXML does not recognize.
                return new System.Xml.Linq.XElement(this.GetType().Name,
                                                    new System.Xml.Linq.XAttribute("Method", this.Method),
                                                    new System.Xml.Linq.XAttribute("Fullname", this.Fullname),
                                                    new System.Xml.Linq.XAttribute("Value", this.Value));
            }
            /// <summary>
            /// Reset first, so attributes missing from the element keep their defaults; attributes
            /// not in the map are ignored.
            /// </summary>
            public bool FromXML(System.Xml.Linq.XElement elem)
            {
                Reset();
                System.Collections.Generic.IDictionary<string, System.Action<string>> childMap
                  = new System.Collections.Generic.Dictionary<string, System.Action<string>>
                {
                    { "Method",   (string v) => { this._method = v; } },
                    { "Fullname", (string v) => { this.Fullname = v; } },
                    { "Value",    (string v) => { this.Value = v; } }
                };
                foreach (System.Collections.Generic.KeyValuePair<string, System.Action<string>> entry in childMap)
                {
                    var child = elem.Attribute(entry.Key);
                    if (null != child)
                    {
                        entry.Value(child.Value);
                    }
                }
                return true;
            }
        }
        #endregion

        #region Copy APC File related files

        /// <summary>
        /// Describes one APC file copy from SourceAPC to DestinationAPC; the three flags default to
        /// false.
        /// </summary>
        public class FilesAction : IAction
        {
            public FilesAction()
            {
                Reset();
            }

            public void Reset()
            {
                SourceAPC = "";
                MigrateAllSourceParts = false;
                DestinationAPC = "";
                OverwriteMigratableParts = false;
                OverwriteHighVersionParts = false;
            }
            public string SourceAPC { get; set; }
            public bool MigrateAllSourceParts { get; set; }
            public string DestinationAPC { get; set; }
            public bool OverwriteMigratableParts { get; set; }
            public bool OverwriteHighVersionParts { get; set; }

            public System.Xml.Linq.XElement ToXML()
            {
                // Boolean attributes are written as "true" or "false", which Convert.ToBoolean
                // reads back in FromXML.
                return new System.Xml.Linq.XElement(this.GetType().Name,
                                                    new System.Xml.Linq.XAttribute("SourceAPC", this.SourceAPC),
                                                    new System.Xml.Linq.XAttribute("MigrateAllSourceParts", this.MigrateAllSourceParts),
                                                    new System.Xml.Linq.XAttribute("DestinationAPC", this.DestinationAPC),
                                                    new System.Xml.Linq.XAttribute("OverwriteMigratableParts", this.OverwriteMigratableParts),
                                                    new System.Xml.Linq.XAttribute("OverwriteHighVersionParts", this.OverwriteHighVersionParts));
            }
            /// <summary>
            /// Convert.ToBoolean accepts "true" or "false" in any case and throws FormatException
            /// for other text, which is not caught here.
            /// </summary>
            public bool FromXML(System.Xml.Linq.XElement elem)
            {
                Reset();
                System.Collections.Generic.IDictionary<string, System.Action<string>> childMap
                  = new System.Collections.Generic.Dictionary<string, System.Action<string>> {
                  { "SourceAPC",              (string v) => { this.SourceAPC = v; } },
                  { "MigrateAllSourceParts",  (string v) => { this.MigrateAllSourceParts = Convert.ToBoolean(v); } },
                  { "DestinationAPC",         (string v) => { this.DestinationAPC = v; } },
                  { "OverwriteMigratableParts",(string v) => { this.OverwriteMigratableParts = Convert.ToBoolean(v); } },
                  { "OverwriteHighVersionParts",(string v) => { this.OverwriteHighVersionParts = Convert.ToBoolean(v); } }
                };
                foreach (System.Collections.Generic.KeyValuePair<string, System.Action<string>> entry in childMap)
                {
                    var child = elem.Attribute(entry.Key);
                    if (null != child)
                    {
                        entry.Value(child.Value);
                    }
                }
                return true;
            }
        }

        #endregion

        public VertContentCatalogMigratorConfig()
        {
            Reset();
        }

        /// <summary>
        /// Replaces the list rather than clearing it, so a list obtained earlier from ActionGroups
        /// keeps its old contents.
        /// </summary>
        public void Reset()
        {
            ActionGroups = new List<ActionGroup>();
        }

        public List<ActionGroup> ActionGroups { get; set; }

        /// <summary>
        ///  Save as xml file
        /// </summary>
        /// <param name="filename"></param>
        public void SaveToXML(string filename)
        {
            // The root is named "VertContentCatalogMigratorConfig" with one ActionGroup child per
            // group; XDocument.Save replaces an existing file.
            var xmlConfig = new System.Xml.Linq.XDocument(
                new System.Xml.Linq.XElement(this.GetType().Name,
                ActionGroups.Select((agroup) => { return agroup.ToXML(); })));

            xmlConfig.Save(filename);
        }

        #region Read Xml file

        /// <summary>
        /// An ordered list of actions that is written and read as one element.
        /// </summary>
        public class ActionGroup : IAction
        {
            public ActionGroup()
            {
                Reset();
            }
            public void Reset()
            {
                Actions = new List<IAction>();
            }
            public List<IAction> Actions { get; set; }

            public System.Xml.Linq.XElement ToXML()
            {
                return new System.Xml.Linq.XElement(this.GetType().Name,
                    Actions.Select((action) => { return action.ToXML(); }));
            }
            /// <summary>
            /// Does not reset Actions first, so calling it on a non-empty group appends; unknown or
            /// rejected child elements are skipped after a message box, and the result is true.
            /// </summary>
            public bool FromXML(System.Xml.Linq.XElement elem)
            {
                var s_map = new System.Collections.Generic.Dictionary<string, System.Func<IAction>>
                {
                    { "RegAction",   () => new RegAction() },
                    { "FilesAction", () => new FilesAction() }
                };
                foreach (var child in elem.Elements())
                {
                    var name = child.Name.LocalName;
                    // Only element names equal to the class names RegAction and FilesAction are
                    // accepted, matching what ToXML writes.
                    if (s_map.Keys.Contains(name))
                    {
                        var create = s_map[name];
                        var action = create();
                        if (null != action && action.FromXML(child))
                        {
                            this.Actions.Add(action);
                        }
                        else
                        {
                            // A modal message box appears for each rejected child element, so
                            // reading blocks until it is dismissed.
                            System.Windows.Forms.MessageBox.Show("Create action failed!");
                        }
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Incorrect action name!");
                    }
                }

                return true;
            }
        }
        /// <summary>
        ///  Load from xml file
        /// </summary>
        /// <param name="filename"></param>
        public void ReadFromXML(string filename)
        {
            // XDocument.Load throws on a missing or malformed file rather than returning null.
            var xmlConfig = System.Xml.Linq.XDocument.Load(filename);
            if (null != xmlConfig)
            {
                // Builds "/VertContentCatalogMigratorConfig/ActionGroup", so the file's root
                // element must carry this class name or no groups are read.
                var groupPath = String.Format("/{0}/{1}", this.GetType().Name, new ActionGroup().GetType().Name);
                // Groups are appended to the current list; call Reset first to replace rather than
                // extend it.
                foreach (var group in xmlConfig.Root.XPathSelectElements(groupPath))
                {
                    var newG = new ActionGroup();
                    if (newG.FromXML(group))
                    {
                        this.ActionGroups.Add(newG);
                    }
                }
            }
        }

        #endregion
    }
}
