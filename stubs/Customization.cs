// Stand-in for the host's Autodesk.AutoCAD.Customization API (the host's assemblies cannot be had):
// a CUI file in a plain XML form of the stand-in's own, with its ribbon panels and their items,
// ribbon tabs and contextual tab states, each element keyed by its UID attribute:
//   <CustomizationSection>
//     <RibbonPanels><RibbonPanel UID="" Name="" Revision=""><RibbonItem UID="" Name=""/></RibbonPanel></RibbonPanels>
//     <RibbonTabs><RibbonTab UID="" Name=""><PanelRef Panel="panel UID"/></RibbonTab></RibbonTabs>
//     <ContextualTabStates><ContextualTabState UID="" Name=""/></ContextualTabStates>
//   </CustomizationSection>
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Autodesk.AutoCAD.Customization
{
    /// <summary>The releases the stand-in knows, in their order.</summary>
    public enum Version
    {
        Unknown = 0,
        R17_0 = 170, R17_1 = 171, R17_2 = 172,
        R18_0 = 180, R18_1 = 181, R18_2 = 182,
        R19_0 = 190, R19_1 = 191,
        R20_0 = 200, R20_1 = 201,
        R21_0 = 210, R22_0 = 220,
        R23_0 = 230, R23_1 = 231,
        R24_0 = 240, R24_1 = 241, R24_2 = 242, R24_3 = 243,
        R25_0 = 250, R25_1 = 251
    }

    public class CustomizationSection
    {
        private readonly XmlDocument document = new XmlDocument();

        public CustomizationSection(string cuiFileName)
        {
            CUIFileName = cuiFileName;
            using (FileStream file = File.OpenRead(cuiFileName))
                document.Load(file);
        }

        public string CUIFileName { get; }

        public string CUIFileBaseName
        {
            get { return Path.GetFileNameWithoutExtension(CUIFileName); }
        }

        public void Save()
        {
            document.Save(CUIFileName);
        }

        /// <summary>The elements of one kind (RibbonPanels, RibbonTabs, ContextualTabStates).</summary>
        internal CustomizationCollection GetCollection(string name)
        {
            XmlElement container = document.DocumentElement[name] ?? (XmlElement)document.DocumentElement.AppendChild(document.CreateElement(name));
            return new CustomizationCollection(container);
        }
    }

    public class CustomizationElement
    {
        internal CustomizationElement(XmlElement node)
        {
            Node = node;
        }

        internal XmlElement Node { get; }

        internal string ElementID
        {
            get { return Node.GetAttribute("UID"); }
            set { Node.SetAttribute("UID", value); }
        }
    }

    public class RibbonItem : CustomizationElement
    {
        internal RibbonItem(XmlElement node) : base(node)
        {
        }
    }

    /// <summary>The child elements of a container: a kind of ribbon element, or a panel's items.</summary>
    public class CustomizationCollection
    {
        internal CustomizationCollection(XmlElement container)
        {
            Container = container;
        }

        internal XmlElement Container { get; }

        internal IEnumerable<RibbonItem> Items
        {
            get { return Container.ChildNodes.OfType<XmlElement>().Select(node => new RibbonItem(node)).ToList(); }
        }

        /// <summary>Adds a copy of an element of another CUI file, with its attributes only.</summary>
        internal RibbonItem AddCopyOf(CustomizationElement element)
        {
            XmlNode copy = Container.OwnerDocument.ImportNode(element.Node, false);
            return new RibbonItem((XmlElement)Container.AppendChild(copy));
        }
    }
}
