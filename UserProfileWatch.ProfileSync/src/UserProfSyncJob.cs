using System;
using System.Text;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Diagnostics;
using System.Xml;


using Microsoft.Win32;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.Office.Server;

using WelroNix.SharePoint.Diagnostics;
using TraceSeverity = WelroNix.SharePoint.Diagnostics.TraceLogging.TraceSeverity;

namespace WelroNix.SharePoint.UserProfileWatch
{
    /// <summary>
    /// SharePoint Timer Job that polls for Profile Changes and initiates
    /// the synchronization with an external resource.
    /// </summary>
    public class UserProfSyncJob : SPJobDefinition
    {

        #region  Constructors
        /// <summary>
        /// Default Constructor, no options, no real use in this context
        /// </summary>
        public UserProfSyncJob()
            : base()
        {
        }

        /// <summary>
        /// SharePoint Standard Constructor
        /// </summary>
        /// <param name="jobName">Unique name for the job. Normally the same name as displayed in Timer Job Administration Console</param>
        /// <param name="service">SharePoint service instance for the current server</param>
        /// <param name="server">SharePoint server instance of the current SharePoint server</param>
        /// <param name="targetType">Is job a single server job or does it run on all SharePoint Servers</param>
        public UserProfSyncJob(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }

        /// <summary>
        /// Custom constructor that was used for this sample
        /// </summary>
        /// <param name="jobName"></param>
        /// <param name="webApplication"></param>
        public UserProfSyncJob(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.Job)
        {
            // Title is what the admin page matches on to find and delete this job, so it must stay
            // equal to the name passed in.
            this.Title = jobName;
            Debug.WriteLine(String.Format("Created ACC Profile Sync Timer Job: {0}", jobName));
            TraceLogger.LogMessage(String.Format("Created ACC Profile Sync Timer Job: {0}", jobName));
        }

        #endregion

        /// <summary>
        /// Overridden execute method that runs the timer job code.
        /// </summary>
        /// <param name="targetInstanceId">Id of the instance of the job from the schedule</param>
        public override void Execute(Guid targetInstanceId)
        {
            // Fallback window of 30 minutes, used only when the schedule below cannot be read.
            int nMinutes = 30;
            // Fallback is the property key name itself, not a field list, so a failed property
            // read leaves a string that matches no real profile field.
            string profileFields = Globals.ACC_ProfileJobFields;

            Debug.WriteLine("ACC Profile Sync Timer Job: Begin Execute.");
            TraceLogger.LogMessage("ACC Profile Sync Timer Job: Begin Execute.");

            try
            {
                //Get the values from the job properties
                profileFields = Properties[Globals.ACC_ProfileJobFields].ToString();
                // The change window equals the schedule interval, so each run looks back exactly
                // one interval. With a 15-minute schedule, a run at 10:15 covers changes since
                // 10:00.
                nMinutes = ((Schedule as SPMinuteSchedule).Interval);

                Debug.WriteLine(String.Format("ACC Profile Sync Timer Job, Fields: {0}, Interval {1}", profileFields, nMinutes.ToString()));
                TraceLogger.LogMessage(String.Format("ACC Profile Sync Timer Job, Fields: {0}, Interval {1}", profileFields, nMinutes.ToString()));
            }
            catch (Exception ex)
            {
                // Failures here are only logged; execution continues with the fallback window and
                // field string.
                Debug.WriteLine("Error gettting Job Properties");
                TraceLogger.LogMessage("Error Getting Profile Sync Job Properties.", TraceSeverity.CriticalEvent);
                TraceLogger.LogMessage(ex.Message, TraceSeverity.CriticalEvent);
            }

            //Create an instance of the syncronization job
            UserProfSync ups = new UserProfSync(profileFields, nMinutes,WebApplication);

            //set the sql connect string
            ups.sqlConnection = Properties[Globals.ACC_ConnectionString].ToString();

            //Retieve the user profile changes
            ups.RetrieveUserProfileChanges();

            //Update the external directory with those changes
            ups.UpdateExternalResource();



        }
    }

    /// <summary>
    /// Class that does the work of the Profile Sync Job Wrapper
    /// </summary>
    class UserProfSync
    {
        #region processing code
        /// <summary>
        /// Set by the caller before UpdateExternalResource is called; the empty default makes the
        /// connection open fail.
        /// </summary>
        public string sqlConnection = "";
        #endregion

