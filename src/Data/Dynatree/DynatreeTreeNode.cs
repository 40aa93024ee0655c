/*
 * Models tree nodes that keep their children in a flat array, plus a subclass for terms. Each
 * change to the children builds a new array one longer and assigns it through the children setter,
 * which also recomputes isLazy. addChild keeps the children in ascending title order. Base nodes
 * are equal by title and term nodes by termGuid, and each GetHashCode hashes the same field its
 * Equals compares.
 */
using Calmebex.ServiceLibrary.Data;
using System;

namespace Calmebex.ServiceLibrary.Data.Dynatree
{
    public abstract class TreeNode
    {
        public string title { get; set; }
        public string key { get; set; }
        protected TreeNode[] _children;
        /// <summary>
        /// Setting children also sets isLazy: true for a non-empty array and false for an empty
        /// one, so the constructor and clear() leave a node not lazy.
        /// </summary>
        public TreeNode[] children { get { return _children; } set { _children = value; isLazy = value.Length > 0; } }
        public string addClass;
        public string[] additionalChildren;
        public bool isFolder { get; set; }
        public bool isLazy { get; set; }
        public object icon { get; set; }
        public string uri { get; set; }

        public string[] AdditionalChildren { set { additionalChildren = value; } }
        public string AddClass { set { addClass = value; } }

        public TreeNode getFirstChild()
        {
            if (children.Length > 0)
                return children[0];
            return null;
        }

        public void appendChild(TreeNode n)
        {
            // Copies into a fresh array one longer instead of resizing in place, then assigns
            // through the setter so isLazy is recomputed.
            TreeNode[] newChildren = new TreeNode[children.Length + 1];
            Array.Copy(children, newChildren, children.Length);
            newChildren[children.Length] = n;
            children = newChildren;
        }

        public void prependChild(TreeNode n)
        {
            TreeNode[] newChildren = new TreeNode[children.Length + 1];
            // The existing children shift one place right, which leaves slot 0 free for the new
            // node.
            Array.Copy(children, 0, newChildren, 1, children.Length);
            newChildren[0] = n;
            children = newChildren;
        }

        public void insertChild(TreeNode n, int index)
        {
            // index must lie between 0 and the current count; the two copies split the old array
            // at index and leave that slot free, so inserting n at 1 into [a, c] gives [a, n, c].
            TreeNode[] newChildren = new TreeNode[children.Length + 1];
            Array.Copy(children, 0, newChildren, 0, index);
            Array.Copy(children, index, newChildren, index + 1, children.Length - index);
            newChildren[index] = n;
            children = newChildren;
        }

        public void clear()
        {
            children = new TreeNode[0];
        }

        public void addChild(TreeNode n)
        {
            int i = 0;
            // Stops at the first child whose title is not lower, so a node with an equal title
            // goes before the existing one; titles a, c and a new b stop at i = 1.
            while (i < children.Length && children[i].title.CompareTo(n.title) < 0)
            {
                i++;
            }
            if (i == children.Length)
            {
                appendChild(n);
            }
            else
            {
                insertChild(n, i);
            }
        }

        public TreeNode()
        {
            addClass = "";
            children = new TreeNode[0];
            additionalChildren = new string[0];
            icon = null;
        }

        public override bool Equals(object o)
        {
            if (!(o is TreeNode))
                return false;
            TreeNode t = (TreeNode)o;
            // Two null titles count as equal; otherwise the titles are compared with Equals and
            // the runtime node type is not checked.
            if (title != null && title.Equals(t.title))
                return true;
            return title == null && t.title == null;
        }

        public override int GetHashCode()
        {
            // Hashes the title, so equal nodes hash alike.
            return title == null ? 0 : title.GetHashCode();
        }
    }

    public class TermTreeNode : TreeNode
    {
        private string _termGuid;
        public string termGuid { get { return _termGuid; } set { _termGuid = value; } }
        public Guid sp_parentGuid;

        public TermTreeNode(Guid guid)
            : base()
        {
            this.addClass = "calmebex_term";
            this.termGuid = guid.ToString();
            sp_parentGuid = Guid.Empty;
        }

        public TermTreeNode(Guid guid, Guid sp_parentId)
            : base()
        {
            this.addClass = "calmebex_term";
            this.termGuid = guid.ToString();
            sp_parentGuid = sp_parentId;
        }

        public override bool Equals(object o)
        {
            if (!(o is TermTreeNode))
                return false;
            TermTreeNode t = (TermTreeNode)o;
            if (termGuid != null && termGuid.Equals(t.termGuid))
                return true;
            return termGuid == null && t.termGuid == null;
        }

        /// <summary>
        /// Hashes termGuid to match the termGuid-based Equals above.
        /// </summary>
        public override int GetHashCode()
        {
            return termGuid == null ? 0 : termGuid.GetHashCode();
        }
    }
}
