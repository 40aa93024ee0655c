using System;

namespace Calmebex.ServiceLibrary.Data.Dynatree {
    public class TermSetTreeNode : TreeNode {
        /// <summary>
        /// A string that is the term set guid, set by constructor.
        /// </summary>
        string _termSetGuid;
        public string termSetGuid {
            get { return _termSetGuid;}
            set { _termSetGuid = value;}
        }

        /// <summary>
        /// Constructor to set the term set guid when created.
        /// </summary>
        /// <param name="guid">Term set guid as a guid object.</param>
        public TermSetTreeNode(Guid guid) {
            // Style class the tree uses to mark term set nodes.
            addClass = "calmebex_termset";
            termSetGuid = guid.ToString();
        }

        /// <summary>
        /// Checks if the term set guids of the two nodes are the same.
        /// </summary>
        /// <param name="o">Object to be compared</param>
        /// <returns>Returns if the two are the same term set node.</returns>
        public override bool Equals(object o) {
            // A null argument or any other node type returns false; subclasses of this node also
            // pass the type check.
            if (!(o is TermSetTreeNode)) return false;
            TermSetTreeNode other = (TermSetTreeNode)o;
            // Guids compare as ordinal strings, so a value assigned through the setter in another
            // format or case won't match one built from a Guid. Two null guids count as equal.
            if((termSetGuid != null && termSetGuid.Equals(other.termSetGuid)
                || (termSetGuid == null && other.termSetGuid == null))) return true;
            else return false;
        }

        /// <summary>
        /// Returns the hash code of the term set guid, so equal nodes hash alike.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() {
            return termSetGuid == null ? 0 : termSetGuid.GetHashCode();
        }

    }
}
