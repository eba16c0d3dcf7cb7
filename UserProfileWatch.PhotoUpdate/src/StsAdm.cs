/*
 * Adds an stsadm command that runs one photo-update pass on demand instead of waiting for the
 * timer job. Run lower-cases the command name and passes it to ExecuteProfileSync. That method
 * opens the site at the given url and builds a UserProfSync over its web application, with the
 * default field list and a look-back window in minutes. It then retrieves changes before resizing
 * images, and that order matters because UpdateImage only works on the users
 * RetrieveUserProfileChanges collected.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.StsAdmin;
using Microsoft.Office.Server.UserProfiles;

namespace WelroNix.SharePoint.UserProfileWatch
{
    public class StsAdm : ISPStsadmCommand
    {
        public string GetHelpMessage(string command)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\r\n\r\nManually runs the WelroNix User Profile Photo Update process.\r\n\r\nParameters:");
            sb.Append("\r\n\r\n-url <url to central administration>");
            sb.Append("\r\n\t[-queryinterval <change log query in minutes. Default is 60 minutes.>");
            return sb.ToString();
        }

        public int Run(string command, StringDictionary keyValues, out string output)
        {
            command = command.ToLowerInvariant();
            switch (command)
            {
                case "welronix-runprofileupdate":
                    return ExecuteProfileSync(keyValues, out output);
                default:
                    // Any other command name throws rather than returning an error code.
                    throw new InvalidOperationException();
            }
        }

        private int ExecuteProfileSync(StringDictionary keyValues, out string output)
        {

            int pollFrequency = 60;
            string profileFields = Globals.WelroNix_ProfileFields;

            StringBuilder sb = new StringBuilder();

            if (!keyValues.ContainsKey("url")) throw new Exception("url parameter is required");
            sb.AppendLine("Running WelroNix User Profile Watcher");
            // queryinterval sets how many minutes back the change log is read, 60 when absent; a
            // non-numeric value makes Convert.ToInt32 throw before any site is opened.
            if (keyValues.ContainsKey("queryinterval"))
                pollFrequency = Convert.ToInt32(keyValues["queryinterval"].ToString());
            else
                sb.AppendFormat("Using default query interval: {0}", pollFrequency.ToString());


            using (var spSite = new SPSite(keyValues["url"].ToString()))
            {
                var profSync = new UserProfSync(profileFields, pollFrequency, spSite.WebApplication);
                profSync.RetrieveUserProfileChanges();
                profSync.UpdateImage();
            }

            output = sb.ToString();
            return 0;
        }
    }
}
