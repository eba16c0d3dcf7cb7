/*
 * Starts the settings pages as a separate server process on a free local port, then drives each
 * job page through a get, post, get, post cycle. One WebHost is shared by every test in PageTests,
 * so its farm and server outlive single tests. Post replays the hidden fields of the page just
 * fetched, so each post needs a fresh Get first. After a post the tests read the stored job
 * definitions directly, then check that the next rendering shows the saved values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace WelroNix.SharePoint.UserProfileWatch.Tests
{
    /// <summary>The central administration stand-in (stubs/web/start.sh) on a free port, with its own state folder.</summary>
    public sealed class WebHost : IDisposable
    {
        /// <summary>
        /// Created before the server starts and disposed only after the server is stopped, so the
        /// stored farm state lasts for the whole life of the host.
        /// </summary>
        readonly Farm farm = new Farm();
        readonly Process process;
        public readonly string Url;

        public WebHost()
        {
            // Port 0 lets the system pick an unused port; the listener is stopped at once so that
            // the script can bind the same number.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port;
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs", "web", "start.sh");
            // exec makes the script replace the bash shell, so process.Id is the script's own
            // process, which Dispose later signals; its output is discarded.
            process = Process.Start(new ProcessStartInfo("bash", "-c \"exec '" + script + "' " + port + " >/dev/null 2>&1\"") { UseShellExecute = false });
            // Polls until the page answers. Attempts 0 to 119 each wait 500 ms after a
            // WebException, about a minute in all. The failure at attempt 120 escapes the filter
            // and fails the constructor.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Get("/_admin/ProfileJobManager.aspx");
                    return;
                }
                catch (WebException) when (attempt < 120)
                {
                    Thread.Sleep(500);
                }
            }
        }

        public string Get(string page)
        {
            using (var client = new WebClient()) return client.DownloadString(Url + page);
        }

        /// <summary>Posts the page's form as it was rendered, with the given field values; expects the redirect.</summary>
        public void Post(string page, string rendered, params string[] fields)
        {
            // Collects hidden fields whose names start with two underscores, such as the view
            // state, but only when written in name, id, value order, so the post replies to that
            // exact rendering.
            var form = Regex.Matches(rendered, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"").Cast<Match>()
                .Select(m => m.Groups[1].Value + "=" + Uri.EscapeDataString(m.Groups[2].Value))
                .Concat(fields.Select((f, i) => i % 2 == 0 ? f + "=" + Uri.EscapeDataString(fields[i + 1]) : null).Where(f => f != null))
                .Concat(new[] { "SetTimerJobsButton=Save" });
            var request = (HttpWebRequest)WebRequest.Create(Url + page);
            request.Method = "POST";
            // Redirects are not followed, so the 302 and its Location header can be checked
            // instead of the page they point to.
            request.AllowAutoRedirect = false;
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] body = Encoding.ASCII.GetBytes(string.Join("&", form));
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.EndsWith("/_admin/operations.aspx", response.Headers["Location"]);
            }
        }

        public void Dispose()
        {
            // kill sends the default termination signal to the script's process; waiting on both
            // ensures the server is gone before the farm is disposed.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
            farm.Dispose();
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one WebHost for the class, hand it to every test and dispose
    /// it after the last one.
    /// </summary>
    public class PageTests : IClassFixture<WebHost>
    {
        readonly WebHost host;

        public PageTests(WebHost host)
        {
            this.host = host;
        }

        /// <summary>
        /// Joins four captures: the checked radio value, the UPSyncFields text, the selected
        /// interval and the connection text box. A missing element gives an empty part, which is
        /// why the image page ends in "| ".
        /// </summary>
        static string Shown(string html)
        {
            return string.Join(" | ",
                Regex.Match(html, "value=\"(\\w+)\" checked=\"checked\"").Groups[1].Value,
                Regex.Match(html, "value=\"([^\"]*)\" name=\"UPSyncFields\"").Groups[1].Value,
                Regex.Match(html, "selected=\"selected\" value=\"(\\d+)\"").Groups[1].Value,
                Regex.Match(html, "value=\"([^\"]*)\" name=\"txtConnectString\"").Groups[1].Value);
        }

        SPJobDefinition[] StoredJobs(string title)
        {
            // Reads the job definitions from the web application behind the host URL rather than
            // through the page, keeping those with the given title.
            return new SPSite(host.Url).WebApplication.JobDefinitions.Where(j => j.Title == title).ToArray();
        }

        [Fact]
        public void ProfileJobManagerStoresShowsAndRemovesTheImageJob()
        {
            const string page = "/_admin/ProfileJobManager.aspx";
            string first = host.Get(page);
            Assert.Equal("False | PictureURL | 30 | ", Shown(first));

            host.Post(page, first, "JobStatusList", "True", "UPSyncFields", "PictureURL,Photo", "IntervalMinutesDropDownList", "15");
            SPJobDefinition job = StoredJobs("WelroNix Profile Image Job").Single();
            Assert.Equal("PictureURL,Photo", job.Properties["WelroNix_ProfileJobFields"]);
            Assert.Equal(15, ((SPMinuteSchedule)job.Schedule).Interval);

            string second = host.Get(page);
            Assert.Equal("True | PictureURL,Photo | 15 | ", Shown(second));

            // Setting the status back to False removes the job outright, so no job with that title
            // remains.
            host.Post(page, second, "JobStatusList", "False", "UPSyncFields", "PictureURL", "IntervalMinutesDropDownList", "15");
            Assert.Empty(StoredJobs("WelroNix Profile Image Job"));
        }

        [Fact]
        public void SyncJobManagerStoresShowsAndRemovesTheSyncJob()
        {
            const string page = "/_admin/SyncJobManager.aspx";
            const string connection = "Server=127.0.0.1,14330;Database=SODMatrix;User ID=sync;Password=secret";
            string first = host.Get(page);
            Assert.Equal("False | SpouseName,SpouseEmail,SpousePhone,ChildName,WorkPhone,HomePhone,Fax,CellPhone | 30 | Server=sqlhost.example;Database=SODMatrix;Integrated Security=true", Shown(first));

            host.Post(page, first, "JobStatusList", "True", "UPSyncFields", "WorkPhone,HomePhone", "IntervalMinutesDropDownList", "15", "txtConnectString", connection);
            SPJobDefinition job = StoredJobs("ACC Profile Sync Job").Single();
            Assert.Equal("WorkPhone,HomePhone", job.Properties["ACC_ProfileJobFields"]);
            Assert.Equal(connection, job.Properties["ACC_ConnectionString"]);
            Assert.Equal(15, ((SPMinuteSchedule)job.Schedule).Interval);

            string second = host.Get(page);
            Assert.Equal("True | WorkPhone,HomePhone | 15 | " + connection, Shown(second));

            host.Post(page, second, "JobStatusList", "False", "UPSyncFields", "WorkPhone", "IntervalMinutesDropDownList", "15", "txtConnectString", connection);
            Assert.Empty(StoredJobs("ACC Profile Sync Job"));
        }
    }
}
