/*
 * Runs a two-phase migration between a source and a destination product. PreProcess locates both
 * products, opens an XML log, backs up the destination Profiles registry tree and starts watching
 * the destination template folder. Start then applies each registry rule to every destination
 * profile, runs the file rules, and copies .dwt templates if a template change was seen. Both
 * calls share static state (product infos, logger, config, registry helper, readiness and template
 * flags), so Start does nothing unless PreProcess completed first. Other static members hand out
 * ribbon and profile-storage migrators and read or edit profile registry keys. A reader class maps
 * old CUI element UIDs to new ones from an XML file.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.ADMigrator;


namespace VerticalAdMigrator
{
    public class VertAdMigrator
    {

        #region ###### Also for XML Logging ######
        /// <summary>
        /// Created in InitProductInfos on each PreProcess call. It is null before the first
        /// successful call, which is why the ASC helpers log through the null-conditional form.
        /// </summary>
        static public XmlLogger logger;
        /// <summary>
        /// Filled by InitProductInfos and read by every later step; GetSourceProductInfo exposes
        /// the source one to the UID mapping reader.
        /// </summary>
        static private ProductInfo srcProductInfo, destProductInfo;

        static private AmMigrationConfig migConfig;
        static private AmRegistryUtils regUtils;

        /// <summary>
        /// Set only after ASC and both product infos are ready in PreProcess. Start returns at once
        /// while it is false, so a PreProcess that stops early makes Start a no-op.
        /// </summary>
        static private bool readyForMigration = false;
        #endregion

        #region === Our APIs ===

        /// <summary>
        /// Set by the template watcher and never reset in this class, so once any watched .dwt
        /// changes, Start copies the ACADM templates.
        /// </summary>
        static private bool migrateTemplates = false;
        static private FileSystemWatcher templateWatcher;

        /// <summary>
        /// The native entry points use the cdecl convention and return one-byte bools, hence the I1
        /// return marshalling.
        /// </summary>
        [DllImport("acascsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool acutInitializeASC();

        [DllImport("acascsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool acutUpdatePathForASC();

        [DllImport("acascsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void acutUninitializeASC();

        [DllImport("acascsdk.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool acutPathIncludesASC();

        /// <summary>
        /// Guards the native initialize/uninitialize pair so repeated PreProcess calls do not
        /// initialize again.
        /// </summary>
        private static bool ascInitialized = false;

        /// <summary>
        /// Succeeds if ASC is already set up, if the path already includes it, or if initialization
        /// and the path update both succeed. The &amp;&amp; means the path is updated only after a
        /// successful initialize. A thrown failure, including a missing acascsdk.dll, is logged
        /// when a logger exists, and the method yields false.
        /// </summary>
        private static bool InitializeASC()
        {
            if (ascInitialized)

            {
                return true;
            }
            try
            {
                if (acutPathIncludesASC())
                {
                    ascInitialized = true;
                    return true;
                }
                else if (acutInitializeASC() && acutUpdatePathForASC())
                {
                    ascInitialized = true;
                    return true;
                }
            }
            catch (DllNotFoundException)
            {
                logger?.LogXMLElement(AmLogOperation.Error, AmLogCategory.Info,
                    "ASC initialization failed: acascsdk.dll not found");
            }
            catch (Exception ex)
            {
                logger?.LogXMLElement(AmLogOperation.Error, AmLogCategory.Info,
                    "ASC initialization failed: " + ex.Message);
            }
            // Also reached when initialize or the path update returns false without throwing.
            return false;
        }

        /// <summary>
        /// The flag is reset only when the native call returns normally; a thrown exception is
        /// swallowed and leaves the flag set.
        /// </summary>
        private static void UninitializeASC()
        {
            if (!ascInitialized)
            {
                return;
            }
            try
            {
                acutUninitializeASC();
                ascInitialized = false;
            }
            catch { }
        }

        /// <summary>
        /// Returns false on an empty source key or an empty destination root; in the second case
        /// srcProductInfo has already been replaced. The log path is the expanded
        /// %RoamableRootFolder% followed directly by Migration\ammigration.xml, so that expansion
        /// is relied on to end with a separator.
        /// </summary>
        static private bool InitProductInfos(string srcProductRegKey)
        {
            //Get source and destination product info
            //---------------------------------------
            if (string.IsNullOrEmpty(srcProductRegKey))
                return false;

            srcProductInfo = AmMigrationUtil.GetProductInfo(srcProductRegKey);

            string strDestProdRegKey = AmMigrationUtil.GetProductRootRegKey();
            if (string.IsNullOrEmpty(strDestProdRegKey))
                return false;

            destProductInfo = AmMigrationUtil.GetProductInfo(strDestProdRegKey);
            string logFilePath = destProductInfo.EnvVars.Expand("%RoamableRootFolder%") + "Migration" + "\\" + "ammigration.xml";
            logger = new XmlLogger(logFilePath);
            return true;
        }

        static public void PreProcess(string sMigrateFromProduct, System.Collections.ArrayList fileMapArray)
        {
            // Cleared first so that a PreProcess which stops early cannot leave Start enabled from
            // an earlier call.
            readyForMigration = false;
            // Runs before InitProductInfos creates the logger, so on a first call the
            // null-conditional log call below writes nothing.
            if (!InitializeASC())
            {
                logger?.LogXMLElement(AmLogOperation.Message, AmLogCategory.Info,
                    "ASC initialization failed. Cannot continue with migration.");
                return;
            }

            if (!InitProductInfos(sMigrateFromProduct))
                return;

            readyForMigration = true;

            logger.LogXMLInitialize();
            logger.LogXMLStartSection(AmLogSection.PreProcess);

            //Init migration params
            //---------------------
            migConfig = new AmMigrationConfig(srcProductInfo, destProductInfo);
            regUtils = new AmRegistryUtils(srcProductInfo, destProductInfo);

            //Backup stuff
            //------------
            logger.LogXMLElement(AmLogOperation.Message, AmLogCategory.Info,
                "Start backup registry profiles under [" + destProductInfo.m_regRootKey + "\\Profiles]");
            // The backup is taken here, before any rule in Start touches the destination Profiles
            // tree.
            regUtils.CreateBackupRegTree(destProductInfo.m_regRootKey + "\\Profiles");
            logger.LogXMLElement(AmLogOperation.Message, AmLogCategory.Info, "End backup registry profiles");

            // The watcher starts only after the backup and the log section end, so only .dwt
            // changes from here until Start set migrateTemplates. A failure to start it does not
            // cancel the migration.
            logger.LogXMLEndSection();

            //Sign up template file watcher
            RegisterTemplateWatcher();
        }

        //To watch template path for new changes
        static private void RegisterTemplateWatcher()
        {
            // The FileSystemWatcher constructor throws if this folder does not exist, which lands
            // in the catch below and leaves templateWatcher null. Without IncludeSubdirectories,
            // only the folder itself is watched.
            string sTmpltPath = destProductInfo.EnvVars.Expand("%LocalRootFolder%") + "Template";
            try
            {
                templateWatcher = new FileSystemWatcher(sTmpltPath, "*.dwt");
                // Only Changed events set the flag. The handler runs on a thread-pool thread and
                // only writes a bool.
                templateWatcher.Changed += new FileSystemEventHandler(OnTemplatesChanged);
                templateWatcher.EnableRaisingEvents = true;

                //RootReg[<<AdMigrator_Temp>>]/General/TemplatePath - Acad template (src, dest) paths
                using (RegistryKey keyD = Registry.CurrentUser.OpenSubKey(srcProductInfo.m_regRootKey + "\\Profiles", true))
                {
                    // A missing Profiles key is skipped. CreateSubKey opens an existing key
                    // instead of failing, so repeated runs reuse the same temporary entry.
                    if (keyD != null)
                    {
                        using RegistryKey keyD2 = keyD.CreateSubKey("<<AdMigrator_Temp>>");
                        using RegistryKey keyD3 = keyD2.CreateSubKey("General");
                        keyD3.SetValue("TemplatePath",
                            (srcProductInfo.EnvVars.Expand("%LocalRootFolder%") + "Template"));
                    }
                }
                // Same temporary entry under the destination Profiles key, holding the destination
                // template path.
                using (RegistryKey keyS = Registry.CurrentUser.OpenSubKey(destProductInfo.m_regRootKey + "\\Profiles", true))
                {
                    if (keyS != null)
                    {
                        using RegistryKey keyS2 = keyS.CreateSubKey("<<AdMigrator_Temp>>");
                        using RegistryKey keyS3 = keyS2.CreateSubKey("General");
                        keyS3.SetValue("TemplatePath",
                            (destProductInfo.EnvVars.Expand("%LocalRootFolder%") + "Template"));
                    }
                }
            }
            catch (Exception)
            {
                UnregisterTemplateWatcher();    // stops the watcher and removes the temporary keys made so far
                templateWatcher = null;
            }
        }

        /// <summary>
        /// Does nothing unless a watcher exists, so the temporary registry entries are removed only
        /// together with a live watcher. Passing false to DeleteSubKeyTree makes an absent key a
        /// no-op rather than an error.
        /// </summary>
        static private void UnregisterTemplateWatcher()
        {
            if (templateWatcher != null)
            {
                templateWatcher.EnableRaisingEvents = false;
                templateWatcher.Dispose();
                templateWatcher = null;

                using (RegistryKey keyD = Registry.CurrentUser.OpenSubKey(srcProductInfo.m_regRootKey + "\\Profiles", true))
                {
                    if (keyD != null)
                    {
                        keyD.DeleteSubKeyTree("<<AdMigrator_Temp>>", false);
                    }
                }
                using (RegistryKey keyS = Registry.CurrentUser.OpenSubKey(destProductInfo.m_regRootKey + "\\Profiles", true))
                {
                    if (keyS != null)
                    {
                        keyS.DeleteSubKeyTree("<<AdMigrator_Temp>>", false);
                    }
                }
            }
        }

        static private void OnTemplatesChanged(object source, FileSystemEventArgs e)
        {
            migrateTemplates = true;
        }

        /// <summary>
        /// Expects a successful PreProcess in the same process. The watcher is torn down first, so
        /// the &lt;&lt;AdMigrator_Temp&gt;&gt; keys are gone before profile names are read, and the
        /// template flag cannot change mid-run.
        /// </summary>
        static public void Start()
        {
            if (!readyForMigration)
                return;

            UnregisterTemplateWatcher();

            logger.LogXMLStartSection(AmLogSection.PostProcess);

            //Read in any existing profile names
            //----------------------------------
            regUtils.CleanupProfiles();
            string destProfilesRootKeyTree = destProductInfo.m_regRootKey + "\\Profiles";
            // Profile names come from the destination only, so HandleRegRule never visits a
            // profile that exists just in the source.
            string[] profiles = regUtils.GetAllProfileNames(destProfilesRootKeyTree);

            //Start reg migration
            //-------------------
            logger.LogXMLElement(AmLogOperation.Message, AmLogCategory.Info,
                "Start registry migration");

            // Rules run in configuration order, so a later rule can change what an earlier one
            // wrote for the same profile key.
            foreach (AmMigRegRule regRule in migConfig.RegRules)
            {
                HandleRegRule(regRule, profiles);
            }

            logger.LogXMLElement(AmLogOperation.Message, AmLogCategory.Info,
                "End registry migration");

            //Start file migration
            //--------------------
            logger.LogXMLElement(AmLogOperation.Message, AmLogCategory.Info,
                "Start file migration");

            // File rules run only after all registry rules; this class passes them no profile or
            // path.
            foreach (AmMigFileRule fileRule in migConfig.FileRules)
            {
                fileRule.migrate();
            }

            logger.LogXMLElement(AmLogOperation.Message, AmLogCategory.Info,
                "End file migration");

            //Migrate ACM templates
            //---------------------
            if (migrateTemplates)
            {
                logger.LogXMLElement(AmLogOperation.Message, AmLogCategory.Info,
                    "Start templates migration");

                MigrateACMTemplates();

                logger.LogXMLElement(AmLogOperation.Message, AmLogCategory.Info,
                    "End templates migration");
            }
 
            logger.LogXMLEndSection();
            logger.LogXMLFinalize();

            // If PreProcess initialized ASC but then stopped, Start returns at the top and never
            // reaches this call.
            UninitializeASC();
          }

        /// <summary>
        /// Copies .dwt files from the source product's LocalRootFolder\Acadm\Template into the same
        /// relative folder of the destination. The three trailing flags go straight to
        /// AmFileUtils.CopyFilesToDir.
        /// </summary>
        static private void MigrateACMTemplates()
        {
            //source: LocalRootFolder\Acadm\Template
            string src = srcProductInfo.EnvVars.Expand("%LocalRootFolder%") + "Acadm\\Template";
            //destination: LocalRootFolder\Acadm\Template
            string dst = destProductInfo.EnvVars.Expand("%LocalRootFolder%") + "Acadm\\Template";

            AmFileUtils.CopyFilesToDir(src, dst, "*.dwt", true, true, true);

        }

        /// <summary>
        /// Applies one rule to every profile by building matching source and destination paths,
        /// then dispatching on style (one value, all values of a key, or the whole subtree) and on
        /// action. For profile "P1" and regKey "General", both paths end in Profiles\P1\General;
        /// with an empty regKey they stop at Profiles\P1. Delete forms touch only the destination.
        /// None and Merge have no case here, so such rules change nothing.
        /// </summary>
        static private void HandleRegRule(AmMigRegRule regRule, string[] profiles)
        {
            string dstRegStrRoot =
                destProductInfo.m_regRootKey + "\\Profiles\\";
            string srcRegStrRoot =
                srcProductInfo.m_regRootKey + "\\Profiles\\";

            // An empty key means the rule targets the profile key itself, so no extra separator is
            // appended.
            bool isKeyEmptyString = (regRule.regKey.Length == 0);

            foreach (string profile in profiles)
            {
                //Profile name format: "<ProfileName>\\RegKey"
                string srcProfileNameAndKey = profile + (isKeyEmptyString ? "" : "\\" + regRule.regKey);
                //Src format: "RootRoot[src]\\Profiles\\<ProfileName>\\RegKey"
                string srcRegStr = srcRegStrRoot + srcProfileNameAndKey;
                //Dst format: "RootRoot[dest]\\Profiles\\<ProfileName>\\RegKey"
                string dstRegStr = dstRegStrRoot + srcProfileNameAndKey;

                switch (regRule.actionStyle)
                {

                    case AmMigActionStyle.One:

                        switch (regRule.action)
                        {
                            case AmMigRegAction.Retain:
                                regUtils.RetainOneRegValue(
                                    srcRegStr, dstRegStr, regRule.valueName, regRule.defaultVal);
                                break;

                            case AmMigRegAction.Overwrite:
                                regUtils.OverwriteOneRegValue(
                                    srcRegStr, dstRegStr, regRule.valueName);
                                break;

                            case AmMigRegAction.Delete:
                                regUtils.DeleteOneRegValue(
                                    dstRegStr, regRule.valueName);
                                break;
                        }
                        break;

                    case AmMigActionStyle.All:

                        switch (regRule.action)
                        {
                            case AmMigRegAction.Retain:
                                regUtils.RetainAllRegValues(
                                    srcRegStr, dstRegStr);
                                break;

                            case AmMigRegAction.Overwrite:
                                regUtils.OverwriteAllRegValues(
                                    srcRegStr, dstRegStr);
                                break;

                            case AmMigRegAction.Delete:
                                regUtils.DeleteAllRegValues(dstRegStr);
                                break;
                        }
                        break;

                    case AmMigActionStyle.Recursive:

                        switch (regRule.action)
                        {
                            case AmMigRegAction.Retain:
                                regUtils.RetainRecursiveRegValues(
                                    srcRegStr, dstRegStr);
                                break;

                            case AmMigRegAction.Overwrite:
                                regUtils.OverwriteRecursiveRegValues(
                                    srcRegStr, dstRegStr);
                                break;

                            case AmMigRegAction.Delete:
                                regUtils.DeleteRegKey(dstRegStr);
                                break;
                        }
                        break;
                }
            }
        }

        #endregion
        #region API for supporting Tool Palette migration

        /// <summary>
        /// Reports tool palette migration support unconditionally.
        /// </summary>
        public static bool SupportToolPaletteMigration()
        {
            return (true);
        }

        /// <summary>
        /// Builds a new profile-storage migrator on each call from the caller's logger and registry
        /// roots; the static logger is not involved.
        /// </summary>
        public static ProfileStorageMigrator GetProfileStorageMigrator(
             IFileLog logger, string srcRegRootKey, string dstRegRootKey, string profileName)
        {
            return new AmProfileStorageMigrator(logger, srcRegRootKey, dstRegRootKey, profileName);
        }

        public static void VerticalHelp(Control parent, string helpFileWithPath, string helpPage)
        {
            WebBasedHelp.ShowHelp(helpFileWithPath, helpPage);
        }

        #region ##### API for CUIx MigrationUtil #####

        /// <summary>
        /// Returns with both ref arguments as the caller passed them.
        /// </summary>
        public static void LatestSupportedVersions(ref double ProductVersion, ref double CUIVersion)
        {

        }

        public static void ZipPreProcess(string sZipFileName, string sProductRegRoot)
        {
        }

        public static void ZipPostProcess()
        {
        }

        public static void UnZipPreProcess(string sUnZipPath, string sProductRegRoot)
        {
        }

        public static void UnZipPostProcess()
        {
        }

        public static void GetMigrationEnvironmentVariables(string sProductRegRoot, ref StringDictionary vars)
        {

        }

        /// <summary>
        /// Each call creates a VertRibbonMigrator. Its UID mapping reader captures the source
        /// product info at that moment, so PreProcess should have run before this.
        /// </summary>
        public static RibbonMigrator GetRibbonMigrator(CustomizationSection sourceCS, CustomizationSection targetCS, IFileLog logger)
        {
            return new VertRibbonMigrator(sourceCS, targetCS, logger);
        }
        #endregion ##### API for CUIx MigrationUtil #####

        #endregion API for supporting Tool Palette migration
        #region Util Methods
        #region Product Infos
        /// <summary>
        /// Returns null until InitProductInfos has run in PreProcess; the UID mapping reader then
        /// has no product name to work with.
        /// </summary>
        public static ProductInfo GetSourceProductInfo()
        {
            return srcProductInfo;
        }
        #endregion
        /// <summary>
        /// Writes the workspace name into the profile key's WorkspaceNameAtProfileSave value and
        /// its General\WSCURRENT value. A null profile name targets FixedProfile through
        /// GetProfileRegKey. Any registry exception returns false; a null General key throws after
        /// the first value is already written. Otherwise the method returns true, even when the
        /// Verify-guarded block is skipped. Both keys are closed in finally.
        /// </summary>
        public static bool SetProfileWorkspaceName(string rootRegKey, string profile, string workspaceName)
        {
            RegistryKey profileKey = null;
            RegistryKey generalKey = null;
            try
            {
                profileKey = GetProfileRegKey(rootRegKey, profile, true);
                if (Autodesk.AutoCAD.CustomMigrator.MigUtil.Verify(profileKey != null))
                {
                    profileKey.SetValue("WorkspaceNameAtProfileSave", workspaceName);
                    generalKey = profileKey.OpenSubKey("General", true);
                    generalKey.SetValue("WSCURRENT", workspaceName);
                }
            }
            catch (Exception)
            {
                return (false);
            }
            finally
            {
                if (profileKey != null)
                    profileKey.Close();

                if (generalKey != null)
                    generalKey.Close();
            }
            return true;
        }

        /// <summary>
        /// Opens the profile named by the Profiles key's default value, or &lt;&lt;ACADMPP&gt;&gt;
        /// when that value is missing or empty. The key is returned open and the caller must close
        /// it. The intermediate keys are closed here. A missing root or Profiles key throws inside
        /// the try and leads to a null result.
        /// </summary>
        static private RegistryKey GetCurrentProfileRegKey(string RootRegKey, bool bWritable)
        {

            RegistryKey aRegKey = null, regProfilesKey = null, CurrentProfileKey = null;
            try
            {
                aRegKey = Registry.CurrentUser.OpenSubKey(Autodesk.AutoCAD.CustomMigrator.MigUtil.StripWOWFromCURegKey(RootRegKey), bWritable);
                regProfilesKey = aRegKey.OpenSubKey("Profiles", bWritable);

                string sCurrentProfile = (string)regProfilesKey.GetValue(string.Empty, string.Empty);
                if (string.IsNullOrEmpty(sCurrentProfile))
                    sCurrentProfile = "<<ACADMPP>>";
                CurrentProfileKey = regProfilesKey.OpenSubKey(sCurrentProfile, bWritable);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (aRegKey != null) aRegKey.Close();
                if (regProfilesKey != null) regProfilesKey.Close();
            }
            return CurrentProfileKey;
        }

        /// <summary>
        /// Returns Profiles\&lt;name&gt; under the root, or FixedProfile when ProfileName is null,
        /// opened with the requested access; the caller owns the returned key and must close it. A
        /// missing root makes OpenSubKey return null, the next call throws, and the catch turns
        /// that into null.
        /// </summary>
        public static RegistryKey GetProfileRegKey(string RootRegKey, string ProfileName, bool bWritable)
        {
            RegistryKey theProfileRegKey = null;
            RegistryKey baseRegKey = null;
            string comboName = null;
            if (ProfileName == null)
            {
                comboName = "FixedProfile";
            }
            else
            {
                comboName = "Profiles" + "\\" + ProfileName;
            }

            try
            {
                baseRegKey = Registry.CurrentUser.OpenSubKey(Autodesk.AutoCAD.CustomMigrator.MigUtil.StripWOWFromCURegKey(RootRegKey), bWritable);
                theProfileRegKey = baseRegKey.OpenSubKey(comboName, bWritable);
            }
            catch (Exception)
            {
                theProfileRegKey = null;

            }
            finally
            {
                if (baseRegKey != null)
                    baseRegKey.Close();

            }
            return theProfileRegKey;

        }

        /// <summary>
        /// Returns the subkey names under Profiles, opened read-only, or null when that key is
        /// missing. If &lt;&lt;ACADMPP&gt;&gt; is present in any letter case, it moves to index 0
        /// in the constant spelling and the old first entry takes its place. For example, ["A",
        /// "B", "&lt;&lt;acadmpp&gt;&gt;"] becomes ["&lt;&lt;ACADMPP&gt;&gt;", "B", "A"].
        /// </summary>
        public static string[] GetProfiles(string RootRegKey)
        {
            string[] profiles = null;
            using (RegistryKey workingProfilesKey = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(RootRegKey) + "\\Profiles"))
            {
                if (workingProfilesKey == null)
                    return null;
                profiles = workingProfilesKey.GetSubKeyNames();
            }
            for (int i = 0; i < profiles.Length; i++)
            {
                if (string.Equals(profiles[i], "<<ACADMPP>>", StringComparison.OrdinalIgnoreCase))
                {
                    profiles[i] = profiles[0];
                    profiles[0] = "<<ACADMPP>>";
                    break;
                }
            }
            return profiles;
        }
        #endregion
    }

    /// <summary>
    /// Reads the source product's UID mapping XML and translates old UIDs to new ones and back.
    /// </summary>
    internal class VertAdMigratorUidMappingReader
    {
        private readonly string m_strMappingXmlPath;
        /// <summary>
        /// Stays null until a load gets past the existence and validation checks. Once created it
        /// is kept, even if partly filled or empty, so loading is not tried again.
        /// </summary>
        private Dictionary<string, string> m_MappedUids;
        private readonly string sSrcProdNameShort;   // "ACA" / "MEP" / "ACADM"
        private string sSrcProdNameGlob;
        /// <summary>
        /// Mapping lists whose TargetVersion is greater than this are loaded. It stays at the enum
        /// default when no source info exists.
        /// </summary>
        private readonly Autodesk.AutoCAD.Customization.Version srcVersion;

        /// <summary>
        /// Derives the short name from %ProductNameGlob%, falling back to the product name when
        /// expansion throws, is empty, or comes back unexpanded. The checks run case-insensitively
        /// in the order Architecture, MEP, Mechanical, and the first match wins. For example, a
        /// name containing "Mechanical" gives ACADM. Without source info the short name stays null.
        /// </summary>
        public VertAdMigratorUidMappingReader()
        {
            ProductInfo srcProductInfo = VertAdMigrator.GetSourceProductInfo();
            if (srcProductInfo != null)
            {
                srcVersion = srcProductInfo.Version;
                try { sSrcProdNameGlob = srcProductInfo.EnvVars.Expand("%ProductNameGlob%"); }
                catch { sSrcProdNameGlob = ""; }
                if (string.IsNullOrEmpty(sSrcProdNameGlob) || sSrcProdNameGlob == "%ProductNameGlob%")
                    sSrcProdNameGlob = srcProductInfo.m_productName;

                if (sSrcProdNameGlob?.IndexOf("Architecture", StringComparison.OrdinalIgnoreCase) >= 0) sSrcProdNameShort = "ACA";
                else if (sSrcProdNameGlob?.IndexOf("MEP", StringComparison.OrdinalIgnoreCase) >= 0) sSrcProdNameShort = "MEP";
                else if (sSrcProdNameGlob?.IndexOf("Mechanical", StringComparison.OrdinalIgnoreCase) >= 0) sSrcProdNameShort = "ACADM";
                else sSrcProdNameShort = "";
            }

            // For ACADM this becomes <BaseDirectory>ACADM\VertAdMigratorUidMapping.xml; a null or
            // empty short name puts a separator straight after the base directory.
            m_strMappingXmlPath = AppDomain.CurrentDomain.BaseDirectory + sSrcProdNameShort + "\\VertAdMigratorUidMapping.xml";
        }

        /// <summary>
        /// Loads at most one mapping list: the first AdMigratorMappingList in document order whose
        /// TargetVersion is above the source version. If no list qualifies, the dictionary stays
        /// empty, true is returned, and every lookup returns its input. A missing or invalid file
        /// returns false before the dictionary exists, so the next lookup tries again.
        /// </summary>
        private bool LoadUidMappingDataFromXml()
        {
            try
            {
                if (!File.Exists(m_strMappingXmlPath))
                    return false;
                if (!ValidateXml())
                    return false;

                m_MappedUids = new Dictionary<string, string>();
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                document.Load(m_strMappingXmlPath);

                foreach (System.Xml.XmlNode n in document.DocumentElement.SelectNodes("AdMigratorMappingList"))
                {
                    if (n == null) continue;
                    try
                    {
                        // A missing TargetVersion, newUID or oldUID attribute, or an unknown
                        // version name, throws here or in the child loop. The catch shows a
                        // message box and returns false, and entries already added stay in the
                        // dictionary.
                        Autodesk.AutoCAD.Customization.Version targetVersion = (Autodesk.AutoCAD.Customization.Version)Enum.Parse(typeof(Autodesk.AutoCAD.Customization.Version), n.Attributes["TargetVersion"].Value);

                        // The comparison is strict, so a list targeting the source's own version
                        // is skipped.
                        if (targetVersion > srcVersion)
                        {
                            foreach (System.Xml.XmlNode child in n.SelectNodes("AdMigratorMapping"))
                            {
                                string newUID = child.Attributes["newUID"].Value;
                                string oldUID = child.Attributes["oldUID"].Value;
                                // Duplicate oldUIDs keep the first newUID seen.
                                if (!m_MappedUids.ContainsKey(oldUID))
                                    m_MappedUids.Add(oldUID, newUID);
                            }
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("Exception Inside LoadUidMappingDataFromXml Version Convert" + e.ToString());
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception Inside LoadUidMappingDataFromXml" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Parses the file on its own, apart from the second parse done by the caller. A missing
        /// Name attribute on the root throws here and yields false, as does any parse error.
        /// </summary>
        private bool ValidateXml()
        {
            try
            {
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                document.Load(m_strMappingXmlPath);

                System.Xml.XmlNode RootNode = document.DocumentElement;
                if (RootNode == null || RootNode.Name != "Product") return false;//root tag in xml has to be "Product"
                if (RootNode.Attributes["Name"].Value != sSrcProdNameShort) return false;//rootnode should return sSrcProdName

            }
            catch (Exception ex)
            {
                string message = ex.ToString();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the mapping on first use and translates an old UID to its new one; unmapped IDs,
        /// or any ID when nothing could be loaded, come back unchanged. A null ID makes ContainsKey
        /// throw, and the catch shows a message box and returns the null.
        /// </summary>
        public string GetNewMappingId(string strOldId)
        {
            try
            {
                if (m_MappedUids == null)
                    LoadUidMappingDataFromXml();

                if (m_MappedUids != null && m_MappedUids.ContainsKey(strOldId))
                    return m_MappedUids[strOldId];
                else
                    return strOldId;
            }
            catch (Exception ex)
            {
                string message = ex.ToString();
                MessageBox.Show("Exception in GetNewMappingId " + strOldId + " " + message);
                return strOldId;
            }
        }
        /// <summary>
        /// Reverse lookup by a linear scan of the values. If several old UIDs share the same new
        /// one, whichever pair dictionary enumeration yields first wins. IDs not found are returned
        /// unchanged.
        /// </summary>
        public string GetOldMappingId(string strNewId)
        {
            try
            {
                if (m_MappedUids == null)
                    LoadUidMappingDataFromXml();

                if (m_MappedUids != null && m_MappedUids.ContainsValue(strNewId))
                {
                    KeyValuePair<string, string> OldMapping = m_MappedUids.FirstOrDefault(x => x.Value == strNewId);
                    return OldMapping.Key;
                }
                else
                    return strNewId;
            }
            catch (Exception ex)
            {
                string message = ex.ToString();
                MessageBox.Show("Exception in GetOldMappingId " + strNewId + " " + message);
                return strNewId;
            }
        }
    }
}
