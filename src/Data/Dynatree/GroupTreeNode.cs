using System;

namespace Calmebex.ServiceLibrary.Data.Dynatree {
    public class GroupTreeNode : TreeNode {
        string _termGroupGuid;
        public string termGroupGuid {
            get { return _termGroupGuid; }
            set { _termGroupGuid = value; }
        }

        public GroupTreeNode(Guid guid) {
            // Style class marking group nodes in the tree.
            addClass = "calmebex_group";
            termGroupGuid = guid.ToString();
        }

        /// <summary>
        /// Checks if the term group guids of the two nodes are the same.
        /// </summary>
        /// <param name="o">Object to be compared</param>
        /// <returns>Returns if the two are the same group node.</returns>
        public override bool Equals(object o) {
            // A null argument or any other node type returns false; subclasses of this node also
            // pass the type check.
            if (!(o is GroupTreeNode)) return false;
            GroupTreeNode other = (GroupTreeNode)o;
            // Guids compare as ordinal strings, and two null guids count as equal.
            if((termGroupGuid != null && termGroupGuid.Equals(other.termGroupGuid)
                || (termGroupGuid == null && other.termGroupGuid == null))) return true;
            else return false;
        }

        /// <summary>
        /// Returns the hash code of the term group guid, so equal nodes hash alike.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() {
            return termGroupGuid == null ? 0 : termGroupGuid.GetHashCode();
        }

    }
}
