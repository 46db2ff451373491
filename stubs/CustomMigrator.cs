// Stand-in for the migration host's Autodesk.AutoCAD.CustomMigrator API (the host's assemblies
// cannot be had): the members the plug-in calls, doing the plain host work from the registry
// and the files of the installed products.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>The host's log, which the host hands to the migrators it runs.</summary>
    public interface IFileLog
    {
        void Log(string message);
    }

    /// <summary>An installed product: its registry root key, name, release and folders.</summary>
    public class ProductInfo
    {
        public string m_regRootKey;
        public string m_productName;
        public string m_version;
        public Customization.Version Version;
        public EnvVarList EnvVars { get; } = new EnvVarList();

        /// <summary>Releases before R17.0 keep their files in one roamable folder only.</summary>
        public bool IsBeforeRedDeer()
        {
            return Version != Customization.Version.Unknown && Version < Customization.Version.R17_0;
        }
    }

    /// <summary>The product's folders and names, written into settings as %name%.</summary>
    public class EnvVarList
    {
        private readonly Dictionary<string, string> vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void Add(string name, string value, bool overwrite)
        {
            if (overwrite || !vars.ContainsKey(name))
                vars[name] = value ?? "";
        }

        public string Expand(string text)
        {
            foreach (var v in vars)
                text = ReplaceNoCase(text, "%" + v.Key + "%", v.Value);
            return text;
        }

        /// <summary>Writes each value back as its %name%, the longest value first.</summary>
        public string Encode(string text)
        {
            foreach (var v in vars.Where(v => v.Value.Length > 0).OrderByDescending(v => v.Value.Length))
                text = ReplaceNoCase(text, v.Value, "%" + v.Key + "%");
            return text;
        }

        private static string ReplaceNoCase(string text, string oldText, string newText)
        {
            return Regex.Replace(text, Regex.Escape(oldText), newText.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }

    public static class MigUtil
    {
        public static void GetProductInfoFromRegistryString(string regRootKey, ProductInfo productInfo)
        {
            productInfo.m_regRootKey = regRootKey;
            productInfo.m_version = regRootKey.Split('\\').FirstOrDefault(part => Regex.IsMatch(part, @"^R\d+\.\d+$", RegexOptions.IgnoreCase)) ?? "";
            Enum.TryParse(productInfo.m_version.Replace('.', '_'), true, out productInfo.Version);
            productInfo.m_productName = ReadValue(Registry.LocalMachine, regRootKey, "ProductName");
        }

        public static string GetRoamableRootFolder(string regRootKey)
        {
            return ReadValue(Registry.CurrentUser, regRootKey, "RoamableRootFolder");
        }

        public static string GetLocalRootFolder(string regRootKey)
        {
            return ReadValue(Registry.CurrentUser, regRootKey, "LocalRootFolder");
        }

        public static string GetAllUsersFolder(string regRootKey)
        {
            return ReadValue(Registry.CurrentUser, regRootKey, "AllUsersFolder");
        }

        public static string GetAppInstallDir(string regRootKey)
        {
            return ReadValue(Registry.LocalMachine, regRootKey, "AcadLocation");
        }

        public static string GetTempFolder()
        {
            return Path.GetTempPath();
        }

        public static string StripWOWFromCURegKey(string regKey)
        {
            return Regex.Replace(regKey, @"Wow6432Node\\", "", RegexOptions.IgnoreCase);
        }

        public static bool Verify(bool condition)
        {
            return condition;
        }

        private static string ReadValue(RegistryKey hive, string regRootKey, string valueName)
        {
            using (RegistryKey key = hive.OpenSubKey(StripWOWFromCURegKey(regRootKey)))
                return key?.GetValue(valueName)?.ToString() ?? "";
        }
    }

    /// <summary>
    /// The running product's install folder: the setting ADMIGRATOR_PRODUCT_FOLDER, else the host's own folder.
    /// </summary>
    public static class IdentityIniParser
    {
        internal static string ProductFolder
        {
            get { return Environment.GetEnvironmentVariable("ADMIGRATOR_PRODUCT_FOLDER") ?? AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string getIdentityIniPath()
        {
            return Path.Combine(ProductFolder, "identity.ini");
        }
    }

    public class ProductSpecificFilePaths
    {
        public static ProductSpecificFilePaths Instance { get; } = new ProductSpecificFilePaths();

        public string GetProductSpecificFilePath(string fileName)
        {
            return Path.Combine(IdentityIniParser.ProductFolder, fileName);
        }
    }
}
