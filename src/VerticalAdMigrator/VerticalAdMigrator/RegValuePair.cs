/*
 * Holds one registry value's name, data and type, together with a collection of related file
 * names. Both constructors go through the parameterless one, so Files is never null.
 */
using System;
using System.Collections.Specialized;

namespace VerticalAdMigrator
{
    /// <summary>
    /// A registry value name with its value, value type and related files.
    /// </summary>
    class RegValuePair
    {
        internal RegValuePair()
        {
            Files = new StringCollection();
        }

        public RegValuePair(string name, object value, RegItem.ValType valueType)
            : this()
        {
            Name = name;
            Value = value;
            ValueType = valueType;
        }

        public string Name
        {
            get;
            // The setters are internal, so only code in this assembly can change the name, value
            // and type after construction.
            internal set;
        }

        public object Value
        {
            get;
            internal set;
        }

        public RegItem.ValType ValueType
        {
            get;
            internal set;
        }

        public StringCollection Files
        {
            get;
            private set;
        }
    }
}
