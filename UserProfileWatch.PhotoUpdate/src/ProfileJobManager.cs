using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls;

namespace WelroNix.SharePoint.UserProfileWatch
{
    /// <summary>
    /// Settings page for the profile image timer job; the job's presence in the web application is
    /// what counts as "enabled".
    /// </summary>
    public class ProfileJobManager : GlobalAdminPageBase
    {
        protected Literal ErrorMessageLiteral;
        protected RadioButtonList JobStatusList;
        protected TextBox UPSyncFields;
        protected DropDownList IntervalMinutesDropDownList;
        protected TextBox txtConnectString;

        protected override void OnLoad(EventArgs e)
        {
            // Set before the postback check so the job deletes and updates on submit are also
            // allowed, when the postback carries the page's valid form digest.
            SPContext.Current.Web.AllowUnsafeUpdates = !IsPostBack || SPUtility.ValidateFormDigest();

            // On postback keep what the user entered instead of reloading defaults.
            if (IsPostBack) return;

            //defaults
            JobStatusList.SelectedValue = "False";
            UPSyncFields.Text = Globals.WelroNix_ProfileFields;
            IntervalMinutesDropDownList.SelectedValue = "30";

            //check settings
            foreach (SPJobDefinition j in SPContext.Current.Site.WebApplication.JobDefinitions)
            {
                if (j.Title == Globals.JobName)
                {
                    JobStatusList.SelectedValue = "True";
                    // Throws if a job with this title has no fields property stored.
                    UPSyncFields.Text = (j.Properties[Globals.WelroNix_ProfileJobFields]).ToString();
                    // Assumes the stored job always has a minute schedule; any other schedule type
                    // throws here.
                    IntervalMinutesDropDownList.SelectedValue = ((SPMinuteSchedule)j.Schedule).Interval.ToString();
                }
            }
        }

        protected void SetTimerJobsButton_OnClick(object sender, EventArgs e)
        {
            SPWebApplication webApp = SPContext.Current.Site.WebApplication;
            // Removes every job with this title, so a save never leaves duplicates and "False"
            // simply leaves none; deletes from a copy, as the collection may not change while
            // it is enumerated.
            foreach (SPJobDefinition job in new List<SPJobDefinition>(webApp.JobDefinitions))
                if (job.Title == Globals.JobName) job.Delete();

            if (JobStatusList.SelectedValue == "True")
            {
                SPMinuteSchedule mSchedule = new SPMinuteSchedule();
                mSchedule.BeginSecond = 0;
                mSchedule.EndSecond = 59;
                // Interval comes from the drop-down, so it is always one of its listed minute
                // values.
                mSchedule.Interval = Convert.ToInt32(IntervalMinutesDropDownList.SelectedValue);

                UserProfSyncJob timerJob = new UserProfSyncJob(Globals.JobName, webApp);
                timerJob.Schedule = mSchedule;
                try
                {
                    // Add throws on a duplicate key; the job is new here, so the key is normally
                    // absent.
                    timerJob.Properties.Add(Globals.WelroNix_ProfileJobFields, UPSyncFields.Text);
                }
                catch (Exception)
                {
                    //it's probably fine; exists already         
                }
                timerJob.Update();
            }
             
            // The redirect runs whether or not a job was created.
            RedirectToOperationsPage();
        }
    }
}
