using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace Calmebex.ServiceLibrary.Tools
{
  /// <summary>
  /// Class that will add JavaScript client code used to modify jQuery objects
  /// on the client side in order to avoid JavaScript conflicts with external jQuery versions.
  /// </summary>
  public class ScriptTools
  {
    /// <summary>
    /// Sets the default client version. This should be called after internal jQuery is used.
    /// </summary>
    /// <param name="page">The page.</param>
    public static void unsetjQuery(Page page, string id)
    {
      // Puts back the jQuery saved by setJQuery, so setJQuery must have been registered earlier on
      // the same page.
      string scriptText = @"<script type=""text/javascript"">
                    
                    jQuery = __oldjQuery;
                    
                    </script>";
      // ASP.NET skips a second block with the same page type and key, so each id is emitted once
      // per page.
      page.ClientScript.RegisterClientScriptBlock(page.GetType(), id, scriptText);
    }
    /// <summary>
    /// Sets internal jQuery version. This should be called in the start of jQuery code.
    /// </summary>
    /// <param name="page">The page.</param>
    public static void setJQuery(Page page, string id)
    {
      // The current global jQuery is kept in __oldjQuery so that unsetjQuery can restore it
      // afterwards.
      string scriptText = @"<script type=""text/javascript"">
                    
                    var __oldjQuery = jQuery;
                    jQuery = jQuery211;
                    </script>";
      // The "_unset" suffix keeps this key apart from the one unsetjQuery registers, so the same
      // id can be passed to both without one being dropped.
      page.ClientScript.RegisterClientScriptBlock(page.GetType(), id + "_unset", scriptText);
    }
    /// <summary>
    /// Sets internal jQuery version to the specified version. This should be called in the start of jQuery code.
    /// </summary>
    /// <param name="page">The page.</param>
    public static void setJQuery(Page page, string id, string version)
    {
      // The version is pasted into a variable name, so it must be an identifier fragment such as
      // "211".
      string scriptText = string.Format(@"<script type=""text/javascript"">
                    
                    var __oldjQuery = jQuery;
                    jQuery = jQuery{0};
                    </script>", version);
      page.ClientScript.RegisterClientScriptBlock(page.GetType(), id + "_unset", scriptText);
    }
    /// <summary>
    /// Creates an internal jQuery version named jQuery211.
    /// </summary>
    /// <param name="page">The page.</param>
    public static void noConflict(Page page)
    {
      // noConflict(true) restores the previously loaded jQuery and $ globals and returns this
      // copy; "||" reuses a copy that already exists.
      string scriptText = @"<script type=""text/javascript"">
                    var jQuery211 = jQuery211 || jQuery.noConflict(true);
                    </script>";
      // A fixed key means this block is emitted at most once per page, however many controls call
      // it.
      page.ClientScript.RegisterClientScriptBlock(page.GetType(), "noconflictjquery211", scriptText);
    }
    /// <summary>
    /// Creates an internal jQuery version named jQuery{version}.
    /// </summary>
    /// <param name="page">The page.</param>
    public static void noConflict(Page page, string version)
    {
      string scriptText = string.Format(@"<script type=""text/javascript"">
                    var jQuery{0} = jQuery{0} || jQuery.noConflict(true);
                    </script>", version);
      // The key includes the version, so each version's copy is created once and different
      // versions do not replace each other.
      page.ClientScript.RegisterClientScriptBlock(page.GetType(), "noconflictjquery" + version, scriptText);
    }
  }
}
