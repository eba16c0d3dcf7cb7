using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelroNix.SharePoint.UserProfileWatch.Tests
{
    /// <summary>
    /// A state folder for the SharePoint stand-in, named by SHAREPOINT_STATE for this process and the
    /// consoles it starts, with a trace listener that collects the parts' trace lines.
    /// </summary>
    sealed class Farm : IDisposable
    {
        public const string CentralAdmin = "http://ca.example:2007/";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "farm-" + Guid.NewGuid().ToString("N"));
        readonly StringBuilder profiles = new StringBuilder();
        readonly StringWriter trace = new StringWriter();
        readonly TextWriterTraceListener listener;

        public Farm()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("SHAREPOINT_STATE", Folder);
            listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
        }

        public string Traces
        {
            get { return trace.ToString(); }
        }

        /// <summary>Adds a profile with Name=value properties and returns its ID.</summary>
        public Guid Profile(string account, params string[] properties)
        {
            Guid id = Guid.NewGuid();
            profiles.AppendLine(string.Format("profile {0} http://my.example/personal/{1}", id, account));
            profiles.AppendLine("AccountName=" + account);
            foreach (string property in properties) profiles.AppendLine(property);
            return id;
        }

        public void Change(string account, string property, int minutesAgo)
        {
            profiles.AppendLine(string.Format("change {0} {1} {2:o}", account, property, DateTime.UtcNow.AddMinutes(-minutesAgo)));
            File.WriteAllText(Path.Combine(Folder, "profiles.txt"), profiles.ToString());
        }

        public string ProfilesText
        {
            get { return File.ReadAllText(Path.Combine(Folder, "profiles.txt")); }
        }

        /// <summary>Writes a PNG of that size on the account's personal site and returns the site's folder for it.</summary>
        public string Photo(string account, int width, int height)
        {
            string folder = Path.Combine(Folder, "sites", "my.example", "personal", account, "Photos");
            Directory.CreateDirectory(folder);
            using (var bitmap = new Bitmap(width, height)) bitmap.Save(Path.Combine(folder, account + ".png"), ImageFormat.Png);
            return folder;
        }

        /// <summary>Starts one of the stand-in consoles from the build folder.</summary>
        public static Process Start(string exe, params string[] args)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
        }

        /// <summary>Runs one of the stand-in consoles to its end; returns its exit code and output.</summary>
        public static int Run(string exe, out string output, params string[] args)
        {
            using (Process process = Start(exe, args))
            {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(listener);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>The SQL Server stand-in on a free loopback port, recording into its own file.</summary>
    sealed class SqlServer : IDisposable
    {
        readonly string store = Path.GetTempFileName();
        readonly Process process;
        public readonly string ConnectionString;

        public SqlServer()
        {
            process = Farm.Start("sqlserver.exe", "0", store);
            string port = process.StandardOutput.ReadLine().Split(':')[1];
            ConnectionString = "Server=127.0.0.1," + port + ";Database=SODMatrix;User ID=sync;Password=secret";
        }

        public string[] Documents
        {
            get { return File.ReadAllLines(store); }
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
            File.Delete(store);
        }
    }
}
