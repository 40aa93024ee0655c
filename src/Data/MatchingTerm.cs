/*
 * Holds one taxonomy term's preferred label, alternate labels, description, GUID, term store name
 * and URI for JSON output. With opt-in serialization only the attributed private fields are
 * written, under their field names, so the read-only properties below add nothing to the JSON. The
 * constructor starts the description and URI as empty strings and the alternate label list empty,
 * and the setters and addAltLabel fill them in afterwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.ServiceModel.Channels;
using Microsoft.SharePoint.Administration;
using System.Xml.XPath;
using Newtonsoft.Json;
using System.Web.Security;
using Microsoft.SharePoint.Taxonomy;

namespace Calmebex.ServiceLibrary.Data
{
    [JsonObjectAttribute(MemberSerialization.OptIn)]
    public class MatchingTerm
    {
        [JsonPropertyAttribute]
        private string _preferredLabel;

        [JsonPropertyAttribute]
        private List<string> _altLabels;

        [JsonPropertyAttribute]
        private string _description;

        [JsonPropertyAttribute]
        private Guid _termGuid;

        [JsonPropertyAttribute]
        private string _termStoreName;

        [JsonPropertyAttribute]
        private string _termURI;
    

        public MatchingTerm(string preferredLabel, Guid termGuid, string termStoreName)
        {
            _preferredLabel = preferredLabel;
            _termGuid = termGuid;
            _altLabels = new List<string>();
            _termStoreName = termStoreName;
            _description = "";
            _termURI = "";

        }

        public void setDescription(string description)
        {
            _description = description;
        }

        public void setTermURI(string termURI)
        {
            _termURI = termURI;
        }

        public void addAltLabel(string altLabel)
        {
            _altLabels.Add(altLabel);
        }

        public string PreferredLabel { get { return _preferredLabel; } }
        public string Description { get { return _description; } }
        public Guid TermGUID { get { return _termGuid; } }
        public string TermStoreName { get { return _termStoreName; } }
        public string TermURI { get { return _termURI; } }
        /// <summary>
        /// Returns the live list, so a caller adding to it changes the term just as addAltLabel
        /// does.
        /// </summary>
        public List<string> AltLabels { get { return _altLabels; } }

    }
}
