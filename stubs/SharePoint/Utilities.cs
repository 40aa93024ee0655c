// Stand-in for SharePoint 2013's utilities (Microsoft.SharePoint.Utilities): setup paths, resource
// strings, URL and HTML helpers. The setup folder ("15 hive") is a setting: the environment
// variable SP_SETUP_PATH, by default the folder "setup" beside the running program.
using System;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    public enum IconSize { Size16, Size32 }

    public static class SPEncode
    {
        public static string HtmlEncode(string keyword) { return HttpUtility.HtmlEncode(keyword); }
    }

    public static class SPUtility
    {
        public static string SetupPath
        {
            get { return Environment.GetEnvironmentVariable("SP_SETUP_PATH") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup"); }
        }

        public static string GetVersionedGenericSetupPath(string path, int compatibilityLevel)
        {
            return Path.Combine(SetupPath, path.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Resolves "$Resources:key" (or "$Resources:file,key") from the .resx file of that name
        /// in the setup folder's Resources; any other source is returned as it is.
        /// </summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            if (source == null || !source.StartsWith("$Resources:")) return source;
            string key = source.Substring("$Resources:".Length);
            string file = defaultResourceFile;
            int comma = key.IndexOf(',');
            if (comma >= 0) { file = key.Substring(0, comma); key = key.Substring(comma + 1); }
            string resx = Path.Combine(SetupPath, "Resources", file + ".resx");
            System.Xml.Linq.XElement data = System.Xml.Linq.XDocument.Load(resx).Root.Elements("data")
                .FirstOrDefault(d => (string)d.Attribute("name") == key);
            if (data != null) return (string)data.Element("value");
            return source;
        }

        public static string GetFullUrl(SPSite site, string relativeUrl)
        {
            return new Uri(new Uri(site.Url), relativeUrl).AbsoluteUri;
        }

        public static string ConcatUrls(string firstPart, string secondPart)
        {
            return firstPart.TrimEnd('/') + "/" + secondPart.TrimStart('/');
        }

        /// <summary>The icon file name for a document, chosen by its extension.</summary>
        public static string MapToIcon(SPWeb web, string fileName, string progId, IconSize iconSize)
        {
            string ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
            string[] known = { "doc", "docx", "xls", "xlsx", "ppt", "pptx", "pdf", "txt", "xml", "zip" };
            return (iconSize == IconSize.Size16 ? "ic" : "lg") + (known.Contains(ext) ? ext : "gen") + ".gif";
        }
    }
}
