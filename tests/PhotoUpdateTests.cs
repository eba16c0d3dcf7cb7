/*
 * Runs the photo update command against a fresh farm in each test, either through the stsadm
 * executable or by calling StsAdm.Run directly. It then inspects the photo folders, the profile
 * text and the traces. The extern alias picks StsAdm from the photo update assembly, because
 * another assembly defines a type with the same full name.
 */
extern alias PhotoUpdate;
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;
using StsAdm = PhotoUpdate::WelroNix.SharePoint.UserProfileWatch.StsAdm;

namespace WelroNix.SharePoint.UserProfileWatch.Tests
{
    public class PhotoUpdateTests
    {
        static string RunUpdate(params string[] keyValues)
        {
            var values = new StringDictionary();
            // Pairs become dictionary entries, name first and value second; an odd count throws.
            for (int i = 0; i < keyValues.Length; i += 2) values[keyValues[i]] = keyValues[i + 1];
            string output;
            Assert.Equal(0, new StsAdm().Run("welronix-runprofileupdate", values, out output));
            return output;
        }

        [Fact]
        public void StsadmShrinksTheChangedLargePhotoAndLeavesTheSmallOne()
        {
            using (var farm = new Farm())
            {
                // Photo returns the account's photo folder, where converted files are written next
                // to the original.
                string alicePhotos = farm.Photo("alice", 400, 200);
                string bobPhotos = farm.Photo("bob", 100, 50);
                Guid alice = farm.Profile("alice", "PreferredName=Alice Anderson", "PictureURL=http://my.example/personal/alice/Photos/alice.png");
                // Alice's PictureURL is absolute while Bob's is site-relative, so both forms go
                // through the same run.
                Guid bob = farm.Profile("bob", "PreferredName=Bob Brown", "PictureURL=/personal/bob/Photos/bob.png");
                farm.Change("alice", "PictureURL", 10);
                farm.Change("bob", "PictureURL", 10);

                string output;
                Assert.Equal(0, Farm.Run("stsadm.exe", out output, "-o", "welronix-runprofileupdate", "-url", Farm.CentralAdmin));

                Assert.Contains("User Profile Sync found 2 changes.", output);
                using (var shrunk = Image.FromFile(Path.Combine(alicePhotos, alice + ".jpg")))
                {
                    Assert.Equal(ImageFormat.Jpeg, shrunk.RawFormat);
                    // The 400×200 image comes back as a 100×50 JPEG with the same 2:1 shape. Bob's
                    // image, already 100×50, gets no JPEG and keeps his URL.
                    Assert.Equal(new Size(100, 50), shrunk.Size);
                }
                // A side file next to the JPEG holds its list item fields, with the title taken
                // from PreferredName.
                Assert.Equal(new[] { "Title=Alice Anderson", "Description=System generated profile image of standard size. Do not delete." },
                    File.ReadAllLines(Path.Combine(alicePhotos, alice + ".jpg.fields")));
                // The new URL keeps the absolute host and path and replaces only the file name
                // with the profile's Guid.
                Assert.Contains("PictureURL=http://my.example/personal/alice/Photos/" + alice + ".jpg", farm.ProfilesText);
                Assert.False(File.Exists(Path.Combine(bobPhotos, bob + ".jpg")));
                Assert.Contains("PictureURL=/personal/bob/Photos/bob.png", farm.ProfilesText);
            }
        }

        [Fact]
        public void UsersWithoutAPictureDoNotStopTheOthers()
        {
            using (var farm = new Farm())
            {
                farm.Profile("absent", "PreferredName=No Picture");
                farm.Profile("empty", "PreferredName=Empty Picture", "PictureURL=");
                // These two changed users give no picture, one lacking PictureURL and one with an
                // empty value, yet the run must still return 0.
                farm.Change("absent", "PictureURL", 20);
                farm.Change("empty", "PictureURL", 20);
                foreach (string account in new[] { "alice", "bob", "carol", "dave" })
                {
                    farm.Photo(account, 200, 200);
                    farm.Profile(account, "PreferredName=" + account, "PictureURL=/personal/" + account + "/Photos/" + account + ".png");
                    farm.Change(account, "PictureURL", 10);
                }

                RunUpdate("url", Farm.CentralAdmin);

                foreach (string account in new[] { "alice", "bob", "carol", "dave" })
                    Assert.Equal(2, Directory.GetFiles(Path.Combine(farm.Folder, "sites", "my.example", "personal", account, "Photos"), "*.jpg*").Length);
            }
        }

        [Fact]
        public void QueryIntervalLeavesOlderChangesOut()
        {
            using (var farm = new Farm())
            {
                string photos = farm.Photo("alice", 400, 200);
                farm.Profile("alice", "PreferredName=Alice", "PictureURL=/personal/alice/Photos/alice.png");
                farm.Change("alice", "PictureURL", 5);

                // The change recorded with 5 lies outside a query interval of 1, so nothing is
                // found and only the original photo stays.
                RunUpdate("url", Farm.CentralAdmin, "queryinterval", "1");

                Assert.Contains("User Profile Sync found 0 changes.", farm.Traces);
                Assert.Single(Directory.GetFiles(photos));
            }
        }

        [Fact]
        public void HelpNamesTheParametersAndUrlIsRequired()
        {
            string help = new StsAdm().GetHelpMessage("welronix-runprofileupdate");
            Assert.Contains("-url <url to central administration>", help);
            Assert.Contains("-queryinterval", help);

            string output;
            // Assert.Throws needs the exact type, so Run must throw a plain Exception and not a
            // subclass.
            var error = Assert.Throws<Exception>(() => new StsAdm().Run("welronix-runprofileupdate", new StringDictionary(), out output));
            Assert.Equal("url parameter is required", error.Message);
        }
    }
}
