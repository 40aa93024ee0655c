/*
 * Expands placeholder tokens in SharePoint query text using the current request's context.
 * replaceQueryVariables first resolves every {Class.Property} token through a callback. By default
 * that callback is getPropertyValue, which routes User, Site and SiteCollection to the
 * Get*Property readers. The second pass then handles {|name:value} tokens. Because variables run
 * first, a token like {|Author:{\User.Name}} becomes Author:value, or vanishes when the user has
 * no name. The readers rely on SPContext.Current, so they need a live SharePoint request.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Collections;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Microsoft.SharePoint;
using Microsoft.Office.Server.UserProfiles;



using Calmebex.ServiceLibrary.Tools;

namespace Calmebex.ServiceLibrary.Data
{
    public class UserTools
    {

        /// <summary>
        /// Rewrites each {|name:value} token as name:value and repeats until no such token is left.
        /// </summary>
        private static string replacePropertyExpressions(string queryText)
        {
            // name may contain neither } nor :, and value may not contain }; for {|Dept:Sales} the
            // groups are Dept and Sales.
            Regex regexProperty = new Regex(@"\{\|(?<property>[^}:]*):(?<value>[^}]*)\}", RegexOptions.IgnoreCase);
            MatchCollection matchesProperties = regexProperty.Matches(queryText);

            while (matchesProperties.Count > 0)
            {
                Match match = matchesProperties[0];
                string value = match.Value;
                string propertyValue = match.Groups["value"].Value;
                string propertyName = match.Groups["property"].Value;
                // An empty value removes the whole token: {|Dept:} becomes nothing, so a term
                // whose inner variable resolved to empty leaves no trace in the query.
                if (propertyValue == "")
                {
                    queryText = queryText.Replace(value, "");
                }
                else
                {
                    queryText = queryText.Replace(value, propertyName + ":" + propertyValue);
                }
                matchesProperties = regexProperty.Matches(queryText);
            }
            return queryText;
        }

        /// <summary>
        /// Each pass expands only the first {Class.Property} token and then rescans. Values that
        /// themselves contain other tokens are therefore expanded in later passes.
        /// </summary>
        private static string replaceVariableExpressions(string queryText, Func<string, string, bool, string> callback)
        {

            // A backslash right after the brace marks the token as unquoted. The class part stops
            // at the first dot and cannot contain | or }, which keeps {|name:value} tokens out of
            // this pattern; {\User.Name} gives quotes \, classname User and property Name.
            Regex regexQVar = new Regex(@"\{(?<quotes>[\\]?)(?<classname>[^|}\.]*)\.(?<property>[^}]*)\}", RegexOptions.IgnoreCase);
            MatchCollection queryVariables = regexQVar.Matches(queryText);

            while (queryVariables.Count > 0)
            {
                queryText = replaceVariables(queryText, queryVariables, callback);
                queryVariables = regexQVar.Matches(queryText);
            }

            return queryText;
        }

        /// <summary>
        /// Resolves only matches[0] and returns the new text; the caller has to rescan because each
        /// replacement shifts or removes later matches.
        /// </summary>
        private static string replaceVariables(string queryText, MatchCollection matches, Func<string, string, bool, string> callback) {    

            string propValue;
            Match match = matches[0];
            string value = match.Value;
            // Quoting is on by default and off when the token was written with a backslash.
            bool printQuotes = !match.Groups["quotes"].Value.Equals("\\");
            string classname = match.Groups["classname"].Value;
            string propertyName = match.Groups["property"].Value;
            
            propValue = callback(propertyName, classname, printQuotes);
            // A value naming its own token would be expanded again on every pass, so that token is
            // left out of it.
            propValue = Regex.Replace(propValue, @"\{[\\]?" + Regex.Escape(classname) + @"\." + Regex.Escape(propertyName) + @"\}", "", RegexOptions.IgnoreCase);
            // Only values containing a space are wrapped, and only for plain tokens. For a value
            // of North Office, {User.Name} becomes "North Office" and {\User.Name} becomes North
            // Office; a one-word value is never quoted.
            if (propValue == "" || !propValue.Contains(" ") || !printQuotes)
            {
                // String.Replace swaps every occurrence of this exact token text, so repeats of
                // the same token need no further callback.
                queryText = queryText.Replace(value, propValue);
            }
            else
            {
                queryText = queryText.Replace(value, "\"" + propValue + "\"");
            }

            return queryText;
        }

        /// <summary>
        /// The class part must be exactly User, Site or SiteCollection, matched case-sensitively
        /// even though the token pattern ignores case. Any other class resolves to empty, which
        /// removes the token; quoting is left to replaceVariables.
        /// </summary>
        private static string getPropertyValue(string property, string classname, bool printQuotes) {
            string propValue;
            switch (classname)
            {
                case "User":
                    propValue = UserTools.GetUserProperty(property);
                    break;
                case "Site":
                    propValue = UserTools.GetSiteProperty(property);
                    break;
                case "SiteCollection":
                    propValue = UserTools.GetSiteCollectionProperty(property);
                    break;
                default:
                    Logger.debug("UserTools [replaceVariableExpressions] The given expression has been removed from the query text since it's class is not supported: " + classname + "." + property);
                    propValue = "";
                    break;
            }

            return propValue;

        }

        /// <summary>
        /// Reads from the web of the current request. URL, ID, LCID and locale come from SPWeb
        /// members, and any other name is looked up as a custom web property.
        /// </summary>
        public static string GetSiteProperty(string propertyName)
        {
            SPWeb site = SPContext.Current.Web;

            switch (propertyName)
            {
                case "URL":
                    return site.Url;
                case "ID":
                    return site.ID.ToString();
                case "LCID":
                    return site.Language.ToString();
                case "locale":
                    return site.Locale.Name;
            }

            string propertyValue;
            // A null result makes ToString throw, so a null value and any GetProperty failure both
            // reach the catch. The catch logs every key and value in AllProperties and yields
            // empty.
            try
            {
                object custProp = site.GetProperty(propertyName);
                propertyValue = custProp.ToString();
            }
            catch (Exception)
            {
                Hashtable ht = site.AllProperties;
                string msg = "UserTools [GetSiteProperty] The provided site property " + propertyName + " is not available. Ignoring it. Available site properties:";
                foreach (DictionaryEntry de in ht)
                {
                    msg += " Key = " + de.Key + ", Value = " + de.Value;
                }
                Logger.debug(msg);
                propertyValue = "";
            }
            return propertyValue;

        }

        /// <summary>
        /// Same lookup as GetSiteProperty, but against the site collection's root web, and a null
        /// value is checked explicitly instead of surfacing as an exception.
        /// </summary>
        public static string GetSiteCollectionProperty(string propertyName)
        {
            SPSite site = SPContext.Current.Site;
            string propertyValue;

            // Opened by the site collection's own URL, so a request on a subsite still reads the
            // root web.
            using (SPWeb rootWeb = site.OpenWeb(site.ServerRelativeUrl))
            {
                switch (propertyName)
                {
                    case "URL":
                        return rootWeb.Url;
                    case "ID":
                        return rootWeb.ID.ToString();
                    case "LCID":
                        return rootWeb.Language.ToString();
                    case "locale":
                        return rootWeb.Locale.Name;
                }
                try
                {
                    object custProp = rootWeb.GetProperty(propertyName);
                    if (custProp == null)
                    {
                        Logger.debug("UserTools [GetSiteProperty] site property found but value is null: " + propertyName);
                        propertyValue = "";
                    }
                    else {
                        propertyValue = custProp.ToString();
                    }
                }
                catch (Exception)
                {
                    // A further web from site.OpenWeb() is opened only to list its AllProperties
                    // in the log message, and it is disposed right after.
                    using (SPWeb web = site.OpenWeb())
                    {
                        Hashtable ht = web.AllProperties;
                        string msg = "UserTools [GetSiteProperty] The provided site property " + propertyName + " is not available. Ignoring it. Available site properties:";
                        foreach (DictionaryEntry de in ht)
                        {
                            msg += " Key = " + de.Key + ", Value = " + de.Value;
                        }
                        Logger.debug(msg);
                    }
                    propertyValue = "";
                }
                
            }
            return propertyValue;
        }

        /// <summary>
        /// Reads from the user profile of the current web's signed-in user, found by login name
        /// through the profile service of the current site collection. Without a profile, every
        /// name yields empty.
        /// </summary>
        public static string GetUserProperty(string propertyName)
        {
            SPSite site = SPContext.Current.Site;
            SPUser user = SPContext.Current.Web.CurrentUser;
            SPServiceContext context = SPServiceContext.GetContext(site);
            string userName = user.LoginName;

            UserProfileManager manager = new UserProfileManager(context);
            if (!manager.UserExists(userName))
            {
                return "";
            }

            UserProfile profile = manager.GetUserProfile(userName);
            string propertyValue;

            // Name maps to the display name and SID to the profile's SID. Email, LCID and the two
            // language names are logged as unsupported and yield empty.
            switch (propertyName)
            {
                case "Name":
                    propertyValue = profile.DisplayName;
                    break;
                case "Email":
                    Logger.debug("UserTools [GetUserProperty] User profile property 'Email' is not supported.");
                    propertyValue = "";
                    break;
                case "SID":
                    propertyValue = profile.SID().ToString();
                    break;
                case "LCID":
                    Logger.debug("UserTools [GetUserProperty] User profile property 'LCID' is not supported.");
                    propertyValue = "";
                    break;
                case "PreferredContentLanguage":
                    Logger.debug("UserTools [GetUserProperty] User profile property 'PreferredContentLanguage' is not supported.");
                    propertyValue = "";
                    break;
                case "PreferredDisplayLanguage":
                    Logger.debug("UserTools [GetUserProperty] User profile property 'PreferredDisplayLanguage' is not supported.");
                    propertyValue = "";
                    break;
                default:
                    // Any other name goes through the profile indexer. A null collection or value,
                    // or an undefined property, gives empty; any other exception reaches the
                    // caller.
                    try
                    {
                        UserProfileValueCollection propVal = profile[propertyName];
                        if (propVal == null || propVal.Value == null)
                        {
                            Logger.debug("UserTools [GetUserProfileProperties] User profile property found but value is null: " + propertyName);
                            propertyValue = "";
                        }
                        else
                        {
                            propertyValue = propVal.Value.ToString();
                        }
                    }
                    catch (Microsoft.Office.Server.UserProfiles.PropertyNotDefinedException)
                    {
                        Logger.debug("UserTools [GetUserProfileProperties] User profile property not found: " + propertyName);
                        propertyValue = "";
                    }
                    break;
            }
            return propertyValue;
        }

        public static string replaceQueryVariables(string queryText)
        {
            string queryTextReplacedVariables = "";
            queryTextReplacedVariables = replaceVariableExpressions(queryText, getPropertyValue);
            queryTextReplacedVariables = replacePropertyExpressions(queryTextReplacedVariables);
            return queryTextReplacedVariables;
        }

        /// <summary>
        /// Runs the same two passes with a caller-supplied resolver, called as (property,
        /// classname, printQuotes). It must return a non-null string, because its result is passed
        /// to Regex.Replace.
        /// </summary>
        public static string replaceQueryVariables(string queryText, Func<string, string, bool, string> callback)
        {
            string queryTextReplacedVariables = "";
            queryTextReplacedVariables = replaceVariableExpressions(queryText, callback);
            queryTextReplacedVariables = replacePropertyExpressions(queryTextReplacedVariables);
            return queryTextReplacedVariables;
        }



    }

}