        /// <summary>
        /// Private Variables
        /// </summary>
        #region internals
        private Hashtable changedUsers;
        private SPWebApplication webApp;
        /// <summary>
        /// Stored procedure that receives one XML document per changed user in its updateInfo
        /// parameter.
        /// </summary>
        private string sqlProc = "prcSharepoint_UpdateEmployee";
        private int _changeAge = 30;
        private string ProfileFields = String.Empty;
        #endregion

    /// <summary>
        /// Constructor for the sync object.
        /// </summary>
        /// <param name="changeFields"></param>
        /// <param name="changeAge"></param>
        /// <param name="webApplication"></param>
        #region construct
        public UserProfSync(string changeFields, int changeAge, SPWebApplication webApplication)
        {
            //Need to intialize synch keeper
            changedUsers = new Hashtable();
            // Minutes to look back from the current UTC time when querying the change log.
            _changeAge = changeAge;
            webApp = webApplication;
            // Comma-separated profile property names, used both to filter changes and to pick the
            // XML elements.
            ProfileFields = changeFields;
            Debug.WriteLine(string.Format("ACC Profile Sync Timer Job : Sync Job Fields: {0}", ProfileFields));
            TraceLogger.LogMessage(string.Format("ACC Profile Sync Timer Job : Sync Job Fields: {0}", ProfileFields));


        }

        #endregion

        /// <summary>
        /// This routine will retrieve a list of users who have had their profiles 
        /// changed in some way.
        /// </summary>
        public void RetrieveUserProfileChanges()
        {

            Debug.WriteLine("ACC Profile Sync Timer Job: Starting Retrieve");
            TraceLogger.LogMessage("ACC Profile Sync Timer Job: Starting Retrieve");

            // Profile manager bound to the service context of the job's web application.
            UserProfileManager profileMgr = new UserProfileManager(ServerContext.GetContext(webApp));

            //look back however long 
            DateTime dtPrevious = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(_changeAge));
            // Change token built from a point in time, so the query starts at the window edge
            // rather than at a stored token.
            UserProfileChangeToken changeToken = new UserProfileChangeToken(dtPrevious);

            //Instantiate a change query abject From the Product
            UserProfileChangeQuery changeQuery = new UserProfileChangeQuery(false, true);
            //Set the time
            changeQuery.ChangeTokenStart = changeToken;
            //Choose the change type we want to monitor
            changeQuery.UserProfile = true;
            // Both single- and multi-value property changes are requested so that either kind of
            // field in the list is caught.
            changeQuery.SingleValueProperty = true;
            changeQuery.MultiValueProperty = true;


            //Returns the changes for the query
            UserProfileChangeCollection changeColl = profileMgr.GetChanges(changeQuery);

            Debug.WriteLine(string.Format("User Profile Sync found {0} changes.", changeColl.Count.ToString()));

            TraceLogger.LogMessage(string.Format("User Profile Sync found {0} changes.", changeColl.Count.ToString()));

            // A user is added at most once per run; later changes for the same account are skipped
            // because the whole profile is stored and read again when writing.
            foreach (UserProfileChange change in changeColl)
            {
                if (change is UserProfilePropertyValueChange)
                {
                    //PropertyChange holds the profile and list changes
                    UserProfilePropertyValueChange propChange = (UserProfilePropertyValueChange)change;

                    //drop in the change if we know it is not already in the collection
                    if (changedUsers.Contains(propChange.AccountName) == false)
                    {
                        // Only a property named exactly in the comma-separated list passes.
                        if (Array.IndexOf(ProfileFields.Split(','), propChange.ProfileProperty.Name) >= 0)
                        {

                            // Reads the property's current value from the profile, not the value
                            // carried by the change record.
                            Debug.WriteLine(string.Format("--> User {0} Property: {1} type {2} value {3}", propChange.AccountName, propChange.ProfileProperty.Name, propChange.ChangeType.ToString(), Convert.ToString(propChange.ChangedUser[propChange.ProfileProperty.Name.ToString()].Value)));
                            TraceLogger.LogMessage(string.Format("--> User {0} Property: {1} type {2} value {3}", propChange.AccountName, propChange.ProfileProperty.Name, propChange.ChangeType.ToString(), Convert.ToString(propChange.ChangedUser[propChange.ProfileProperty.Name.ToString()].Value)));
                        
                            // add the Account Name as the key and the UserProfile Object as the
                            // thing we are looking for
                            changedUsers.Add(propChange.AccountName, propChange.ChangedUser);
                            
                        }
                    }
                }

            }

