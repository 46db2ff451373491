/*
 * A node in a first-child and next-sibling tree. Each node links to its parent, its first child
 * and its left and right siblings, and carries one RegItem. InsertChild appends a node to the end
 * of the child list. RemoveChild unlinks a node while keeping the sibling chain and the parent's
 * first-child link consistent.
 */
namespace VerticalAdMigrator
{
    /////////////////////////////////////////////
    // this class defines a node to use in the RegItemTree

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

        public RegItemNode m_parent
        {
            set;
            get;
        }

        public RegItemNode m_child
        {
            set;
            get;
        }

        public RegItemNode m_rightSibling
        {
            set;
            get;
        }

        public RegItemNode m_leftSibling
        {
            set;
            get;
        }

        public RegItem m_data
        {
            set;
            get;
        }

        /// <summary>
        /// Walks to the last sibling, so appending costs one step per existing sibling. The new
        /// node takes this node's parent as its own.
        /// </summary>
        public void InsertSibling(RegItemNode sibling)
        {
            RegItemNode aNode = this;

            while (aNode.m_rightSibling != null)
                aNode = aNode.m_rightSibling;

            aNode.m_rightSibling = sibling;
            sibling.m_leftSibling = aNode;
            sibling.m_rightSibling = null;
            sibling.m_parent = m_parent;
        }

        /// <summary>
        /// A first child is linked directly from the parent; later children are appended after the
        /// last existing child.
        /// </summary>
        public void InsertChild(RegItemNode child)
        {
            // if no child, make it our child and we're the parent
            if (m_child == null)
            {
                m_child = child;
                child.m_parent = this;
                child.m_leftSibling = null;
                child.m_rightSibling = null;
            }
            else  // it already has child(ren), so just insert it
                m_child.InsertSibling(child);
        }

        /// <summary>
        /// Assumes child is one of this node's children. Example: removing B from A-B-C links A to
        /// C and C back to A. Removing A makes B the first child.
        /// </summary>
        public void RemoveChild(RegItemNode child)
        {
            if (child.m_leftSibling == null)
            {
                // no left siblings, so it is the first child, adjust as required
                m_child = child.m_rightSibling;
                if (m_child != null)
                    m_child.m_leftSibling = null;

                child.m_rightSibling = null;
                child.m_parent = null;
            }
            else
            {
                // reset the pointers
                child.m_leftSibling.m_rightSibling = child.m_rightSibling;
                if (child.m_rightSibling != null)
                    child.m_rightSibling.m_leftSibling = child.m_leftSibling;

                child.m_leftSibling = null;
                child.m_rightSibling = null;
                child.m_parent = null;
            }
        }
    };
}
