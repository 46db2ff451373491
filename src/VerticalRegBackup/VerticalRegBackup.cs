namespace VerticalRegBackup
{
	using System;
	using Microsoft.Win32;
	using System.Collections.Generic;

	/*
	 * RegItem is data item which is 
	 * used to hold Registry name and values
	 */
	public class RegItem
	{
		public RegItem() 
		{
			m_strName = "";
			m_dictValue = new Dictionary<string, object>();
			m_strPath = "";
		}

		public string m_strName { get; set; }

		public Dictionary<string, object> m_dictValue { get; set; }	// Values: strValueName, valueData

		public string m_strPath { get; set; } // here, path based on HKCU
	}

	/*
	 * RegItemNode
	 * is tree node class, 
	 * which is combined of m_data(RegItem/this is variable part) 
	 * and parent, child, leftsibling and rightsibling(this is fixed part)
	 */
	public class RegItemNode
	{
		public RegItemNode()
		{
			m_parent = null;
			m_child = null;
			m_rightSibling = null;
			m_leftSibling = null;
			m_data = null;
		}

		public RegItemNode m_parent {get; set;}
		public RegItemNode m_child {get; set;}
		public RegItemNode m_rightSibling {get; set;}
		public RegItemNode m_leftSibling {get; set;}
		public RegItem m_data {get; set;}

		public void InsertSibling(RegItemNode sibling)
		{
			RegItemNode sib = this;
			while(sib.m_rightSibling!=null)
			{
				sib = sib.m_rightSibling;
			}

			// Appends after the last node of the chain starting at this node and gives it this
			// node's parent, so calling it on a first child keeps parents consistent.
			sib.m_rightSibling = sibling;
			sibling.m_leftSibling = sib;
			sibling.m_rightSibling = null;

			sibling.m_parent = this.m_parent;
		}

		public void InsertChild(RegItemNode child)
		{
			if(m_child==null)
			{
				m_child = child;
				child.m_parent = this;
				child.m_leftSibling = null;
				child.m_rightSibling = null;
			}
			else
			{
				// A later child gets its parent through InsertSibling from the first child.
				m_child.InsertSibling(child);
			}
		}

		/// <summary>
		/// child must already be a child of this node. It is fully detached so it can be
		/// reinserted.
		/// </summary>
		public void RemoveChild(RegItemNode child)
		{
			if(child.m_leftSibling==null) 
			{
				// 1. child is the first node--> remove first sibling
				m_child = child.m_rightSibling;
				if(m_child!=null)
				{
					m_child.m_leftSibling = null;
				}
				child.m_rightSibling = null;
				child.m_parent = null;
			}
			else
			{
				// 2. child isn't the first node--> remove node
				child.m_leftSibling.m_rightSibling = child.m_rightSibling;
				if(child.m_rightSibling!=null)
				{
					child.m_rightSibling.m_leftSibling = child.m_leftSibling;
				}
				child.m_leftSibling = null;
				child.m_rightSibling = null;
				child.m_parent = null;
			}
		}
	}

	/*
	 * RegItemTree
	 * tree use RegItemNode as Node
	 * start node is for building other node tree
	 */
	public class RegItemTree
	{
		/// <summary>
		/// The start node holds no data; the real roots are its children, which is why IsValid
		/// needs at least one.
		/// </summary>
		protected RegItemNode m_start;

		public RegItemTree()
		{
			m_start = new RegItemNode();
		}

		public void ClearTree()
		{
			m_start = new RegItemNode();
		}

		public RegItemNode GetStartNode()
		{
			return m_start;
		}

		public bool IsValid()
		{
			if (m_start == null || m_start.m_child == null)
				return false;

			return true;
		}
	}

	/*
	 * RegItemTreeIterator is used to iterator RegItemTree
	 */
	public class RegItemTreeIterator
	{
		private RegItemTree m_tree;
		private RegItemNode m_current = null;
		private List<RegItemNode> m_stackCurrent = null;  //Use for recursive call

		public RegItemTreeIterator(RegItemTree tree)
		{
			m_tree = tree;
			m_current = null;
			m_stackCurrent = null;
		}

		/// <summary>
		/// Must run before PushTraverseLoc, which uses the stack created here.
		/// </summary>
		public bool InitIterator()
		{
			if (m_tree == null)
				return false;

			m_stackCurrent = new List<RegItemNode>();
			m_current = m_tree.GetStartNode();
			return true;
		}

		public RegItem GetCurrentItem()
		{
			if (m_current == null)
				return null;

			return m_current.m_data;
		}

		public void InsertCurrentChild(RegItem childItem)
		{
			RegItemNode childNode = new RegItemNode();
			childNode.m_data = childItem;
			m_current.InsertChild(childNode);
		}

		//Child Direct Relationship
		public bool NextChild()
		{
			// NextChild and NextSibling move even when the target is null, leaving the iterator
			// invalid until PopTraverseLoc.
			m_current = m_current.m_child;
			return m_current != null;
		}

		//Sibling Direct Relationship
		public bool NextSibling()
		{
			m_current = m_current.m_rightSibling;
			return m_current != null;
		}
	
		public bool IsCurrentValid()
		{
			return m_current != null;
		}

		public bool HasChild()
		{
			return (m_current.m_child!=null);	
		}

		public bool HasSiblingAfter()
		{
			return (m_current.m_rightSibling!=null);
		}

		public void PushTraverseLoc()
		{
			m_stackCurrent.Add(m_current);	
		}

		public void PopTraverseLoc()
		{
			m_current = m_stackCurrent[m_stackCurrent.Count-1];
			m_stackCurrent.RemoveAt(m_stackCurrent.Count-1);
		}
	}

	/*
	 * VerticalRegKeyBackup
	 * is used to backup catalog registry
	 */
	public class VerticalRegKeyBackup
	{
		RegItemTree m_tree = null;
		RegItemTreeIterator m_treeIterator = null;

		public VerticalRegKeyBackup()
		{
			m_tree = null;
			m_treeIterator = null;
		}

		public bool IsBackupValid()
		{
			return m_tree != null && m_tree.IsValid();
		}

		public void CreateBackupRegTree(RegistryKey RegKey)
		{
			//Initialize
			m_tree = new RegItemTree();
			m_treeIterator = new RegItemTreeIterator(m_tree);
			m_treeIterator.InitIterator();
			CreateBackupRegTreeRecursive(RegKey);
		}

		protected void CreateBackupRegTreeRecursive(RegistryKey RegKey)
		{
			RegItem item = new RegItem();
			//record path info
			item.m_strName = RegKey.Name;
			string strPath = RegKey.Name;
			// Paths are stored relative to HKEY_CURRENT_USER because restore recreates every key
			// under Registry.CurrentUser. A key from another hive keeps its full name.
			string strPreFix = Registry.CurrentUser.ToString();
			int prefixLoc = strPath.IndexOf(strPreFix, StringComparison.Ordinal);
			if (prefixLoc == 0)
			{
				//found HKEY_CURRENT_USER in path
				strPath = strPath.Substring(strPreFix.Length);
				strPath = strPath.TrimStart('\\');
			}
			item.m_strPath = strPath;

			//record key-value
			string[] strValueList = RegKey.GetValueNames();
			if (strValueList != null)
			{
				foreach (string strValue in strValueList)
				{
					object valueData = RegKey.GetValue(strValue);
					item.m_dictValue.Add(strValue, valueData);
				}
			}

			//Insert Child
			m_treeIterator.InsertCurrentChild(item);

			//Get sub folders and their sub fodlers to be recursive
			string[] strFolderNameList = RegKey.GetSubKeyNames();
			if (strFolderNameList != null)
			{
				foreach (string strFolder in strFolderNameList)
				{
					using RegistryKey tempKey = RegKey.OpenSubKey(strFolder);
					
					//Relationship changed: down to the child just inserted, the last one
					m_treeIterator.PushTraverseLoc();
					// The item just inserted is the last child of the current node. Descending to
					// it makes each subkey its child, and popping returns to the parent for the
					// next subkey.
					m_treeIterator.NextChild();
					while (m_treeIterator.HasSiblingAfter())
						m_treeIterator.NextSibling();
					CreateBackupRegTreeRecursive(tempKey);
					m_treeIterator.PopTraverseLoc();
				}
			}
		}

		public void RestoreCatalogRegistryFromBackupTree(RegistryKey RegKey)
		{
			if (m_tree == null || m_tree.GetStartNode() == null)
				return;
			m_treeIterator = new RegItemTreeIterator(m_tree);
			m_treeIterator.InitIterator();
			// Starts at the first real root, since the start node itself creates no key.
			m_treeIterator.NextChild();

			//Root won't create any key, iterate its siblings
			while (m_treeIterator.IsCurrentValid())
			{
				RestoreCatalogRegistryFromBackupTreeRecursive(RegKey);
				m_treeIterator.NextSibling();
			}
		}

		protected void RestoreCatalogRegistryFromBackupTreeRecursive(RegistryKey RegKeyParent)
		{
			RegItem item = m_treeIterator.GetCurrentItem();
			//Restore Key(frist create key if not exist)
			using RegistryKey tempKey = Registry.CurrentUser.CreateSubKey(item.m_strPath);

			//Restore Values
			if (item.m_dictValue.Keys != null)
			{
				foreach (string strValueName in item.m_dictValue.Keys)
				{
					object valueData = item.m_dictValue[strValueName];
					// SetValue without a kind stores a long as a string, so 64-bit values are
					// written back as QWord explicitly. Other types use the kind SetValue infers.
					if (valueData is long)
						tempKey.SetValue(strValueName, valueData, RegistryValueKind.QWord);
					else
						tempKey.SetValue(strValueName, valueData);
				}
			}

			//Get Child and its Sibling
			if (m_treeIterator.HasChild())
			{
				// Position is saved at this key so the caller's NextSibling continues from it
				// after the children are restored.
				m_treeIterator.PushTraverseLoc();
				//Child Direct Relationship
				m_treeIterator.NextChild();
				//Recursive process sunfolders
				while (m_treeIterator.IsCurrentValid())
				{
					RestoreCatalogRegistryFromBackupTreeRecursive(tempKey);
					m_treeIterator.NextSibling();
				}
				m_treeIterator.PopTraverseLoc();
			}
		}
	}
}
