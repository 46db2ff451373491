/*
 * Holds a data-less sentinel start node whose children are the recorded top-level RegItems.
 */
namespace VerticalAdMigrator
{
    /////////////////////////////////////////////
    // this class defines a tree of RegItems

    public class RegItemTree
    {
        protected RegItemNode m_start;

        public RegItemTree()
        {
            m_start = new RegItemNode();
        }

        public void ClearTree()
        {
            m_start = new RegItemNode();
        }

        public RegItemNode GetStartNode() { return m_start; }

        /// <summary>
        /// True once at least one item has been linked under the sentinel.
        /// </summary>
        public bool IsValid()
        {
            return (m_start != null && m_start.m_child != null);
        }
    }
}
