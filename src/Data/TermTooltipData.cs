/*
 * Holds tooltip details for one term (term set, group, description, parent strings and synonym
 * strings) for serialization with Json.NET. OptIn means only the five [JsonProperty] fields are
 * written, under their underscore names. The read-only properties return the same values and are
 * not serialized.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using VDS.RDF;

namespace Calmebex.ServiceLibrary.Data
{
    [JsonObject(MemberSerialization.OptIn)]
    public class TermTooltipData
    {
        [JsonProperty]
        public List<String> _parents;
        [JsonProperty]
        public List<String> _synonyms;
        [JsonProperty]
        public String _description;
        [JsonProperty]
        public String _termset;
        [JsonProperty]
        public String _group;

        /// <summary>
        /// Stores the lists by reference, so later changes to them show up in the serialized
        /// output.
        /// </summary>
        public TermTooltipData(String termset, String group, String description, List<String> parents, List<String> synonyms)
        {
            _termset = termset;
            _group = group;
            _description = description;
            _parents = parents;
            _synonyms = synonyms;
        }

        public String Termset { get { return _termset; } }
        public String Group { get { return _group; } }
        public String Description { get { return _description; } }
        public List<String> Parents { get { return _parents; } }
        public List<String> Synonyms { get { return _synonyms; } }
    }
}
