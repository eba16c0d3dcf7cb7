/*
 * Stores job definitions with a schedule and properties, then runs timer.exe, which executes the
 * stored jobs and writes their traces to its output. The tests check that output, the photo folder
 * or the database documents. The two UserProfSyncJob types share a full name, so the aliases tell
 * them apart.
 */
extern alias PhotoUpdate;
extern alias ProfileSync;
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using ImageJob = PhotoUpdate::WelroNix.SharePoint.UserProfileWatch.UserProfSyncJob;
using SyncJob = ProfileSync::WelroNix.SharePoint.UserProfileWatch.UserProfSyncJob;

namespace WelroNix.SharePoint.UserProfileWatch.Tests
{
    /// <summary>Jobs stored as the settings pages store them, then run by the timer stand-in.</summary>
    public class TimerJobTests
    {
        static SPWebApplication CentralAdmin
        {
            // Opens a new site on every access and returns the web application that holds the job
            // definitions.
            get { return new SPSite(Farm.CentralAdmin).WebApplication; }
        }

        static void Store(SPJobDefinition job, params string[] properties)
        {
            // This interval of 60 is what the image job later reports as "Interval 60".
            job.Schedule = new SPMinuteSchedule { BeginSecond = 0, EndSecond = 59, Interval = 60 };
            // Properties come as key, value pairs; an odd count throws.
            for (int i = 0; i < properties.Length; i += 2) job.Properties.Add(properties[i], properties[i + 1]);
            // Update persists the definition so that timer.exe, a separate process, can find it.
            job.Update();
        }

        static string RunTimer()
        {
            string output;
            Assert.Equal(0, Farm.Run("timer.exe", out output));
            return output;
        }

        [Fact]
        public void TimerRunsTheStoredImageJob()
        {
            using (var farm = new Farm())
            {
                string photos = farm.Photo("alice", 400, 200);
                Guid alice = farm.Profile("alice", "PreferredName=Alice", "PictureURL=/personal/alice/Photos/alice.png");
                // The change recorded with 50 is picked up by the job scheduled with an interval
                // of 60.
                farm.Change("alice", "PictureURL", 50);
                Store(new ImageJob("WelroNix Profile Image Job", CentralAdmin), "WelroNix_ProfileJobFields", "PictureURL");

                Assert.Contains("WelroNix Profile Sync Timer Job, Fields: PictureURL, Interval 60", RunTimer());
                Assert.True(File.Exists(Path.Combine(photos, alice + ".jpg")));
            }
        }

        [Fact]
        public void TimerRunsTheStoredSyncJob()
        {
            using (var farm = new Farm())
            using (var sql = new SqlServer())
            {
                farm.Profile("alice", "WorkPhone=555-0101");
                farm.Change("alice", "WorkPhone", 50);
                Store(new SyncJob("ACC Profile Sync Job", CentralAdmin), "ACC_ProfileJobFields", "WorkPhone", "ACC_ConnectionString", sql.ConnectionString);

                RunTimer();

                // The stored fields property limits the document to WorkPhone.
                Assert.Equal(new[] { "<SamsUpdate><UserID>alice</UserID><WorkPhone>555-0101</WorkPhone></SamsUpdate>" }, sql.Documents);
            }
        }

        [Fact]
        public void JobsWithoutTheirFieldsPropertyLogTheErrorAndRunWithTheFallbacks()
        {
            using (var farm = new Farm())
            using (var sql = new SqlServer())
            {
                farm.Profile("alice", "WorkPhone=555-0101");
                farm.Change("alice", "WorkPhone", 10);
                // The image job gets no properties, and the sync job lacks only its fields
                // property.
                Store(new ImageJob("WelroNix Profile Image Job", CentralAdmin));
                Store(new SyncJob("ACC Profile Sync Job", CentralAdmin), "ACC_ConnectionString", sql.ConnectionString);

                string output = RunTimer();

                Assert.Contains("Error Getting Profile Sync Job Properties.", output);
                // With the property missing, each job uses its property key as the field list, as
                // these trace lines show, and still runs to completion.
                Assert.Contains("WelroNix Profile Sync Timer Job : Sync Job Fields: WelroNix_ProfileJobFields", output);
                Assert.Contains("WelroNix Profile Image Update Job Complete", output);
                Assert.Contains("ACC Profile Sync Timer Job : Sync Job Fields: ACC_ProfileJobFields", output);
                Assert.Contains("ACC Profile Sync Timer Job : Done with retrieve.", output);
            }
        }
    }
}
