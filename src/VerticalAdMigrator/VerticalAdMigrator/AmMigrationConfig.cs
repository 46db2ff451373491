/*
 * Reads the migration rules XML for a source and destination product and turns it into a list of
 * registry rules and a list of file rules. The constructor must run loadConfig before
 * prepareRegRules and prepareFileRules, because both query the shared xmlDoc. A load failure shows
 * a message and leaves an empty document, which yields empty rule lists. Rule paths and default
 * values are expanded through the products' EnvVars. The source product is used only for copy
 * source folders not marked dest; the destination product is used for everything else. Callers
 * read the results through RegRules and FileRules.
 */
using System;
using System.Xml;
using Autodesk.AutoCAD.CustomMigrator;
using System.Collections;
using System.Windows.Forms;

namespace VerticalAdMigrator
{
    class AmMigrationConfig
    {
        public AmMigrationConfig(ProductInfo srcProductInfo, ProductInfo destProductInfo)
        {
            this.srcProductInfo = srcProductInfo;
            this.destProductInfo = destProductInfo;
            loadConfig();
            prepareRegRules();
            prepareFileRules();
        }

        /// <summary>
        /// Get RegRules defined in config XML
        /// There are two types actions for a regkey. One is actioned on whole regkey, the other is actioned on one valueName only.
        /// </summary>
        public ArrayList RegRules
        {
            // Contains only AmMigRegRule objects, in the order their RegRule elements appear in
            // the XML.
            get
            {
                return regRules;
            }
        }

        public ArrayList FileRules
        {
            // Mixes AmMigFileCopyRule and AmMigFileDeleteRule objects in XML order. Each one can
            // be run through its migrate() override without checking its type.
            get
            {
                return fileRules;
            }
        }
		
		private void loadConfig()
        {
            string pathConfigXmlFile = ProductSpecificFilePaths.Instance.GetProductSpecificFilePath(CONFIG_XML_FILE);
            xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(pathConfigXmlFile);
            }
            catch (Exception exp)
            {
                // Only a message is shown. xmlDoc stays a new, empty XmlDocument, so the rule
                // queries that follow find no nodes.
                MessageBox.Show(exp.Message);
            }
        }

        private void prepareRegRules()
        {
            regRules = new ArrayList();
            // Selects Migration/Rules/RegRule from the document root. The element names that
            // follow are looked up inside each RegRule.
            XmlNodeList rules = xmlDoc.SelectNodes(xRegRulesQuery);
            for (int i = 0; i < rules.Count; i++)
            {
                XmlNode rule = rules[i];
                XmlNode regKeyNode = rule.SelectSingleNode(xRegKeyQuery);
                XmlNode actionNode = rule.SelectSingleNode(xRegActionQuery);
                // A RegRule without a RegKey or an Action element is dropped without any message.
                if (regKeyNode != null && actionNode != null)
                {
                    AmMigRegRule theRule = new AmMigRegRule();
                    theRule.regKey = regKeyNode.InnerText;
                    // The action text must match one of the four names exactly, case included.
                    // Anything else becomes AmMigRegAction.None.
                    theRule.action = getActionFromStr(actionNode.InnerText);

                    //RegActionles are divided into recursive, non-recursive, and one value actions.
                    XmlNode valueNameNode = rule.SelectSingleNode(xValueNameQuery);
                    if (valueNameNode != null)    //one value action
                    {
                        theRule.valueName = valueNameNode.InnerText;
                        XmlNode defaultValNode = rule.SelectSingleNode(xDefaultValQuery);
                        // The default value is set only when a DefaultValue element exists and
                        // destination info was supplied. Otherwise defaultVal keeps its initial
                        // "".
                        if (defaultValNode != null && destProductInfo is not null)
                        {
                            theRule.defaultVal = destProductInfo.EnvVars.Expand(defaultValNode.InnerText);
                        }
                        theRule.actionStyle = AmMigActionStyle.One;
                    }
                    else
                    {
                        // The recursive flag sits on the Action element, for example <Action
                        // recursive="1">. Only the exact text "1" selects Recursive.
                        XmlAttribute recursiveAttr = actionNode.Attributes[xRecursiveAttrName];
                        if (recursiveAttr != null && recursiveAttr.Value.Equals("1"))  //recursive style
                        {
                            theRule.actionStyle = AmMigActionStyle.Recursive;
                        }
                        else    //all style
                        {
                            theRule.actionStyle = AmMigActionStyle.All;
                        }
                    }
                    regRules.Add(theRule);
                }
            }
        }

