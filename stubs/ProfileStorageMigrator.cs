// Stand-in for the host's profile storage migration (Autodesk.AutoCAD.CustomMigrator; the host's
// assemblies cannot be had). A profile's storage is the XML file
// <RoamableRootFolder>Support/Profiles/<profile>/Profile.aws of each product, in a plain form of
// the stand-in's own: <StorageRoot> holding ToolPaletteScheme, AuthorPaletteScheme, Properties,
// StartUpInfo and <AcApData> (with ToolsInfo).
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace Autodesk.AutoCAD.CustomMigrator
{
    public class ProfileStorageMigrator
    {
        private readonly string srcRegRootKey, dstRegRootKey, profileName;

        public ProfileStorageMigrator(IFileLog logger, string srcRegRootKey, string dstRegRootKey, string profileName)
        {
            this.srcRegRootKey = srcRegRootKey;
            this.dstRegRootKey = dstRegRootKey;
            this.profileName = profileName;
            LogHelper = new LogHelper(logger);
        }

        /// <summary>The host's options.</summary>
        public bool ShouldMigrateProperties { get; set; } = true;
        public bool ShouldMigrateToolPaletteGroups { get; set; } = true;

        protected ProfileStorageParser SrcParser { get; private set; }
        protected ProfileStorageParser DstParser { get; private set; }
        protected LogHelper LogHelper { get; }

        /// <summary>The host's entry: migrates the source profile storage into the target's and saves it.</summary>
        public void Migrate()
        {
            string srcFile = GetProfileStorage(srcRegRootKey);
            string dstFile = GetProfileStorage(dstRegRootKey);
            if (srcFile == null || dstFile == null)
            {
                LogHelper.LogMessage("Profile storage of " + profileName + " not found, skip migrate");
                return;
            }
            SrcParser = new ProfileStorageParser(srcFile);
            DstParser = new ProfileStorageParser(dstFile);
            MigrationImpl();
            DstParser.XmlDoc.Save(dstFile);
        }

        protected virtual void MigrationImpl()
        {
            if (ShouldMigrateProperties)
            {
                MigrateProperties();
                MigrateStartUpInfo();
            }
        }

        protected void MigrateProperties()
        {
            MigrateSection("Properties");
        }

        protected void MigrateStartUpInfo()
        {
            MigrateSection("StartUpInfo");
        }

        private void MigrateSection(string name)
        {
            XmlNode src = SrcParser.StorageRootSection?.SelectSingleNode(name);
            XmlNode dstRoot = DstParser.StorageRootSection;
            if (src == null || dstRoot == null)
                return;
            XmlNode copy = DstParser.XmlDoc.ImportNode(src, true);
            XmlNode dst = dstRoot.SelectSingleNode(name);
            if (dst == null)
                dstRoot.AppendChild(copy);
            else
                dstRoot.ReplaceChild(copy, dst);
        }

        /// <summary>The profile's storage file; the profile folder is found ignoring case, as on Windows.</summary>
        private string GetProfileStorage(string regRootKey)
        {
            string profilesFolder = Path.Combine(MigUtil.GetRoamableRootFolder(regRootKey), "Support", "Profiles");
            if (!Directory.Exists(profilesFolder))
                return null;
            string profileFolder = Directory.GetDirectories(profilesFolder)
                .FirstOrDefault(folder => string.Equals(Path.GetFileName(folder), profileName, StringComparison.OrdinalIgnoreCase));
            string file = profileFolder == null ? null : Path.Combine(profileFolder, "Profile.aws");
            return File.Exists(file) ? file : null;
        }
    }

    public class ProfileStorageParser
    {
        public ProfileStorageParser(string fileName)
        {
            XmlDoc.Load(fileName);
        }

        public XmlDocument XmlDoc { get; } = new XmlDocument();

        public XmlNode StorageRootSection
        {
            get { return XmlDoc.SelectSingleNode("/StorageRoot"); }
        }

        public XmlNode AcApDataSection
        {
            get { return StorageRootSection?.SelectSingleNode("AcApData"); }
        }

        /// <summary>The AcApData section, made under StorageRoot when it has none.</summary>
        public XmlNode GetAcApDataSection()
        {
            return AcApDataSection ?? StorageRootSection?.AppendChild(XmlDoc.CreateElement("AcApData"));
        }
    }

    /// <summary>Writes the migrator's messages to the host's log.</summary>
    public class LogHelper
    {
        private readonly IFileLog logger;

        internal LogHelper(IFileLog logger)
        {
            this.logger = logger;
        }

        public void LogMessage(string message)
        {
            logger?.Log(message);
        }
    }
}
