using System;

namespace Calmebex.ServiceLibrary.Data.Dynatree {
    public class TermstoreTreeNode : TreeNode {
        string _termStoreGuid;
        public string termStoreGuid {
            get { return _termStoreGuid; }
            set { _termStoreGuid = value; }
        }

        public TermstoreTreeNode(Guid guid) {
            // The store node is the tree root and gets the root style class.
            addClass = "calmebex_root";
            termStoreGuid = guid.ToString();
        }

        /// <summary>
        /// Checks if the term store guids of the two nodes are the same.
        /// </summary>
        /// <param name="o">Object to be compared</param>
        /// <returns>Returns if the two are the same term store node.</returns>
        public override bool Equals(object o) {
            // A null argument or any other node type returns false; subclasses of this node also
            // pass the type check.
            if (!(o is TermstoreTreeNode)) return false;
            TermstoreTreeNode other = (TermstoreTreeNode)o;
            // Guids compare as ordinal strings, and two null guids count as equal.
            if((termStoreGuid != null && termStoreGuid.Equals(other.termStoreGuid)
                || (termStoreGuid == null && other.termStoreGuid == null))) return true;
            else return false;
        }

        /// <summary>
        /// Returns the hash code of the term store guid, so equal nodes hash alike.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() {
            return termStoreGuid == null ? 0 : termStoreGuid.GetHashCode();
        }

    }
}
