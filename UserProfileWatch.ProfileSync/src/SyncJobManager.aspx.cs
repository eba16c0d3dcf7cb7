/*
 * A central administration page that shows and rewrites the profile sync timer job for the current
 * web application. On first load it fills the form with defaults, then overwrites them from any
 * job whose title equals the shared job name. On submit it deletes every job with that title. If
 * the job is enabled, it then creates one new minute-schedule job that carries the field list and
 * connection string in its property bag.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.Utilities;


using Microsoft.Office.Server;
using Microsoft.Office.Server.UserProfiles;

namespace WelroNix.SharePoint.UserProfileWatch
{

    public class SyncJobManager : GlobalAdminPageBase
    {
        protected Literal ErrorMessageLiteral;
        protected RadioButtonList JobStatusList;
        protected TextBox UPSyncFields;
        protected DropDownList IntervalMinutesDropDownList;
        protected TextBox txtConnectString;


        protected override void OnLoad(EventArgs e)
        {
            // Allows the job changes that this page writes to be saved during a GET request, and on
            // a postback only when it carries the page's valid form digest.
            SPContext.Current.Web.AllowUnsafeUpdates = !IsPostBack || SPUtility.ValidateFormDigest();
            // Postbacks keep what the user entered; the defaults and job values below are set only
            // on the first GET.
            if (IsPostBack)   
                return;

            // These values stay only if no job title matches below; "30" must be an item of the
            // drop-down, or setting SelectedValue fails.
            JobStatusList.SelectedValue = "False";
            UPSyncFields.Text = WelroNix.SharePoint.UserProfileWatch.Globals.ACC_ProfileFields;
            IntervalMinutesDropDownList.SelectedValue = "30";
            txtConnectString.Text = WelroNix.SharePoint.UserProfileWatch.Globals.ConnectionString;

            foreach (SPJobDefinition job in SPContext.Current.Site.WebApplication.JobDefinitions)
            {
                // If several jobs share the title, the last one enumerated decides the values
                // shown.
                if (job.Title == WelroNix.SharePoint.UserProfileWatch.Globals.JobName)
                {
                    JobStatusList.SelectedValue = "True";
                    // The indexer yields null for a missing key, so a job saved without this key
                    // makes ToString throw.
                    UPSyncFields.Text = job.Properties[WelroNix.SharePoint.UserProfileWatch.Globals.ACC_ProfileJobFields].ToString();
                    txtConnectString.Text = job.Properties[WelroNix.SharePoint.UserProfileWatch.Globals.ACC_ConnectionString].ToString();
                    // A job with another schedule type makes the cast yield null and this line
                    // throw; an interval missing from the drop-down also fails.
                    IntervalMinutesDropDownList.SelectedValue = (job.Schedule as SPMinuteSchedule).Interval.ToString();

                    
                }
             
                }

            }

        protected void SetTimerJobsButton_OnClick(object sender, EventArgs e)
        {
           
            //GET TIMER SERVICE
            SPWebApplication webApp = SPContext.Current.Site.WebApplication;

            //REMOVE EXISTING JOBS
            // Deletes from a copy, as the collection itself may not change while it is enumerated.
            foreach (SPJobDefinition job in new List<SPJobDefinition>(webApp.JobDefinitions))
            {
                // Matches on title alone, so any job of this web application with that title is
                // removed, whatever its type.
                if (job.Title == WelroNix.SharePoint.UserProfileWatch.Globals.JobName)
                    job.Delete();
            }

            //IF ENABLED ADD SPTimerJob_UserProfSync
            if (JobStatusList.SelectedValue == "True")
            {
                // Seconds 0 to 59 let the job start at any second of the minute in which it falls
                // due.
                var schedule = new SPMinuteSchedule();
                schedule.BeginSecond = 0;
                schedule.EndSecond = 59;
                // The selected value must parse as an integer; the job reads this interval back as
                // its change look-back in minutes.
                schedule.Interval = Convert.ToInt32(IntervalMinutesDropDownList.SelectedValue);

                UserProfSyncJob timerJob = new UserProfSyncJob(WelroNix.SharePoint.UserProfileWatch.Globals.JobName, webApp);
                timerJob.Schedule = schedule;

                // Any exception here is swallowed, and the job is still saved with whatever keys
                // were added before the failure.
                try
                {
                    timerJob.Properties.Add(WelroNix.SharePoint.UserProfileWatch.Globals.ACC_ProfileJobFields, UPSyncFields.Text);
                    timerJob.Properties.Add(WelroNix.SharePoint.UserProfileWatch.Globals.ACC_ConnectionString, txtConnectString.Text);

                }
                catch
                {
                }
                // Persists the schedule and property bag; when the job is disabled nothing is
                // saved, so the deleted job stays gone.
                timerJob.Update();
            }
            RedirectToOperationsPage();
        }
    }
}