        private void prepareFileRules()
        {
            fileRules = new ArrayList();
            XmlNodeList rules = xmlDoc.SelectNodes(xFileRuleQuery);
            for (int i = 0; i < rules.Count; i++)
            {
                XmlNode rule = rules[i];

                //File rules are divided into copy, delete, and possiblely more types.
                if (rule.SelectSingleNode(xFileCopyQuery) != null)
                {
                    // When a FileRule has both a Copy and a Delete child, only Copy is used. Only
                    // the first Copy or Delete child is read.
                    AmMigFileCopyRule theFileCopyRule = constructFileCopyRule(rule.SelectSingleNode(xFileCopyQuery));
                    // Invalid rules come back as null and are skipped, so the list holds only
                    // usable rules.
                    if (theFileCopyRule != null)
                    {
                        fileRules.Add(theFileCopyRule);
                    }
                }
                else if (rule.SelectSingleNode(xFileDeleteQuery) != null)
                {
                    AmMigFileDeleteRule theFileDeleteRule = constructFileDeleteRule(rule.SelectSingleNode(xFileDeleteQuery));
                    if (theFileDeleteRule != null)
                    {
                        fileRules.Add(theFileDeleteRule);
                    }
                }

            }
        }

        private AmMigFileCopyRule constructFileCopyRule(XmlNode rule)
        {
            XmlNode srcDirPathNode = rule.SelectSingleNode(xFileSrcDirQuery);
            XmlNode destDirPathNode = rule.SelectSingleNode(xFileDestDirQuery);

            // Both folders are required and must be non-empty. Otherwise the whole copy rule is
            // discarded.
            if (srcDirPathNode == null || destDirPathNode == null || srcDirPathNode.InnerText.Equals("") || destDirPathNode.InnerText.Equals(""))
            {
                return null;
            }

            AmMigFileCopyRule theRule = new AmMigFileCopyRule();

            bool bSourceInSrcInstallDir = true;
            XmlAttribute attr = srcDirPathNode.Attributes[xDestAttrName];
            // dest="1" on SrcDir makes the source path expand with the destination product's
            // variables, for copying between two places inside the new installation.
            if (attr != null && attr.Value.Equals("1"))     //this is dest file
            {
                bSourceInSrcInstallDir = false;
            }
            theRule.srcDir = bSourceInSrcInstallDir ? srcProductInfo.EnvVars.Expand(srcDirPathNode.InnerText) : destProductInfo.EnvVars.Expand(srcDirPathNode.InnerText);
            theRule.destDir = destProductInfo.EnvVars.Expand(destDirPathNode.InnerText);

            // overwrite, backup and recursive default to true through the field initializers. Only
            // the exact value "0" turns them off, so "false" or "no" leave them on.
            attr = rule.Attributes[xOverwriteAttrName];
            if (attr != null && attr.Value.Equals("0"))
            {
                theRule.overwrite = false;
            }

            attr = rule.Attributes[xBackupAttrName];
            if (attr != null && attr.Value.Equals("0"))
            {
                theRule.backup = false;
            }

            attr = rule.Attributes[xRecursiveAttrName];
            if (attr != null && attr.Value.Equals("0"))
            {
                theRule.recursive = false;
            }

            XmlNode extsNode = rule.SelectSingleNode(xFileExtsQuery);
            if (extsNode != null && !extsNode.InnerText.Equals(""))
            {
                // Empty pieces are dropped, so "dwg;;dwt" gives {"dwg","dwt"}. With no Extensions
                // text, exts stays null and migrate copies every file.
                theRule.exts = extsNode.InnerText.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            }

            return theRule;
        }

