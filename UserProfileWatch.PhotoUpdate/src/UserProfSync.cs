/*
 * Finds users whose listed profile properties changed recently and shrinks their oversized profile
 * pictures. RetrieveUserProfileChanges reads the profile change log back a given number of minutes
 * and fills changedUsers, keyed by account name, with each matching user's profile. UpdateImage
 * must run afterwards and walks that table, loading each picture from the user's personal site.
 * When a picture exceeds 100 pixels on either side, resizeImage scales it and RenameImage saves it
 * as a JPEG named after the profile ID and points PictureURL at it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.Office.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using WelroNix.SharePoint.Diagnostics;

namespace WelroNix.SharePoint.UserProfileWatch
{
    class UserProfSync
    {
        /// <summary>
        /// Maps account name to UserProfile; each account is held once, however many of its changes
        /// the log returns.
        /// </summary>
        private Hashtable changedUsers;
        private int _changeAge = 30;
        /// <summary>
        /// Entries are not trimmed after splitting, so in "PictureURL, Title" the second entry is "
        /// Title" and a property named Title would not match.
        /// </summary>
        private String ProfileFields = string.Empty;
        private SPWebApplication webApp;

        public UserProfSync(string changeFields, int changeAge, SPWebApplication webApplication)
        {
            changedUsers = new Hashtable();


            _changeAge = changeAge;
            webApp = webApplication;
            ProfileFields = changeFields;

            // Log the Fields
            Debug.WriteLine(string.Format("WelroNix Profile Sync Timer Job : Sync Job Fields: {0}",ProfileFields));
            TraceLogger.LogMessage(string.Format("WelroNix Profile Sync Timer Job : Sync Job Fields: {0}", ProfileFields));
        }

        public void RetrieveUserProfileChanges()
        {
            Debug.WriteLine("WelroNix Profile Sync Timer Job: Starting Retrieve");
            TraceLogger.LogMessage("WelroNix Profile Sync Timer Job: Starting Retrieve");
            UserProfileManager profileMgr = new UserProfileManager(ServerContext.GetContext(webApp));
            // Get the changes made within the change age.
            DateTime lastChangeDateTime = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(_changeAge));
            // A token built from a time starts the query at that moment; for example, changeAge 30
            // at 12:00 UTC reads changes since 11:30 UTC.
            UserProfileChangeToken changeToken = new UserProfileChangeToken(lastChangeDateTime);
            UserProfileChangeQuery changeQuery = new UserProfileChangeQuery(false, true);

            //These have to be set in order to query changes
            changeQuery.ChangeTokenStart = changeToken;
            changeQuery.UserProfile = true;
            changeQuery.SingleValueProperty = true;
            changeQuery.MultiValueProperty = true;

            UserProfileChangeCollection changes = profileMgr.GetChanges(changeQuery);
            Debug.WriteLine("User Profile Sync found " + (changes.Count).ToString() + " changes.");
            TraceLogger.LogMessage("User Profile Sync found " + (changes.Count).ToString() + " changes.");
            foreach (UserProfileChange change in changes)
            {
                // Only property-value changes are considered; other kinds of change in the
                // collection are passed over.
                if (change is UserProfilePropertyValueChange)
                {
                    UserProfilePropertyValueChange propChange = ((UserProfilePropertyValueChange)change);
                    // Skips later changes for an account already stored, which also keeps
                    // Hashtable.Add from throwing on a duplicate key.
                    if(changedUsers.Contains(propChange.AccountName)) continue;   
                    // Only a property named exactly in the comma-separated field list matches.
                    if (Array.IndexOf(ProfileFields.Split(','), propChange.ProfileProperty.Name) >= 0)
                    {
                        Debug.WriteLine("--> User " + propChange.AccountName + " Property: " + propChange.ProfileProperty.Name + " type " + propChange.ChangeType.ToString() + " value " + Convert.ToString(propChange.ChangedUser[propChange.ProfileProperty.Name.ToString()].Value));
                        TraceLogger.LogMessage("--> User " + propChange.AccountName + " Property: " + propChange.ProfileProperty.Name + " type " + propChange.ChangeType.ToString() + " value " + Convert.ToString(propChange.ChangedUser[propChange.ProfileProperty.Name.ToString()].Value));
                        //put the changed user profile in hashtable
                        changedUsers.Add(propChange.AccountName, propChange.ChangedUser);
                    }

                }

            }
            Debug.WriteLine("WelroNix Profile Sync Timer Job: Done with Retrieve");
            TraceLogger.LogMessage("WelroNix Profile Sync Timer Job : Done with retrieve.");
        }

        /// <summary>
        /// Images of more than 100 pixels in either dimension are shrunk to fit inside 100 by 100.
        /// </summary>
        public void UpdateImage()
        {
            System.Drawing.Image inImage;
            int intWidth=100;
            int intHeight=100;
            string filename = string.Empty;
            // The outer catch only sees failures outside the per-user handlers, such as in logging
            // or enumeration, and it ends the whole pass.
            try
            {
                TraceLogger.LogMessage("WelroNix Profile Sync Timer Job: Updating image: " + ToString());
                foreach (DictionaryEntry entry in changedUsers)
                {
                    Debug.WriteLine("WelroNix Profile Sync Timer Job Update User: " + entry.Key);
                    TraceLogger.LogMessage("WelroNix Profile Sync Timer Job Update User: " + entry.Key);

                    UserProfile profile = (UserProfile)entry.Value;

                    //get the file 
                    try
                    {
                        // PictureURL is read whatever the configured field list is, so a user
                        // matched on another property is still processed through this picture.
                        filename = profile["PictureURL"].Value.ToString();  //if this is null then will throw exception
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("Filename is empty");
                        Debug.WriteLine(ex.Message);
                        continue;   // get to the next one
                    }
                    if (filename == string.Empty)
                    {
                        Debug.WriteLine("Filename is empty");
                        continue;   // get to the next one
                    }

                    // A failure on one user's picture is logged here and the loop moves on to the
                    // next user.
                    try
                    {
                        //process the file
                        Debug.WriteLine("Process the file");
                        // The personal site and its root web are disposed at the end of each user;
                        // the picture is looked up through that root web.
                        using (var site = profile.PersonalSite)
                        using (var web = site.RootWeb)
                        {
                            SPFile file = web.GetFile(filename);
                            using (Stream fileStream = file.OpenBinaryStream())
                            using (inImage = System.Drawing.Image.FromStream(fileStream))
                            {
                                // For example, 400x300 exceeds the box and is resized, while
                                // 100x80 is left as is and its PictureURL stays untouched.
                                if (inImage.Height > intHeight || inImage.Width > intWidth)
                                {
                                    // Reassigning inImage does not change what the outer using
                                    // disposes: that using still disposes the original image, and
                                    // this inner using disposes the resized bitmap.
                                    using (inImage = resizeImage(inImage, new Size(intWidth, intHeight)))
                                        RenameImage(inImage, file, profile);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("WelroNix Profile Sync Timer Job: Exception");
                        Debug.WriteLine(ex.Message);
                        TraceLogger.LogMessage("WelroNix Profile Sync Timer Job : Exception: ",ex);
                    } //end try

                }
                Debug.WriteLine("WelroNix Profile Image Update Timer Job Complete");
                TraceLogger.LogMessage("WelroNix Profile Image Update Job Complete");
            }
            catch(Exception e)
            {
                Debug.WriteLine(string.Format("Error updating image: {0}",e.Message));
                TraceLogger.LogMessage(string.Format("Error updating image: {0}", e.Message),TraceLogging.TraceSeverity.Error);
            }
        }

        /// <summary>
        /// Saves the resized image beside the original as the profile ID plus .jpg and repoints the
        /// profile at it; the original file stays in the folder.
        /// </summary>
        public void RenameImage(System.Drawing.Image image, SPFile file, UserProfile profile)
        {
            Debug.WriteLine(string.Format("Rename the file {0} to {1}", file.Name, profile.ID));
            Debug.WriteLine("Server Rel: " + file.ParentFolder.ServerRelativeUrl);
            Debug.WriteLine("ParentFolder: " + file.ParentFolder.Url);

            SPFolder folder = file.ParentFolder;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // A null PreferredName value throws here, before anything is written, and
                // UpdateImage's per-user catch logs it.
                Debug.WriteLine("Profile.Name: " + profile["PreferredName"].Value.ToString());
                // Rewound after saving, as Add reads the stream from its current position.
                image.Save(memoryStream, ImageFormat.Jpeg);
                memoryStream.Position = 0;
                Debug.WriteLine(string.Format("Write {0}{1}", profile.ID, ".jpg"));
                string filename = string.Format("{0}{1}", profile.ID, ".jpg");
                // Overwrite is true, so a later run for the same user replaces the earlier
                // generated file instead of failing.
                SPFile fileNew = folder.Files.Add(filename, memoryStream, true);

                SPListItem fileNewItem = fileNew.Item;

                fileNewItem["Title"] = profile["PreferredName"].Value.ToString();
                fileNewItem["Description"] = "System generated profile image of standard size. Do not delete.";
                fileNewItem.Update();

                Debug.WriteLine("Holy Cow....it worked!");
                Debug.WriteLine("Update the Profile: " + SPUtility.GetFullUrl(file.Item.Web.Site, fileNew.ServerRelativeUrl));

                // PictureURL becomes the absolute URL of the new file; if the commit shows up in a
                // later change query, the new image already fits the box and is left alone.
                profile["PictureURL"].Value = SPUtility.GetFullUrl(file.Item.Web.Site, fileNew.ServerRelativeUrl);
                profile.Commit();

            }
        }

        /// <summary>
        /// Scales by the smaller of the two ratios so the result fits inside size and keeps its
        /// aspect ratio; for example, 400x300 into 100x100 gives ratios 0.25 and 0.333, so 0.25 is
        /// used and the result is 100x75.
        /// </summary>
        private System.Drawing.Image resizeImage(System.Drawing.Image imgToResize, Size size)
        {
            int sourceWidth = imgToResize.Width;
            int sourceHeight = imgToResize.Height;

            float nPercent = 0;
            float nPercentW = 0;
            float nPercentH = 0;

            nPercentW = ((float)size.Width / (float)sourceWidth);
            nPercentH = ((float)size.Height / (float)sourceHeight);

            if (nPercentH < nPercentW)
                nPercent = nPercentH;
            else
                nPercent = nPercentW;

            // The int cast truncates. A very thin image can round to zero, for example 1000x5
            // becomes 100x0, and Bitmap then throws, which the per-user catch in UpdateImage logs.
            int destWidth = (int)(sourceWidth * nPercent);
            int destHeight = (int)(sourceHeight * nPercent);

            Bitmap b = new Bitmap(destWidth, destHeight);
            Graphics g = Graphics.FromImage(b);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            g.DrawImage(imgToResize, 0, 0, destWidth, destHeight);
            g.Dispose();

            return b;
        }
    }
}
