using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.StsAdmin;


namespace WelroNix.SharePoint.UserProfileWatch
{
    /// <summary>
    /// STSADM command for manually running the user profile sync.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", 
        Justification = "This object does not own any disposable objects.")]
    public class StsAdm : ISPStsadmCommand
    {
        /// <summary>
        /// Gets the help message for the STSADM user profile sync operation.
        /// </summary>
        /// <param name="command">The current command being executed.</param>
        /// <returns>The help message for the specified command.</returns>
        public string GetHelpMessage(string command)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\r\n\r\nManually runs the ACC User Profile Update process.\r\n\r\nParameters:");
            sb.Append("\r\n\r\n-url <url to central administration>");
            sb.Append("\r\n\t[-queryinterval <change log query in minutes. Default is 60 minutes.>");
            sb.Append("\r\n\t[-profilefields <comma delimited list of profile fields (use the internal name)>");
            sb.Append("\r\n\t[-connectionstring <sql connection string>");
            return sb.ToString();
        }

        /// <summary>
        /// Runs the specified operation.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="keyValues">The key values.</param>
        /// <param name="output">The output.</param>
        /// <returns>An integer indicating results of the operation.</returns>
        public int Run(string command, StringDictionary keyValues, out string output)
        {
            // Command names are compared in lower case.
            command = command.ToLowerInvariant();

            switch (command)
            {
                case "acc-runprofilesync":
                    return ExecuteProfileSync(keyValues, out output);
            }

            // command does not fit any of the expected commands for this operation
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Executes the user profile sync operation.
        /// </summary>
        /// <param name="keyValues">The key values.</param>
        /// <param name="output">The output.</param>
        /// <returns>An integer indicating results of the operation.</returns>
        private int ExecuteProfileSync(StringDictionary keyValues, out string output)
        {
            // The default window here is 60 minutes, while the scheduled job defaults to 30.
            int nMinutes = 60;
            string profileFields = Globals.ACC_ProfileFields;
            string strConnection = Globals.ConnectionString;
            StringBuilder sb = new StringBuilder();

            if (!keyValues.ContainsKey("url"))
                throw new Exception("url parameter is required");
            sb.AppendLine("Running ACC User Profile Sync");
            if (keyValues.ContainsKey("queryinterval"))
                nMinutes = Convert.ToInt32(keyValues["queryinterval"].ToString());
            else
                sb.AppendFormat("Using default query interval: {0}", nMinutes.ToString());
                
            if (keyValues.ContainsKey("profilefields"))
                profileFields = keyValues["profilefields"].ToString();
            else
                sb.AppendFormat("Using default field list: {0}", profileFields);
            
            if (keyValues.ContainsKey("connectionstring"))
                strConnection = keyValues["connectionstring"].ToString();
            else
                sb.AppendFormat("Using default Connection String list: {0}", strConnection);

            // The site is opened only to reach its web application and is disposed afterwards
            // whether the sync succeeds or fails.
            SPSite site = new SPSite(keyValues["url"].ToString());
            try
            {

                UserProfSync ups = new UserProfSync(profileFields, nMinutes, site.WebApplication);
                ups.sqlConnection = strConnection;
                ups.RetrieveUserProfileChanges();
                ups.UpdateExternalResource();

            }
            finally
            {
                if (site != null)
                    site.Dispose();
            }
           


            // Output holds only the notes about defaults; sync errors go to the trace log, not to
            // this text.
            output = sb.ToString();
            return 0;
        }
    }
}
