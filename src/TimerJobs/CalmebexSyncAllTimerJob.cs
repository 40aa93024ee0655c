/*
 * A SharePoint timer job on the local Central Administration web application that synchronizes all
 * ontologies by handing off to Initialize.syncAllOntologies. It logs each item that is
 * synchronized and forwards progress to the job's progress display. Its description is a localized
 * resource string.
 */
using Calmebex.ServiceLibrary.Maintenance;
using Calmebex.ServiceLibrary.Tools;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System;

namespace Calmebex.ServiceLibrary.TimerJobs
{
    public class CalmebexSyncAllTimerJob : SPJobDefinition
    {
        public const string JOBNAME = "CalmebexSyncAllJob";

        /// <summary>
        /// The base call gives no server, and SPJobLockType.Job lets only one server in the farm
        /// run the job at a time.
        /// </summary>
        public CalmebexSyncAllTimerJob()
            : base(JOBNAME, SPAdministrationWebApplication.Local, null, SPJobLockType.Job)
        {
            this.Title = JOBNAME;
        }

        public override string Description
        {
            get
            {
                // Reads the web language from SPContext.Current inside a request; outside one, as in
                // the timer service, the thread's UI language is used.
                return SPUtility.GetLocalizedString("$Resources:calmebex_job_sync_all_desc", "Calmebex_ServiceApplication", SPContext.Current != null ? SPContext.Current.Web.Language : (uint)System.Threading.Thread.CurrentThread.CurrentUICulture.LCID);
            }
        }

        public override void Execute(Guid targetInstanceId)
        {
            // The first callback logs each synchronized name, and the second passes each progress
            // value to UpdateProgress, which expects a percentage from 0 to 100.
            Initialize.syncAllOntologies((x) => { Logger.log("CalmebexSyncAllTimerJob: synchronizing '"+x+"'."); }, (y) => { this.UpdateProgress(y); });
        }



    }
}
