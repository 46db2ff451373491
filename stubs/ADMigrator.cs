// Stand-in for the host's Autodesk.AutoCAD.ADMigrator API (the host's assemblies cannot be had):
// its help viewer, and its ribbon migration of a source CUI file into a target CUI file, calling
// the plug-in's overrides the way the host does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.Customization;

namespace Autodesk.AutoCAD.ADMigrator
{
    public static class WebBasedHelp
    {
        /// <summary>No browser here: tells where the help page is.</summary>
        public static void ShowHelp(string helpFile, string helpPage)
        {
            Console.WriteLine("Help: " + helpFile + (string.IsNullOrEmpty(helpPage) ? "" : "#" + helpPage));
        }
    }

    public static class StringExtensions
    {
        public static bool IsEqualNoCase(this string text, string other)
        {
            return string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class RibbonMigrator
    {
        public RibbonMigrator(CustomizationSection sourceCS, CustomizationSection targetCS, IFileLog logger)
        {
            TargetCS = targetCS;
        }

        public RibbonPanelMigrator PanelMigrator { get; set; }
        public RibbonTabMigrator TabMigrator { get; set; }
        public RibbonCTSMigrator CTSMigrator { get; set; }
        public bool PreserveTargetElementID { get; set; }
        private CustomizationSection TargetCS { get; }

        /// <summary>The host's entry: panels first, so that tabs find the IDs their panels got.</summary>
        public void Migrate()
        {
            PanelMigrator?.Migrate();
            TabMigrator?.Migrate();
            CTSMigrator?.Migrate();
            TargetCS.Save();
        }

        protected virtual string GetMappingOldElementID(string sMappedNewId)
        {
            return sMappedNewId;
        }

        protected virtual string GetMappingNewElementID(string sMappedOldId)
        {
            return sMappedOldId;
        }
    }

    /// <summary>
    /// Migrates one kind of ribbon element: each source element is merged into its counterpart in the
    /// target, or added to the target under the ID that GetMappingNewElementID gives.
    /// </summary>
    public abstract class RibbonElementMigrator
    {
        private readonly CustomizationSection targetCS;
        private readonly string collectionName;
        private readonly IFileLog logger;

        protected RibbonElementMigrator(CustomizationSection sourceCS, CustomizationSection targetCS, Dictionary<string, string> uidMap, IFileLog logger, string collectionName)
        {
            SourceCS = sourceCS;
            this.targetCS = targetCS;
            UidMap = uidMap;
            this.logger = logger;
            this.collectionName = collectionName;
        }

        public CustomizationSection SourceCS { get; }
        public bool PreserveTargetElementID { get; set; }
        public bool RetainRevision { get; set; }

        /// <summary>Source element ID to the ID it has in the target, shared by the panel and tab migrators.</summary>
        protected Dictionary<string, string> UidMap { get; }

        public void Migrate()
        {
            CustomizationCollection target = targetCS.GetCollection(collectionName);
            foreach (RibbonItem source in SourceCS.GetCollection(collectionName).Items)
            {
                string id = MigrateElement(source, FindItemInTarget(source.ElementID), target);
                if (UidMap != null)
                    UidMap[source.ElementID] = id;
                logger?.Log(collectionName + ": " + source.ElementID + " -> " + id);
            }
        }

        /// <summary>Merges source into found, or adds it to container when nothing was found; gives the ID it ends under.</summary>
        protected string MigrateElement(CustomizationElement source, CustomizationElement found, CustomizationCollection container)
        {
            string id = (found != null && PreserveTargetElementID) ? found.ElementID : GetMappingNewElementID(source.ElementID);
            if (found == null)
            {
                found = container.AddCopyOf(source);
            }
            else
            {
                string revision = found.Node.GetAttribute("Revision");
                found.Node.RemoveAllAttributes();
                foreach (XmlAttribute attribute in source.Node.Attributes)
                    found.Node.SetAttribute(attribute.Name, attribute.Value);
                if (RetainRevision && revision.Length > 0)
                    found.Node.SetAttribute("Revision", revision);
            }
            MergeContent(source, found);
            found.ElementID = id;
            return id;
        }

        /// <summary>Gives the target the source element's children.</summary>
        protected virtual void MergeContent(CustomizationElement source, CustomizationElement target)
        {
            target.Node.IsEmpty = true;
            foreach (XmlNode child in source.Node.ChildNodes)
                target.Node.AppendChild(target.Node.OwnerDocument.ImportNode(child, true));
        }

        protected virtual CustomizationElement FindItemInTarget(string elementID)
        {
            return FindIn(targetCS.GetCollection(collectionName), elementID);
        }

        /// <summary>The element of the container whose ID, or the old ID it maps back to, is elementID.</summary>
        protected RibbonItem FindIn(CustomizationCollection container, string elementID)
        {
            return container.Items.FirstOrDefault(item => item.ElementID == elementID || GetMappingOldElementID(item.ElementID) == elementID);
        }

        protected virtual string GetMappingOldElementID(string sMappedNewId)
        {
            return sMappedNewId;
        }

        protected virtual string GetMappingNewElementID(string sMappedOldId)
        {
            return sMappedOldId;
        }
    }

    public class RibbonPanelMigrator : RibbonElementMigrator
    {
        public RibbonPanelMigrator(CustomizationSection sourceCS, CustomizationSection targetCS, Dictionary<string, string> uidMap, IFileLog logger)
            : base(sourceCS, targetCS, uidMap, logger, "RibbonPanels")
        {
        }

        /// <summary>A panel's items are merged one by one; the target's other items stay.</summary>
        protected override void MergeContent(CustomizationElement source, CustomizationElement target)
        {
            var targetItems = new CustomizationCollection(target.Node);
            foreach (RibbonItem item in new CustomizationCollection(source.Node).Items)
                MigrateElement(item, FindItemInTargetContainer(item.ElementID, targetItems), targetItems);
        }

        protected virtual RibbonItem FindItemInTargetContainer(string sourceElementID, CustomizationCollection targetContainer)
        {
            return FindIn(targetContainer, sourceElementID);
        }
    }

    public class RibbonTabMigrator : RibbonElementMigrator
    {
        public RibbonTabMigrator(CustomizationSection sourceCS, CustomizationSection targetCS, Dictionary<string, string> uidMap, IFileLog logger)
            : base(sourceCS, targetCS, uidMap, logger, "RibbonTabs")
        {
        }

        /// <summary>A tab takes the source's panel references, each to the ID its panel got in the target.</summary>
        protected override void MergeContent(CustomizationElement source, CustomizationElement target)
        {
            base.MergeContent(source, target);
            foreach (XmlElement panelRef in target.Node.SelectNodes("PanelRef"))
            {
                if (UidMap.TryGetValue(panelRef.GetAttribute("Panel"), out string panelID))
                    panelRef.SetAttribute("Panel", panelID);
            }
        }
    }

    public class RibbonCTSMigrator : RibbonElementMigrator
    {
        public RibbonCTSMigrator(CustomizationSection sourceCS, CustomizationSection targetCS, IFileLog logger)
            : base(sourceCS, targetCS, null, logger, "ContextualTabStates")
        {
        }
    }
}