        private AmMigFileDeleteRule constructFileDeleteRule(XmlNode rule)
        {
            XmlNode DirPathNode = rule.SelectSingleNode(xFileDirQuery);
            if (DirPathNode == null || DirPathNode.InnerText.Equals(""))
            {
                return null;
            }

            AmMigFileDeleteRule aRule = new AmMigFileDeleteRule();
            // The delete attribute is read from the Dir element, not from the Delete element. "1"
            // turns the rule into a whole-folder deletion.
            XmlAttribute attr = DirPathNode.Attributes[xDeleteAttrName];
            if (attr != null && attr.Value.Equals("1"))     //delete folder
            {
                aRule.deleteDir = true;
            }

            // Delete rules only ever target paths expanded with the destination product's
            // variables.
            aRule.dir = destProductInfo.EnvVars.Expand(DirPathNode.InnerText);

            // Unlike copy rules, recursive and backup default to false here and are turned on only
            // by the exact value "1".
            attr = rule.Attributes[xRecursiveAttrName];
            if (attr != null && attr.Value.Equals("1"))
            {
                aRule.recursive = true;
            }

            attr = rule.Attributes[xBackupAttrName];
            if (attr != null && attr.Value.Equals("1"))
            {
                aRule.backup = true;
            }

            XmlNode extsNode = rule.SelectSingleNode(xFileExtsQuery);
            if (extsNode != null && !extsNode.InnerText.Equals(""))
            {
                aRule.exts = extsNode.InnerText.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            }

            XmlNode specificNode = rule.SelectSingleNode(xFileSpecificQuery);
            if (specificNode != null && !specificNode.InnerText.Equals(""))
            {
                // When set, specific takes precedence over Extensions in
                // AmMigFileDeleteRule.migrate.
                aRule.specific = specificNode.InnerText;
            }

            return aRule;
        }

        private AmMigRegAction getActionFromStr(string actionStr)
        {
            // Maps the Action text to the enum by exact, case-sensitive comparison.
            if (actionStr.Equals(xActionRetainStr))
            {
                return AmMigRegAction.Retain;
            }
            else if (actionStr.Equals(xActionOverwriteStr))
            {
                return AmMigRegAction.Overwrite;
            }
            else if (actionStr.Equals(xActionMergeStr))
            {
                return AmMigRegAction.Merge;
            }
            else if (actionStr.Equals(xActionDeleteStr))
            {
                return AmMigRegAction.Delete;
            }
            else
            {
                return AmMigRegAction.None;
            }
        }

        private ProductInfo srcProductInfo = null;
        private ProductInfo destProductInfo = null;
        private XmlDocument xmlDoc = null;
        private const string CONFIG_XML_FILE = "AmAdMigrator.xml";
        /// <summary>
        /// The two rule queries start from the document. The other element names are resolved
        /// relative to a RegRule or to a Copy or Delete element.
        /// </summary>
        private static string xRegRulesQuery = "Migration/Rules/RegRule";
        private static string xRegKeyQuery = "RegKey";
        private static string xValueNameQuery = "ValueName";
        private static string xRegActionQuery = "Action";
        private static string xDefaultValQuery = "DefaultValue";
        private static string xFileRuleQuery = "Migration/Rules/FileRule";
        private static string xFileCopyQuery = "Copy";
        private static string xFileSrcDirQuery = "SrcDir";
        private static string xFileDestDirQuery = "DestDir";
        private static string xFileExtsQuery = "Extensions";
        private static string xFileDeleteQuery = "Delete";
        private static string xFileDirQuery = "Dir";
        private static string xFileSpecificQuery = "Specific";
        /// <summary>
        /// The recursive attribute name is shared by the Action element of registry rules and by
        /// the Copy and Delete elements.
        /// </summary>
        private static string xRecursiveAttrName = "recursive";
        private static string xOverwriteAttrName = "overwrite";
        private static string xBackupAttrName = "backup";
        private static string xDeleteAttrName = "delete";
        private static string xDestAttrName = "dest";
        private static string xActionRetainStr = "Retain";
        private static string xActionOverwriteStr = "Overwrite";
        private static string xActionMergeStr = "Merge";
        private static string xActionDeleteStr = "Delete";

        private ArrayList regRules = null;
        private ArrayList fileRules = null;
    }
}
