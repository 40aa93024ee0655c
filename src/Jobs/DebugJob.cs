/*
 * A SharePoint timer job tied to one service application: it stores that application's Id, and
 * when run it looks the application up through its service and, only while the application is
 * online, reports progress in timed steps. The constructor records the Id and builds the job name;
 * Execute(SPJobState) keeps the state, checks the status and then calls the parameterless Execute.
 */
namespace Calmebex.ServiceLibrary.Jobs
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using System;
    using System.Threading;

    public class DebugJob : SPFirstAvailableServiceJobDefinition
    {
        /// <summary>
        /// [Persisted] makes SharePoint store this Id with the job definition, so the lookup in
        /// ServiceApplication still works when the job is loaded back to run; _JobState has no such
        /// attribute and is set only during Execute.
        /// </summary>
        [Persisted]
        private Guid m_applicationId;
        private SPJobState _JobState;

        internal System.Guid ServiceApplicationId
        {
            get
            {
                return this.m_applicationId;
            }
            private set
            {
                this.m_applicationId = value;
            }
        }
        public SPJobState JobState
        {
            get { return _JobState; }
            set { _JobState = value; }
        }

        /// <summary>
        /// SharePoint persisted objects need a public parameterless constructor to be recreated
        /// from storage.
        /// </summary>
        public DebugJob()
        {
        }

        internal DebugJob(SPIisWebServiceApplication application, string jobName, SPService service)
            : base(GenerateJobName(application, jobName), service)
        {
            if (null == application)
            {
                throw new ArgumentNullException("application");
            }
            this.ServiceApplicationId = application.Id;
        }

        /// <summary>
        /// Builds the job name from the service application name and the given job name.
        /// </summary>
        /// <param name="application">The service application.</param>
        /// <param name="jobName">The job name.</param>
        /// <exception cref="ArgumentNullException"></exception>
        private static string GenerateJobName(SPIisWebServiceApplication application, string jobName)
        {
            if (null == application)
                throw new ArgumentNullException("application");
            if (null == jobName)
                throw new ArgumentNullException("jobName");

            // For an application named "Search" and jobName "Debug" this gives "Search_Debug".
            return application.Name + '_' + jobName;
        }

        /// <summary>
        /// Executes the specified job state.
        /// </summary>
        /// <param name="jobState">State of the job.</param>
        /// <exception cref="System.ArgumentNullException">jobState</exception>
        public sealed override void Execute(SPJobState jobState)
        {
            if (null == jobState)
            {
                throw new ArgumentNullException("jobState");
            }

            this.JobState = jobState;
            // When the application is not online the job returns without doing any work;
            // ServiceApplication throws if the Id no longer resolves.
            if (this.ServiceApplication.Status == SPObjectStatus.Online)
            {
                this.Execute();
            }
        }

        /// <summary>
        /// Simulates a long running job by reporting progress in steps.
        /// </summary>
        public void Execute()
        {
            // Progress goes 10, 30, 60, 90 with 10-second pauses, about 40 seconds in all.
            base.UpdateProgress(10);
            Thread.Sleep(10000);
            base.UpdateProgress(30);
            Thread.Sleep(10000);
            base.UpdateProgress(60);
            Thread.Sleep(10000);
            base.UpdateProgress(90);
            Thread.Sleep(10000);
        }

        protected SPServiceApplication ServiceApplication
        {
            get
            {
                // The collection is indexed by the persisted Guid and gives null when no
                // application has that Id.
                SPServiceApplication serviceApplication = this.Service.Applications[this.ServiceApplicationId];
                if (null == serviceApplication)
                {
                    throw new InvalidOperationException();
                }
                return serviceApplication;
            }
        }
    }
}
