/*
 * Defines the SharePoint timer job that runs the photo-update pass on its schedule. The admin page
 * creates it through the web-application constructor, with a minute schedule and the field list
 * stored in its property bag. On each run, Execute reads those settings back and hands them to
 * UserProfSync. The look-back window equals the schedule interval, so consecutive runs cover the
 * time between them.
 */
using System;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using WelroNix.SharePoint.Diagnostics;
using WelroNix.SharePoint.UserProfileWatch;

namespace WelroNix.SharePoint.UserProfileWatch
{
    public class UserProfSyncJob : SPJobDefinition
    {

        /// <summary>
        /// SharePoint needs this parameterless constructor to load stored job definitions.
        /// </summary>
        public UserProfSyncJob()
            : base()
        {
        }

        public UserProfSyncJob(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }

        /// <summary>
        /// The Job lock type lets only one server run each scheduled instance, and no server is
        /// pinned.
        /// </summary>
        public UserProfSyncJob(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.Job)
        {
            Title = jobName;
            Debug.WriteLine(string.Format("Created WelroNix Profile Sync Timer Job: {0}",jobName));
            TraceLogger.LogMessage(string.Format("Created WelroNix Profile Sync Timer Job: {0}", jobName));

        }

        public override void Execute(Guid targetInstanceId)
        {
            string profileFields = Globals.WelroNix_ProfileJobFields; 
            int pollInterval = 30;
            Debug.WriteLine("WelroNix Profile Sync Timer Job: Begin Execute.");
            TraceLogger.LogMessage("WelroNix Profile Sync Timer Job: Begin Execute.");
            try
            {
                //Load settings
                profileFields = this.Properties[Globals.WelroNix_ProfileJobFields].ToString();
                // If the property is missing or the schedule is not an SPMinuteSchedule, the catch
                // logs the error and the run continues with whatever values were already assigned,
                // such as the 30-minute window.
                pollInterval = ((SPMinuteSchedule)this.Schedule).Interval;

                Debug.WriteLine(string.Format("WelroNix Profile Sync Timer Job, Fields: {0}, Interval {1}",profileFields, pollInterval.ToString()));
                TraceLogger.LogMessage(string.Format("WelroNix Profile Sync Timer Job, Fields: {0}, Interval {1}", profileFields, pollInterval.ToString()));
            }
            catch (Exception ex)
            {
                //Just let it ride. It's OK.
                Debug.WriteLine("Error gettting Job Properties");
                TraceLogger.LogMessage("Error Getting Profile Sync Job Properties.",TraceLogging.TraceSeverity.Error);
                TraceLogger.LogMessage(ex.Message, TraceLogging.TraceSeverity.Error);
            }
            //Retrieve the image changes
            UserProfSync profSync = new UserProfSync(profileFields, pollInterval, this.WebApplication);
            profSync.RetrieveUserProfileChanges();
            profSync.UpdateImage();
        }

    }
}
