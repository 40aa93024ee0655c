/*
 * Holds a term id, a default label and a property name, of which only the property name can be
 * read back after construction.
 */
using System;

namespace Calmebex.ServiceLibrary.Data
{
    public class RelatedTerm
    {
        private Guid mTermId;
        private string mDefaultLabel;
        private string mPropertyName;

        public string PropertyName
        {
            get { return mPropertyName; }
        }

        public RelatedTerm(Guid termId, string defaultLabel, string propertyName)
        {
            mTermId = termId;
            mDefaultLabel = defaultLabel;
            mPropertyName = propertyName;
        }
    }
}
