/*
 * Holds the fixed strings shared by the admin page, the STSADM command and the timer job. These
 * are the job title used to find existing jobs, the keys under which values sit in the job's
 * property bag, and the default field list and connection string shown or used when no other value
 * is given.
 */
using Microsoft.SharePoint.Utilities;
using WelroNix.SharePoint.Diagnostics;

namespace WelroNix.SharePoint.UserProfileWatch
{

    internal static class Globals
    {
        public static string ACCProfileSyncSettingsId
        {
            get
            {
                return "ACCProfileSync";
            }
        }

        /// <summary>
        /// The admin page finds and deletes jobs by comparing titles with this exact string, so
        /// changing it leaves jobs created earlier unmatched.
        /// </summary>
        public static string JobName
        {
            get
            {
                return "ACC Profile Sync Job";
            }
        }

        public static string ACC_ProfileJobEnabled
        {
            get
            {
                return "ACC_ProfileJobEnabled";
            }
        }

        public static string ACC_ProfileJobFields
        {
            get
            {
                return "ACC_ProfileJobFields";
            }
        }


        public static string ACC_ProfileJobInterval
        {
            get
            {
                return "ACC_ProfileJobInterval";
            }
        }

        public static string ACC_ProfileFields
        {
            get
            {
                // When changes are matched, this list is split on commas with no trimming, so a
                // space after a comma would stop the next name from ever matching.
                return "SpouseName,SpouseEmail,SpousePhone,ChildName,WorkPhone,HomePhone,Fax,CellPhone";
            }
        }

        public static string ACC_ConnectionString
        {
            get
            {
                return "ACC_ConnectionString";
            }


        }

        public static string ConnectionString
        {
            get
            {
                return "Server=sqlhost.example;Database=SODMatrix;Integrated Security=true";
            }

        }
    }

}
