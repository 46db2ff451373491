/*
 * Locates an installed product and builds its ProductInfo, including the named folder variables
 * that migration rule paths are expanded with. GetProductRootRegKey reads the registry root from
 * identity.ini. GetProductInfo fills a ProductInfo from that key through MigUtil, then InitEnvVars
 * adds folders read from the registry, the environment and the ACM geninst.cfg. The private
 * readers open keys under HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER after passing the path through
 * MigUtil.StripWOWFromCURegKey, and return "" when a value is absent. Several folders are
 * normalized to end in a backslash and have the version segment cut off, so they name the parent
 * data folder.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.CustomMigrator;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

namespace VerticalAdMigrator
{
    class AmMigrationUtil
    {
        /// <summary>
        /// Get the root registry for given AutoCAD product by reading the idendity.ini file.
        /// Reg path does NOT contain Version in it, i.e., the returned key ends before the "R17.1\\" part.
        /// </summary>
        /// <returns></returns>
        public static string GetProductRootRegKey()
        {
            // A missing ini file is reported to the caller as "".
            string iniFullName = IdentityIniParser.getIdentityIniPath();
            if (!File.Exists(iniFullName))
            {
                // Cannot find identity.ini
                return "";
            }

            using StreamReader iniFile = File.OpenText(iniFullName);
            string line = iniFile.ReadLine();
            string prodRootRegKey = "";
            while (line != null)
            {
                // The key name is matched as a case-insensitive prefix, and the first matching
                // line wins.
                if (line.StartsWith("ProductRegistryRootKey", StringComparison.OrdinalIgnoreCase))
                {
                    // The text between the first and second '=' is taken, so
                    // "ProductRegistryRootKey=A\B" gives "A\B". It is also published as the
                    // process environment variable ProductRegRoot.
                    prodRootRegKey = line.Split(new char[] { '=' })[1];
                    Environment.SetEnvironmentVariable("ProductRegRoot", prodRootRegKey);
                    return prodRootRegKey;
                }
                line = iniFile.ReadLine();
            }
            // Reaching the end of the file without a matching line also gives "".
            return "";
        }

        /// <summary>
        /// Get ACM Content Local Path
        /// </summary>
        /// <param name="appInstallPath">Application install path</param>
        /// <param name="publicDocumentPath">Public Document path</param>
        /// <returns></returns>
        public static string GetAcmContentPath(string appInstallPath, string publicDocumentPath)
        {
            // The config is read from the install folder. Without it, the default content folder
            // under the public documents path is used.
            string acmCfgPath = Path.Combine(appInstallPath, @"Acadm\geninst.cfg");   // put geninst.cfg in install path
            string defaultAcmContentPath = Path.Combine(publicDocumentPath, @"Acadm\gef\gdb\");   // put Acadm content in public document path

            if (!File.Exists(acmCfgPath))
            {
                return defaultAcmContentPath;
            }

            // Example : location [String] = "d:\Content 2024\Acadm\gef\gef_gdb";
            using StreamReader sr = new StreamReader(acmCfgPath, System.Text.Encoding.Default);
            string instCfgLine = sr.ReadLine();
            // Only lines after a line starting with "[parts]" are checked for the location. Once
            // seen, the flag stays set for the rest of the file.
            bool bStart = false;
            while (instCfgLine != null)
            {
                if (bStart)
                {
                    if (instCfgLine.Trim().StartsWith("location [String]", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] pathAssign = instCfgLine.Split(new char[] { '=' });
                        if (pathAssign.Length > 1)
                        {
                            int begin = pathAssign[1].IndexOf("\"", StringComparison.OrdinalIgnoreCase);
                            int end = pathAssign[1].LastIndexOf("\"", StringComparison.OrdinalIgnoreCase);
                            // The path is the text between the first and last double quote after
                            // '='. The comment's example gives d:\Content 2024\Acadm\gef\gef_gdb.
                            // With fewer than two quotes, begin is not below end and the default
                            // is used.
                            string acmContentPath = (begin < end) ? pathAssign[1].Substring(begin + 1, end - begin - 1) : defaultAcmContentPath;
                            // The returned folder always ends in a backslash, so it can be joined
                            // directly with file names.
                            if (!acmContentPath.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
                            {
                                acmContentPath += "\\";
                            }
                            return acmContentPath;
                        }
                        else
                        {
                            return defaultAcmContentPath;
                        }
                    }
                }
                else if (instCfgLine.Trim().StartsWith("[parts]", StringComparison.OrdinalIgnoreCase))
                {
                    bStart = true;
                }

                instCfgLine = sr.ReadLine();
            }

            // No location line after [parts] also falls back to the default path.
            return defaultAcmContentPath;
        }

        /// <summary>
        /// Get a ProductInfo object for a given AutoCAD product based on its root registry
        /// </summary>
        /// <param name="productRootRegKey"></param>
        /// <returns></returns>
        public static ProductInfo GetProductInfo(string productRootRegKey)
        {
            ProductInfo productInfo = new ProductInfo();
            // MigUtil fills the basic product data from the key first, because InitEnvVars reads
            // m_regRootKey and m_version from it.
            MigUtil.GetProductInfoFromRegistryString(productRootRegKey, productInfo);

            InitEnvVars(productInfo);
            return productInfo;
        }

        private static void InitEnvVars(ProductInfo productInfo)
        {
            // Older products get only RoamableRootFolder, plus the TempFolder added at the end.
            // Newer ones get the full set of folder variables.
            if (productInfo.IsBeforeRedDeer())
            {
                string currentRoamableDir = MigUtil.GetRoamableRootFolder(productInfo.m_regRootKey);
                productInfo.EnvVars.Add("RoamableRootFolder", currentRoamableDir, true);
            }
            else
            {
                string appInstallPath = MigUtil.GetAppInstallDir(productInfo.m_regRootKey);
                productInfo.EnvVars.Add("InstallFolder", appInstallPath, true);

                string currentLocalDir = MigUtil.GetLocalRootFolder(productInfo.m_regRootKey);
                productInfo.EnvVars.Add("LocalRootFolder", currentLocalDir, true);

                string currentRoamableDir = MigUtil.GetRoamableRootFolder(productInfo.m_regRootKey);
                productInfo.EnvVars.Add("RoamableRootFolder", currentRoamableDir, true);

                string allUsersRootFolder = MigUtil.GetAllUsersFolder(productInfo.m_regRootKey);
                productInfo.EnvVars.Add("AllUsersRootFolder", allUsersRootFolder, true);

                string userProfileFolder = Environment.GetEnvironmentVariable("USERPROFILE");
                if (!string.IsNullOrEmpty(userProfileFolder))
                {
                    productInfo.EnvVars.Add("UserProfileFolder", userProfileFolder, true);
                }

                string publicFolder = GetPublicDocumentFolder(productInfo.m_regRootKey);
                if (!string.IsNullOrEmpty(publicFolder))
                {
                    // Cuts the folder at the last occurrence of the version text. For example,
                    // "X:\Data\R18.2\" with version "R18.2" becomes "X:\Data\".
                    int pos = publicFolder.LastIndexOf(productInfo.m_version, StringComparison.OrdinalIgnoreCase);
                    // A match at position 0, or no match at all, leaves the folder unchanged.
                    if (pos > 0)
                    {
                        publicFolder = publicFolder.Substring(0, pos);
                    }

                    productInfo.EnvVars.Add("PublicFolder", publicFolder, true);
                }

                string allUsersDataFolder = AllUsersDataFolder(productInfo);
                if (!string.IsNullOrEmpty(allUsersDataFolder))
                {
                    productInfo.EnvVars.Add("AllUsersDataFolder", allUsersDataFolder, true);
                }

                // All whitespace is removed and the text is lower-cased, so "Product Name" becomes
                // "productname".
                string productNameGlob = System.Text.RegularExpressions.Regex.Replace(GetProductNameGlob(productInfo.m_regRootKey), @"\s+", "");    //remove white space
                productInfo.EnvVars.Add("ProductNameGlob", productNameGlob.ToLower(), true);

                // Get AcadM profile version name
                string acadmProfileVersion = GetAcadmProfileVersionName(productInfo.m_regRootKey);
                productInfo.EnvVars.Add("AcadmProfileVersionName", acadmProfileVersion, true);

                // Get McadM profile version name
                string mcadProfileVersion = GetMcadProfileVersionName(productInfo.m_regRootKey);
                productInfo.EnvVars.Add("McadProfileVersionName", mcadProfileVersion, true);

                // Get ACM Content Local Path
                string acmContentPath = GetAcmContentPath(appInstallPath, publicFolder);
                // publicFolder can be "" here. Path.Combine then leaves the fallback as the
                // relative path "Acadm\gef\gdb\".
                productInfo.EnvVars.Add("AcmContentFolder", acmContentPath, true);
            }

            // Adding Temp Folder
            string tempFolder = MigUtil.GetTempFolder();
            // TempFolder is added for every product, older or newer.
            productInfo.EnvVars.Add("TempFolder", tempFolder, true);
        }

        private static string GetProductNameGlob(string rootRegKey)
        {
            // ProductNameGlob is read from HKEY_LOCAL_MACHINE. The key is closed before the value
            // is examined.
            RegistryKey prodNameGlobRegKey = Registry.LocalMachine.OpenSubKey(MigUtil.StripWOWFromCURegKey(rootRegKey));
            object prodNameGlobObj = prodNameGlobRegKey.GetValue("ProductNameGlob");
            prodNameGlobRegKey.Close();

            if (prodNameGlobObj == null)
            {
                return "";
            }
            else
            {
                return prodNameGlobObj.ToString();
            }
        }

        private static string GetPublicDocumentFolder(string rootRegKey)
        {
            // The public documents folder is read from the HKEY_CURRENT_USER copy of the product
            // key.
            RegistryKey ACADFilesRegKey = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(rootRegKey));
            object publicDocFolderObj = ACADFilesRegKey.GetValue("PublicFolder");
            ACADFilesRegKey.Close();

            if (publicDocFolderObj == null)
            {
                return "";
            }
            else
            {
                string publicDocFolder = publicDocFolderObj.ToString();
                // A trailing backslash is added so that InitEnvVars can cut at the version and
                // still end with a separator.
                if (!publicDocFolder.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
                {
                    publicDocFolder += "\\";
                }

                return publicDocFolder;
            }
        }

        private static string AllUsersDataFolder(ProductInfo productInfo)
        {
            string allUsersFolder = MigUtil.GetAllUsersFolder(productInfo.m_regRootKey);

            if (string.IsNullOrEmpty(allUsersFolder))
            {
                return allUsersFolder;
            }

            //Remove the "R18.2" version string from the path to get All Users data folder
            int pos = allUsersFolder.LastIndexOf(productInfo.m_version, StringComparison.OrdinalIgnoreCase);
            // The same version trimming as for the public folder applies. Then a trailing
            // backslash is ensured.
            if (pos > 0)
            {
                allUsersFolder = allUsersFolder.Substring(0, pos);
            }

            string allUsersDataFolder = allUsersFolder;
            if (!allUsersDataFolder.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
            {
                allUsersDataFolder += "\\";
            }
            return allUsersDataFolder;
        }

        /// <summary>
        /// This function assumes currently CLI profile is used. it should be modified if 
        /// the migrator tool is dealing with GUI profile in the future.
        /// </summary>
        /// <param name="rootRegKey"></param>
        /// <returns></returns>
        private static string GetAcadmProfileVersionName(string rootRegKey)
        {
            RegistryKey AcadmRegKey = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(rootRegKey));
            // Reads the literal subkey Profiles\<<ACADMPP>>\Acadm under the product key.
            RegistryKey AcadmPPRegKey = AcadmRegKey.OpenSubKey(@"Profiles\<<ACADMPP>>\Acadm");
            object versionObj = AcadmPPRegKey.GetValue("Version");
            // Both the product key and the profile subkey are closed before the value is returned.
            AcadmRegKey.Close();
            AcadmPPRegKey.Close();

            if (versionObj == null)
            {
                return "";
            }
            else
            {
                return versionObj.ToString();
            }
        }

        private static string GetMcadProfileVersionName(string rootRegKey)
        {
            RegistryKey AcadmRegKey = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(rootRegKey));
            RegistryKey McadPPRegKey = AcadmRegKey.OpenSubKey(@"Profiles\<<ACADMPP>>\Mcad");
            object versionObj = McadPPRegKey.GetValue("Version");
            AcadmRegKey.Close();
            McadPPRegKey.Close();

            if (versionObj == null)
            {
                return "";
            }
            else
            {
                return versionObj.ToString();
            }
        }
    }
}
