using System.Collections.Generic;

namespace VerticalAdMigrator
{
    public class RegItemTreeIterator
    {
        private RegItemTree m_tree;
        private RegItemNode m_current;
        /// <summary>
        /// Used as a stack and stays null until InitIterator runs. Push and Pop need that call
        /// first.
        /// </summary>
        private List<RegItemNode> m_stackCurrent;

        public RegItemTreeIterator(RegItemTree tree)
        {
            m_tree = tree;
            m_current = null;
            m_stackCurrent = null;
        }

        // this function re-initializs the tree
        public bool InitIterator()
        {
            if (m_tree == null)
                return false;

            // create vectir of nodes
            m_stackCurrent = new List<RegItemNode>();
            m_current = m_tree.GetStartNode();
            return true;
        }

        /////////////////////////////////////////////////////////////////////////////
        // this function returns the item at the current position
        public RegItem GetCurrentItem()
        {
            // Null at the sentinel, which has no data, and past the end of a row.
            if (m_current == null)
                return null;

            return m_current.m_data;
        }

        /////////////////////////////////////////////////////////////////////////////
        // this function inserts a child with the argument item
        public void InsertCurrentChild(RegItem childItem)
        {
            RegItemNode newNode = new RegItemNode();
            newNode.m_data = childItem;
            m_current.InsertChild(newNode);
        }

        /////////////////////////////////////////////////////////////////////////////
        // this function moves the position to the child
        public bool NextChild()
        {
            // NextChild and NextSibling need a valid position. After either returns false, the
            // position is null and only IsCurrentValid and GetCurrentItem can be called.
            m_current = m_current.m_child;
            return (m_current != null);
        }

        /////////////////////////////////////////////////////////////////////////////
        // this function moves the position to the sibling
        public bool NextSibling()
        {
            m_current = m_current.m_rightSibling;
            return (m_current != null);
        }

        /////////////////////////////////////////////////////////////////////////////
        // this function is useful for iteration loops
        // this function is used to see if the current position is a valid one
        public bool IsCurrentValid()
        {
            return (m_current != null);
        }

        /////////////////////////////////////////////////////////////////////////////
        // this function is used to see if the current position has a child
        public bool HasChild()
        {
            // Like HasSiblingAfter, this needs a non-null position.
            return (m_current.m_child != null);
        }

        /////////////////////////////////////////////////////////////////////////////
        // this function is used to see if the current position has a sibling
        // after itself, so you can differentiate between the last and non-last sibling
        // cases
        public bool HasSiblingAfter()
        {
            return (m_current.m_rightSibling != null);
        }

        /////////////////////////////////////////////////////////////////////////////
        // this function places the current traverse position on a stack 
        // so that it can be popped off when needed
        public void PushTraverseLoc()
        {
            m_stackCurrent.Add(m_current);
        }

        /////////////////////////////////////////////////////////////////////////////
        // this function pops the traverse positions
        public void PopTraverseLoc()
        {
            // Each pop must pair with an earlier push. Popping an empty stack throws.
            m_current = m_stackCurrent[m_stackCurrent.Count - 1];
            m_stackCurrent.RemoveAt(m_stackCurrent.Count-1);
        }
    }
}
