/*
 * Supplies the fixed strings shared by the admin page, the stsadm command and the timer job: the
 * job title used to find and delete the job, the property-bag key for its field list, and the
 * default field list.
 */
namespace WelroNix.SharePoint.UserProfileWatch
{
    /// <summary>
    /// Contains constants used throughout app
    /// </summary>
    static class Globals
    {
        internal static string WelroNixProfileSyncSettingsId
        {
            get { return "WelroNixProfileWatch"; }
        }
        /// <summary>
        /// The admin page finds the job by this exact title, so jobs saved under a different title
        /// would no longer be found or deleted.
        /// </summary>
        internal static string JobName
        {
            get { return "WelroNix Profile Image Job"; }
        }
        internal static string WelroNix_ProfileJobEnabled
        {
            get { return "WelroNix_ProfileJobEnabled"; }
        }
        internal static string WelroNix_ProfileJobFields
        {
            get { return "WelroNix_ProfileJobFields"; }
        }
        internal static string WelroNix_ProfileJobInterval
        {
            get { return "WelroNix_ProfileJobInterval"; }
        }

        /// <summary>
        /// Doubles as the comma-separated field list and as the admin page's default text.
        /// </summary>
        internal static string WelroNix_ProfileFields
        {
            get { return "PictureURL"; }
        }

    }
}