            Debug.WriteLine("ACC Profile Sync Timer Job: Done with Retrieve");
            TraceLogger.LogMessage("ACC Profile Sync Timer Job : Done with retrieve.");
        }


        /// <summary>
        /// This routine will write the actaul update to the external resource - a SQL Server Database
        /// </summary>
        public void UpdateExternalResource()
        {
            // Any failure stops the remaining users, is logged and fails the run; users already
            // sent stay sent.
            try
            {
                TraceLogger.LogMessage("ACC Profile Sync Timer Job: Opening database connection.");

                using (SqlConnection connection =
                    new SqlConnection(sqlConnection))
                {
                    connection.Open();

                    // One stored procedure call per changed user, all over a single open
                    // connection.
                    foreach (DictionaryEntry item in changedUsers)
                    {
                        Debug.WriteLine(string.Format("ACC Profile Sync Timer Job Update User: {0}", item.Key));
                        TraceLogger.LogMessage(string.Format("ACC Profile Sync Timer Job Update User: {0}", item.Key));
                        // The XML is built again from the live profile, so it reflects the values
                        // at send time.
                        string updateXml = ProcessXML(ProfileFields,(UserProfile)item.Value);
                        using (SqlCommand command = new SqlCommand())
                        {
                            command.Connection = connection;
                            command.CommandType = CommandType.StoredProcedure;
                            command.CommandText = sqlProc;
                            SqlParameter updateParam = command.Parameters.Add(
                            "updateInfo", SqlDbType.Xml);
                            updateParam.Value = updateXml;
                            command.ExecuteNonQuery();
                        }
                    }
                    connection.Close();
                }
                Debug.WriteLine("ACC Profile Sync Timer Job Database Update Complete");
                TraceLogger.LogMessage("ACC Profile Sync Timer Job Database Update Complete");
            }
            catch (Exception ex)
            {
                Debug.WriteLine(String.Format("Error posting to database: {0}", ex.Message));
                TraceLogger.LogMessage(String.Format("Error posting to database: {0}", ex.Message), TraceSeverity.CriticalEvent);
                throw;
            }
        }

        /// <summary>
        /// Build the XML we need, process the profile and associated fields.
        /// </summary>
        private string ProcessXML(string profileFields, UserProfile profile)
        {
            Debug.WriteLine("Processing XML");
            TraceLogger.LogMessage("ACC Profile Sync Timer Job: Process XML");

            // Indented output; the XML is sent as a string into an Xml-typed parameter.
            XmlWriterSettings settings = new XmlWriterSettings();
            StringBuilder sb = new StringBuilder();
            settings.Indent = true;
            try
            {
                

                // Field names are used as element names exactly as given, so a space after a comma
                // becomes part of the name.
                string[] fields = profileFields.Split(',');

                using (XmlWriter writer = XmlWriter.Create(sb, settings))
                {
                    writer.WriteStartElement("SamsUpdate");
                    // UserID comes first and is always present; it is the key the database side
                    // receives.
                    writer.WriteElementString("UserID", profile["AccountName"].Value.ToString());

                    foreach (string s in fields)
                    {
                        // A field that is missing or empty is logged and left out, so the document
                        // holds only the fields that could be read.
                        try
                        {
                            writer.WriteElementString(s, profile[s].Value.ToString());
                        }
                        catch (Exception ex2)
                        {
                            Debug.WriteLine("Error: Failed to retrieve Profile Field: " + s);
                            Debug.WriteLine(ex2.Message);
                            TraceLogger.LogMessage(String.Format("ACC Profile Sync Timer Job Error: Failed to retrieve Profile Field: {0}",s), TraceSeverity.High);
                            TraceLogger.LogMessage(ex2.Message, TraceSeverity.High);
                        }
                    }
                    writer.WriteEndElement();
                }
                Debug.WriteLine("XML Written");
                Debug.WriteLine(sb.ToString());
            }
            catch (Exception ex)
            {
                Debug.WriteLine(String.Format("ACC Profile Sync Timer Job Error writing XML: {0}", ex.Message));
                TraceLogger.LogMessage("ACC Profile Sync Timer Job Error writing XML.", TraceSeverity.High);
                TraceLogger.LogMessage(ex.Message, TraceSeverity.High);
                throw;
            }
            return sb.ToString();
        }


    }
}
