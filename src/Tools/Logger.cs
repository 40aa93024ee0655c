/*
 * Writes tagged messages to the console and, when a local SharePoint diagnostics service exists,
 * also to the SharePoint trace log under a "CALMEBEX" category, with each method picking its own
 * severity. Debug output depends on a shared static flag, and both error overloads return text to
 * the caller.
 */
using Microsoft.SharePoint.Administration;
using System;

namespace Calmebex.ServiceLibrary.Tools
{
    public class Logger
    {
        /// <summary>
        /// Public and static, so one setting applies to every caller; false silences debug on both
        /// outputs.
        /// </summary>
        public static bool DEBUG = true;
        public static void debug(string text)
        {
            
            if (DEBUG)
            {
                Console.WriteLine("[CALMEBEX-DEBUG]" + text);

                // Where no local diagnostics service is available, only the console line is
                // written.
                if (Microsoft.SharePoint.Administration.SPDiagnosticsService.Local != null)
                {
                    SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("CALMEBEX", TraceSeverity.Verbose, EventSeverity.Verbose), TraceSeverity.Verbose, text);
                }
            }
        }

        public static void log(string text)
        {
            Console.WriteLine("[CALMEBEX]" + text);
            if (Microsoft.SharePoint.Administration.SPDiagnosticsService.Local != null)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("CALMEBEX", TraceSeverity.Medium, EventSeverity.Information), TraceSeverity.Medium, text);
            }
        }
        public static string error(string text)
        {
            Console.WriteLine("[CALMEBEX-ERROR]" + text);
            if (Microsoft.SharePoint.Administration.SPDiagnosticsService.Local != null)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("CALMEBEX", TraceSeverity.High, EventSeverity.Error), TraceSeverity.High, text);
            }
            return text;
        }

        public static string error(string text, Exception e)
        {
            Console.WriteLine("[CALMEBEX-ERROR]" + text);
            if (Microsoft.SharePoint.Administration.SPDiagnosticsService.Local != null)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("CALMEBEX", TraceSeverity.High, EventSeverity.Error), TraceSeverity.High, text, e);
            }
            // The trace receives the exception as its own argument, but the returned string
            // appends its ToString output after a space.
            return text + " "+e.ToString();
        }
    }
}
