/*
 * Runs the profile sync command against a fresh farm and a SqlServer instance, then checks the XML
 * documents written to the database. One document is expected per changed user whose change
 * touches a listed field. Each document holds every listed field that the profile has.
 */
extern alias ProfileSync;
using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Linq;
using Xunit;
using StsAdm = ProfileSync::WelroNix.SharePoint.UserProfileWatch.StsAdm;

namespace WelroNix.SharePoint.UserProfileWatch.Tests
{
    public class ProfileSyncTests
    {
        static void RunSync(string connectionString)
        {
            // Every run through RunSync lists WorkPhone and HomePhone as the fields to send.
            var values = new StringDictionary { { "url", Farm.CentralAdmin }, { "profilefields", "WorkPhone,HomePhone" }, { "connectionstring", connectionString } };
            string output;
            Assert.Equal(0, new StsAdm().Run("acc-runprofilesync", values, out output));
        }

        [Fact]
        public void StsadmSendsOneDocumentPerChangedUserWithTheListedFields()
        {
            using (var farm = new Farm())
            using (var sql = new SqlServer())
            {
                farm.Profile("alice", "WorkPhone=555-0101", "HomePhone=555-0102", "CellPhone=555-0103");
                farm.Profile("bob", "WorkPhone=555-0201", "HomePhone=555-0202");
                farm.Profile("carol", "WorkPhone=555-0301", "Department=Sales");
                farm.Change("alice", "WorkPhone", 10);
                farm.Change("bob", "HomePhone", 10);
                // Carol's change is to Department, which is not listed, so she gets no document
                // even though her WorkPhone is listed.
                farm.Change("carol", "Department", 10);

                string output;
                Assert.Equal(0, Farm.Run("stsadm.exe", out output, "-o", "acc-runprofilesync", "-url", Farm.CentralAdmin,
                    "-profilefields", "WorkPhone,HomePhone,CellPhone", "-connectionstring", sql.ConnectionString));

                Assert.Contains("ACC Profile Sync Timer Job Database Update Complete", output);
                // Alice's document carries all three listed fields though only WorkPhone changed.
                // Bob's leaves out CellPhone, which his profile lacks.
                Assert.Equal(new[]
                {
                    "<SamsUpdate><UserID>alice</UserID><WorkPhone>555-0101</WorkPhone><HomePhone>555-0102</HomePhone><CellPhone>555-0103</CellPhone></SamsUpdate>",
                    "<SamsUpdate><UserID>bob</UserID><WorkPhone>555-0201</WorkPhone><HomePhone>555-0202</HomePhone></SamsUpdate>"
                }, sql.Documents.OrderBy(d => d));
            }
        }

        [Fact]
        public void TwoChangesOfOneUserSendOneDocument()
        {
            using (var farm = new Farm())
            using (var sql = new SqlServer())
            {
                farm.Profile("alice", "WorkPhone=555-0101", "HomePhone=555-0102");
                farm.Change("alice", "WorkPhone", 10);
                // Two changes of the same user inside the window are merged into one document.
                farm.Change("alice", "HomePhone", 5);

                RunSync(sql.ConnectionString);

                Assert.Single(sql.Documents);
            }
        }

        [Fact]
        public void AConnectionThatCannotOpenIsLoggedAndFailsTheCommand()
        {
            using (var farm = new Farm())
            {
                farm.Profile("alice", "WorkPhone=555-0101");
                farm.Change("alice", "WorkPhone", 10);

                // No SqlServer is started here. Port 1 with a two second timeout makes the open
                // fail quickly, and the SqlException escapes Run instead of becoming a return
                // code.
                Assert.Throws<SqlException>(() => RunSync("Server=127.0.0.1,1;Database=SODMatrix;User ID=sync;Password=secret;Connect Timeout=2"));

                Assert.Contains("Error posting to database", farm.Traces);
            }
        }

        [Fact]
        public void HelpNamesTheParametersAndUrlIsRequired()
        {
            string help = new StsAdm().GetHelpMessage("acc-runprofilesync");
            Assert.Contains("-url <url to central administration>", help);
            Assert.Contains("-profilefields", help);
            Assert.Contains("-connectionstring <sql connection string>", help);

            string output;
            // Assert.Throws checks the exact type, so a missing url must raise a plain Exception.
            var error = Assert.Throws<Exception>(() => new StsAdm().Run("acc-runprofilesync", new StringDictionary(), out output));
            Assert.Equal("url parameter is required", error.Message);
        }
    }
}
