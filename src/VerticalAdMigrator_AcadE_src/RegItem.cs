/*
 * Holds one registry key's path, its backup path and the values captured from it, and writes those
 * values to the backup location. Values arrive one at a time: SetCurrentValue classifies a value
 * into the current-value fields, then AddCurrentValueToValueCollection appends it, so the two
 * calls must be paired in that order for each value. BackupItemInRegistry then creates the key
 * named by BackupNodeName and copies the collected values into it.
 */
using System;
using Microsoft.Win32;

namespace VerticalAdMigrator
{
    public class RegItem
    {
        public enum Type
        {
            SubNode,
            Value
        };

        public enum ValType
        {
            Unknown,
            String,
            DWord,
            Binary
        };

        // private data members
        private RegValuePairCollection _values;

        // public data members
        public string BackupNodeName;
        /// <summary>
        /// Scratch state describing the value being added; each SetCurrentValue call overwrites it.
        /// </summary>
        public string currentValueName;
        public bool rootProfileNode;
        public RegItem.Type eType;
        public RegItem.ValType CurrentValType;
        public string StringVal;
        public int DWordVal;
        public byte[] ArrayVal;

        /// <summary>
        /// The collection is created here, so Values is never null for items built through this
        /// constructor.
        /// </summary>
        public RegItem()
        {
            m_strName = "";
            _values = new RegValuePairCollection();
            m_strPath = "";
        }

        public String m_strName
        {
            set;
            get;
        }

        internal RegValuePairCollection Values
        {
            get { return _values; }
        }

        public String m_strPath
        {
            set;
            get;
        }

        // this function is used generically to set the current item
        public void SetCurrentValue(string valueName, object value)
        {
            currentValueName = valueName;
            eType = RegItem.Type.Value;
            CurrentValType = RegItem.ValType.Unknown;

            // Matches runtime types exactly: Int32 becomes DWord, String becomes String and byte[]
            // becomes Binary. Any other type leaves the value Unknown, which
            // AddCurrentValueToValueCollection ignores. Earlier StringVal, DWordVal or ArrayVal
            // contents are not cleared.
            if (value.GetType() == typeof(System.Int32))
            {
                CurrentValType = RegItem.ValType.DWord;
                DWordVal = ((System.Int32)value);
            }
            else if (value.GetType() == typeof(System.String))
            {
                CurrentValType = RegItem.ValType.String;
                StringVal = ((System.String)value);
            }
            else if (value.GetType() == typeof(System.Byte[]))
            {
                CurrentValType = RegItem.ValType.Binary;
                ArrayVal = ((System.Byte[])value);
            }
        }

        // this functions is used by the client to save away the currently set data
        public void AddCurrentValueToValueCollection()
        {
            try
            {
                // Only the payload field matching CurrentValType is stored with the name; an
                // Unknown value adds nothing.
                if (CurrentValType == ValType.String)
                {
                    _values.Add(new RegValuePair(currentValueName, StringVal, CurrentValType));
                }
                else if (CurrentValType == ValType.DWord)
                {
                    _values.Add(new RegValuePair(currentValueName, DWordVal, CurrentValType));
                }
                else if (CurrentValType == ValType.Binary)
                {
                    _values.Add(new RegValuePair(currentValueName, ArrayVal, CurrentValType));
                }
            }
            catch (System.SystemException e)
            {
                string strError = string.Format("User does not have proper permission to write to this key. But they should because it is in HKCU. Name:{0} Msg:{1}",
                                 currentValueName, e.Message);
               
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        internal bool CreateDestinationEntry()
        {
            // safety
            if (BackupNodeName == null)
                return false;
            // we have a valid destination, so lets make sure there is a registry entry
            RegistryKey DstKey = Registry.CurrentUser.CreateSubKey(BackupNodeName);

            // False when BackupNodeName is null or the key could not be created, and
            // BackupItemInRegistry then writes nothing.
            if (DstKey != null)
            {
                DstKey.Close();
                return true;
            }
            return false;
        }

        /////////////////////////////////////////////////////////////////////////////
        internal void DeleteDestinationEntry()
        {
            // safety
            if (BackupNodeName == null)
                return;

            RegistryKey KeyToDelete = Registry.CurrentUser;

            try
            {
                // Opens first so that an absent backup key is skipped without throwing. Other
                // system exceptions are logged when a logger exists.
                using (RegistryKey existingKey = KeyToDelete.OpenSubKey(BackupNodeName))
                    if (existingKey != null)
                        KeyToDelete.DeleteSubKeyTree(BackupNodeName);
            }
            catch (System.ArgumentException) { }  // don't worry about handling this exception
            catch (System.SystemException e)
            {
                string strError = string.Format("User does not have proper permission to write to this key. But they should because it is in HKCU. Name:{0} Msg:{1}",
                                BackupNodeName, e.Message);
                VertAdMigrator.logger?.LogXMLElement(AmLogOperation.Error, AmLogCategory.Delete, strError);
            }
        }

        /////////////////////////////////////////////////////////////////////////////
        internal void BackupItemInRegistry()
        {
            // Values must already be collected, because only the collection's contents are
            // written. The key is created first so the writable open that follows finds it.
            if (CreateDestinationEntry())
            {
                using RegistryKey SubKey = Registry.CurrentUser.OpenSubKey(BackupNodeName, true);
                // just copy all the values over
                foreach (RegValuePair e in Values)
                    SubKey.SetValue(e.Name, e.Value);
            }
        }
    };
}
