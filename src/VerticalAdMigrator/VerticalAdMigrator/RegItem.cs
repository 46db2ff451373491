using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.CustomMigrator;

namespace VerticalAdMigrator
{
    /// <summary>
    /// Import the registy from a 2010 product.
    /// </summary>
    class RegItem
    {
        /// <summary>
        /// Value kind of a RegValuePair. None means no type was set.
        /// </summary>
        public enum ValType { None, StringVal, DWord, Binary };

        /// <summary>
        /// The lists start empty and are never null. KeyPath can only be set inside this class.
        /// </summary>
        public RegItem()
        {
            KeyPath = "";
            ValueNameValPairs = new List<RegValuePair>();
            ChildKeys = new List<RegItem>();
        }

        /// <summary>
        /// The full path to the registry key.
        /// </summary>
        public string KeyPath
        {
            get;
            private set;
        }

        public List<RegValuePair> ValueNameValPairs
        {
            get;
            private set;
        }

        public List<RegItem> ChildKeys
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the registry root key (HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE, etc).
        /// </summary>
        /// <value>The reg root key path.</value>
        public string RegRootKeyPath
        {
            // Derived from KeyPath on every read, so it always matches the current KeyPath.
            get
            {
                return MigUtil.GetRootRegFromStr(KeyPath);
            }
        }

        /// <summary>
        /// Returns the full path to the key, past the initial root key.
        /// </summary>
        /// <value>The key path.</value>
        public string KeyPathNoRoot
        {
            get
            {
                return MigUtil.GetKeyOnlyFromStr(KeyPath);
            }
        }
    }
}
