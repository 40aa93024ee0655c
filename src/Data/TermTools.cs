/*
 * Stores multi-valued term links and a single rule string in a SharePoint taxonomy term's custom
 * properties. A list named by a prefix is spread over the numbered keys prefix0 to prefix9, and
 * each entry ends in '|'. The helpers keep the used keys contiguous from 0, because reads stop at
 * the first missing key. A term keeps its one real SharePoint parent plus extra parents in its
 * "parent" list, each mirrored in that parent's "children" list. Related links are written on both
 * terms, and child operations reuse the parent operations with the two terms swapped.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint;
using Calmebex.ServiceLibrary.Tools;

namespace Calmebex.ServiceLibrary.Data
{
    public class TermTools
    {

        private const char DELIM = '|';
        /// <summary>
        /// Number of numbered keys a list may use, prefix0 to prefix9; every slot loop is bounded
        /// by it.
        /// </summary>
        private static int N = 10;

        #region customProperty-helpers

        private static string[] getValues(Term t, string customProperty)
        {
            StringBuilder s = new StringBuilder ();
            // Joins the slots in order, stopping at the first missing key, then splits on the
            // delimiter and drops empty pieces; with no prefix0 key the result is an empty array.
            for (int i = 0; i < N; i++)
            {
                var key = customProperty + i;
                if (t.CustomProperties.ContainsKey(key))
                    s.Append(t.CustomProperties[key]).Append(DELIM);
                else
                    break;
            }
            string val = s.ToString();
            return val.Split(new char[] { DELIM }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool hasValues(Term t, string customProperty)
        {
            // Only prefix0 is tested, which is enough while removeValue keeps the slots contiguous
            // from 0.
            return t.CustomProperties.ContainsKey(customProperty + 0);
        }

        private static bool containsValue(Term t, string value, string customProperty)
        {
            for (int i = 0; i < N; i++)
            {
                var key = customProperty + i;
                if (t.CustomProperties.ContainsKey(key))
                {
                    // Matches the value as a substring of the whole slot text, not entry by entry.
                    if (t.CustomProperties[key].Contains(value))
                        return true;
                }
                else
                    break;
            }
            return false;
        }

        private static void clearValues(Term t, string customProperty)
        {
            for (int i = 0; i < N; i++)
            {
                var key = customProperty + i;
                // Unlike the readers, this loop does not stop at the first missing key, so all ten
                // keys are checked.
                if (t.CustomProperties.ContainsKey(key))
                    t.DeleteCustomProperty(key);
            }
        }

        private static void addValue(Term t, string value, string customProperty)
        {
            // Adding a value that is already present does nothing.
            if (containsValue(t, value, customProperty))
                return;

            for (int i = 0; i < N; i++)
            {
                var key = customProperty + i;
                var contains = t.CustomProperties.ContainsKey(key);
                // A slot is skipped when appending the value and its delimiter would make it
                // longer than 254 characters. A 36-character GUID fits while the slot has at most
                // 217 characters, so one slot holds six GUID entries (6 × 37 = 222). A missing key
                // is taken at once and starts a new slot.
                if (contains && t.CustomProperties[key].Length > 253 - value.Length)
                        continue;

                string before = (contains ? t.CustomProperties[key] : "");
                string x = before + value + DELIM;
                Logger.debug("....addValue: " + key + "=" + x);
                t.SetCustomProperty(key, x);
                return;
            }
            // Reached only when all ten slots are full; the value is then dropped after logging.
            Logger.error("Cannot add a new value, too many values for '" + customProperty + "' of term " + t.Name + ".");
        }


        private static void removeValue(Term t, string value, string customProperty)
        {
            string key = "";
            int idx = -1;
            // Finds the first slot containing the value, stopping at the first missing key; key is
            // left naming that slot for the steps below.
            for (int i = 0; i < N; i++)
            {
                key = customProperty + i;
                if (t.CustomProperties.ContainsKey(key))
                {
                    if (t.CustomProperties[key].Contains(value))
                    {
                        idx = i;
                        break;
                    }
                }
                else
                    break;
            }
            if (idx == -1)
                return;

            // If the value's slot is the last one, the entry is cut out, and the key is deleted
            // when only blanks remain.
            if (! t.CustomProperties.ContainsKey(customProperty + (idx + 1)))
            {
                string x = t.CustomProperties[key].Replace(value + DELIM, "");
                if (x.Trim().Length == 0)
                {
                    Logger.debug("....removeValue: " + key + " removed now");
                    t.DeleteCustomProperty(key);
                }
                else
                {
                    Logger.debug("....removeValue: " + key + " is now " + x);
                    t.SetCustomProperty(key, x);
                }
            }
            else
            {
                // Otherwise the last entry of the last slot is moved into the removed entry's
                // place, so no gap opens in the key sequence. For example, with parent0 "A|B|" and
                // parent1 "C|", removing A takes C from parent1, deletes parent1 and leaves
                // parent0 "C|B|".
                string otherValue = "";
                int otherIdx = idx;
                for (int j = idx; j < N; j++)
                {
                    if (!t.CustomProperties.ContainsKey(customProperty + (j + 1)))
                    {
                        otherIdx = j;
                        break;
                    }
                }
                string otherKey = customProperty + otherIdx;
                // Locates the last entry by assuming it has the same length as the removed value,
                // as holds for GUID strings.
                int pos = t.CustomProperties[otherKey].LastIndexOf(DELIM) - value.Length;
                otherValue = t.CustomProperties[otherKey].Substring(pos, value.Length);
                string y = t.CustomProperties[otherKey].Replace(otherValue + DELIM, "");
                if (y.Trim().Length == 0)
                {
                    Logger.debug("....removeValue: " + otherKey + " removed now");
                    t.DeleteCustomProperty(otherKey);
                }
                else
                {
                    Logger.debug("....removeValue: " + otherKey + " is now " + y);
                    t.SetCustomProperty(otherKey, y);
                }
                string z = t.CustomProperties[key].Replace(value + DELIM, otherValue + DELIM);
                Logger.debug("....removeValue: " + key + " is now " + z);
                t.SetCustomProperty(key, z);                                
            }
        }
        private static string getValue(Term t, string customProperty)
        {
            // Returns null when the key is absent.
            if (t.CustomProperties.ContainsKey(customProperty))
                return t.CustomProperties[customProperty];
            return null;
        }

        private static bool hasValue(Term t, string customProperty)
        {
            return t.CustomProperties.ContainsKey(customProperty);
        }

        private static void setValue(Term t, string value, string customProperty)
        {
            // A null value deletes the key instead of storing it.
            if (value != null)
                t.SetCustomProperty(customProperty, value);
            else
                t.DeleteCustomProperty(customProperty);
        }
        #endregion

        #region parent-handling

        public static string[] getParentGUIDs(Term t)
        {
            return getValues(t, "parent");
        }

        public static bool hasAdditionalParents(Term t)
        {
            return hasValues(t, "parent");
        }

        public static bool containsParentGUID(Term t, string parent)
        {
            return containsValue(t, parent, "parent");
        }

        public static void addParentGUID(Term t, string parent)
        {
            // The string must parse as a Guid; the parent is looked up in the child's own term
            // store.
            var parentTerm = t.TermStore.GetTerm(new Guid(parent));
            addParentGUID(t, parentTerm);
        }

        public static void addParentGUID(Term t, Term parentTerm)
        {
            Logger.debug("addParent " + t.Name + "/" + parentTerm.Name);
            // A root term has no SharePoint parent, so the new parent becomes the real one by
            // moving the term there, and the term's extra-parent list is emptied.
            if (t.IsRoot)
            {
                Logger.debug("..term was root. parent is now SP parent");
                t.Move(parentTerm);
                clearValues(t, "parent");
            }
            else 
            {
                // Ids are compared as strings, and adding the current SharePoint parent again
                // changes nothing.
                if (t.Parent.Id.ToString().Equals(parentTerm.Id.ToString()))
                {
                    Logger.debug("..don't add parent to parent-list, because it is the SP-parent already");
                }
                else
                {
                    Logger.debug("..adding parent to parent-list");
                    // Both directions are recorded: the parent id on the child and the child id on
                    // the parent.
                    addValue(t, parentTerm.Id.ToString(), "parent");
                    addValue(parentTerm, t.Id.ToString(), "children");
                }
            }
            Logger.debug("done!");
        }

        public static void removeParentGUID(Term t, string parent)
        {
            var parentTerm = t.TermStore.GetTerm(new Guid(parent));
            removeParentGUID(t, parentTerm);
        }

        public static void removeParentGUID(Term t, Term parentTerm)
        {
            Logger.debug("removeParent " + t.Name + "/" + parentTerm.Name);
            if (t.Parent.Id.ToString().Equals(parentTerm.Id.ToString())) // ParentTerm ist Sharepoint-Parent
            {
                Logger.debug("..parent is real SP-parent");
                var parents = getParentGUIDs(t); //  Liste der weiteren Eltern-Terme aufrufen (LP) (CustomProperties.parent)
                if (parents.Length == 0) // wenn LP-Liste keine Elemente hat
                {
                    Logger.debug("..move to term-set");
                    t.Move(t.TermSet);
                }
                else                                // wenn LP-Liste Elemente hat
                {
                    var newSpParent = t.TermStore.GetTerm(new Guid(parents[0])); //erstes Element der LP-Liste als neuen SP-Parent setzen
                    Logger.debug("..move to new SP parent: " + newSpParent.Name);
                    // The first extra parent is promoted to real parent before being taken out of
                    // both lists, so the term keeps a SharePoint parent.
                    t.Move(newSpParent);
                    removeValue(t, parents[0], "parent"); // Entfernen des SP-Parent aus der LP-Liste
                    removeValue(newSpParent, t.Id.ToString(), "children"); // Entfernen des SP-Child aus der LP-Liste des neuen SP-Parents
                }
            }
            // Also handles parentTerm as an extra parent, dropping the link from the child's
            // "parent" list and from the parent's "children" list together.
            if(containsParentGUID(t, parentTerm.Id.ToString()))
            {
                Logger.debug("..removing from parentList");
                removeValue(t, parentTerm.Id.ToString(), "parent"); // Entfernen des LP-Parents
                removeValue(parentTerm, t.Id.ToString(), "children"); // Entfernen des LP-Childs
            }
            Logger.debug("done!");
        }
        #endregion

        #region child-handling

        public static string[] getChildGUIDs(Term t)
        {
            return getValues(t, "children");
        }

        public static bool hasAdditionalChilds(Term t)
        {
            return hasValues(t, "children");
        }

        public static bool containsChildGUID(Term t, string child)
        {
            return containsValue(t, child, "children");
        }

        public static void addChildGUID(Term t, string child)
        {
            // A child link is the same as a parent link seen from the child, so the two terms swap
            // roles.
            addParentGUID(t.TermStore.GetTerm(new Guid(child)), t);
        }

        public static void removeChildGUID(Term t, string child)
        {
            removeParentGUID(t.TermStore.GetTerm(new Guid(child)), t);
        }
        #endregion

        #region related-handling

        public static string[] getRelatedGUIDs(Term t)
        {
            return getValues(t, "related");
        }

        public static bool hasRelatedTerms(Term t)
        {
            return hasValues(t, "related");
        }

        public static bool containsRelatedGUID(Term t, string t2)
        {
            return containsValue(t, t2, "related");
        }

        public static void addRelatedGUID(Term t, string t2)
        {
            var relatedTerm = t.TermStore.GetTerm(new Guid(t2));
            addRelatedGUID(t, relatedTerm);
        }
        public static void addRelatedGUID(Term t, Term t2)
        {
            Logger.debug("addRelated " + t.Name + "/" + t2.Name);
            // Related links are symmetric: each term stores the other's id.
            addValue(t, t2.Id.ToString(), "related");
            addValue(t2, t.Id.ToString(), "related");
            Logger.debug("done!");
        }

        public static void removeRelatedGUID(Term t, string t2)
        {
            removeRelatedGUID(t, t.TermStore.GetTerm(new Guid(t2)));
        }

        public static void removeRelatedGUID(Term t, Term t2)
        {
            Logger.debug("removeRelated " + t.Name +"/" + t2.Name);
            // Each side is checked separately, so a link stored on only one term is still removed.
            if (containsRelatedGUID(t, t2.Id.ToString()))
            {
                removeValue(t, t2.Id.ToString(), "related");
            }
            if (containsRelatedGUID(t2, t.Id.ToString()))
            {
                removeValue(t2, t.Id.ToString(), "related");
            }
            Logger.debug("done!");
        }

        #endregion

        #region HF2HF taggingRule handling

        public static string getTaggingRule (Term t)
        {
            // Unlike the lists, the tagging rule is a single value under the one key L2RULE.
            return getValue(t, "L2RULE");
        }

        public static bool hasTaggingRule(Term t)
        {
            return hasValue(t, "L2RULE");
        }

        public static void setTaggingRule(Term t, string rule)
        {
            Logger.debug("set tagging rule for " + t.Name + ": " + rule);
            setValue(t, rule, "L2RULE");
        }

        public static void removeTaggingRule(Term t)
        {
            // Passing null makes setValue delete the key.
            setValue(t, null, "L2RULE");
        }

        #endregion
    }
}
