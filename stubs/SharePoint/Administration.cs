// Stands in for SharePoint 2007's web applications and timer job definitions: jobs are stored as text files in the state folder's jobs/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>Known by the scheme, host and port of its URLs.</summary>
    public class SPWebApplication
    {
        internal readonly string Url;

        internal SPWebApplication(string url)
        {
            Url = url;
        }

        /// <summary>This web application's stored jobs, each loaded back as its own class.</summary>
        public List<SPJobDefinition> JobDefinitions
        {
            get { return SPJobDefinition.LoadAll().Where(j => j.WebApplication != null && j.WebApplication.Url == Url).ToList(); }
        }
    }

    public class SPService
    {
    }

    public class SPServer
    {
    }

    public enum SPJobLockType
    {
        Job
    }

    public abstract class SPSchedule
    {
    }

    public class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond { get; set; }

        public int EndSecond { get; set; }

        public int Interval { get; set; }
    }

    public class SPJobDefinition
    {
        private string storedPath;

        public SPJobDefinition()
        {
            Properties = new Hashtable();
        }

        /// <summary>
        /// The service, server and lock type are ignored in this stub, unlike SharePoint, which
        /// keeps them on the job definition as its Service, Server and LockType.
        /// </summary>
        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
            : this()
        {
            Name = name;
        }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
            : this()
        {
            Name = name;
            WebApplication = webApplication;
        }

        public string Name { get; set; }

        public string Title { get; set; }

        public Hashtable Properties { get; private set; }

        public SPSchedule Schedule { get; set; }

        public SPWebApplication WebApplication { get; private set; }

        public virtual void Execute(Guid targetInstanceId)
        {
        }

        /// <summary>Stores the job as lines of "key value"; string properties as "property key=value".</summary>
        public void Update()
        {
            CheckRequest();
            string folder = Path.Combine(StandInState.Folder, "jobs");
            Directory.CreateDirectory(folder);
            // Each new job object gets a new file, so two jobs with one name on one web
            // application are both kept; SharePoint refuses a second persisted object with the
            // same name and parent.
            if (storedPath == null) storedPath = Path.Combine(folder, Guid.NewGuid() + ".txt");
            var lines = new List<string> { "type " + GetType().AssemblyQualifiedName, "name " + Name, "title " + Title };
            if (WebApplication != null) lines.Add("webapplication " + WebApplication.Url);
            var minutes = Schedule as SPMinuteSchedule;
            if (minutes != null) lines.Add(string.Format("schedule {0} {1} {2}", minutes.BeginSecond, minutes.EndSecond, minutes.Interval));
            // Only string property values are written, so other values are lost on reload;
            // SharePoint also persists serializable values.
            foreach (DictionaryEntry p in Properties)
                if (p.Value is string) lines.Add("property " + p.Key + "=" + p.Value);
            File.WriteAllLines(storedPath, lines);
        }

        public void Delete()
        {
            CheckRequest();
            File.Delete(storedPath);
        }

        /// <summary>Within a web request, a change needs the current web's AllowUnsafeUpdates or a valid form digest.</summary>
        private static void CheckRequest()
        {
            if (System.Web.HttpContext.Current != null && !SPContext.Current.Web.AllowUnsafeUpdates && !Microsoft.SharePoint.Utilities.SPUtility.ValidateFormDigest())
                throw new InvalidOperationException("The security validation for this page is invalid.");
        }

        /// <summary>Every stored job of the farm, each created through its own class's parameterless constructor.</summary>
        internal static List<SPJobDefinition> LoadAll()
        {
            var jobs = new List<SPJobDefinition>();
            string folder = Path.Combine(StandInState.Folder, "jobs");
            if (!Directory.Exists(folder)) return jobs;
            foreach (string path in Directory.GetFiles(folder, "*.txt").OrderBy(p => File.GetLastWriteTimeUtc(p)))
            {
                var entries = File.ReadAllLines(path).Select(l => l.Split(new[] { ' ' }, 2)).ToLookup(l => l[0], l => l.Length > 1 ? l[1] : "");
                var job = (SPJobDefinition)Activator.CreateInstance(Type.GetType(entries["type"].First(), true));
                job.storedPath = path;
                job.Name = entries["name"].FirstOrDefault();
                job.Title = entries["title"].FirstOrDefault();
                foreach (string url in entries["webapplication"]) job.WebApplication = new SPWebApplication(url);
                foreach (string schedule in entries["schedule"])
                {
                    int[] s = schedule.Split(' ').Select(int.Parse).ToArray();
                    job.Schedule = new SPMinuteSchedule { BeginSecond = s[0], EndSecond = s[1], Interval = s[2] };
                }
                foreach (string property in entries["property"])
                    job.Properties[property.Split('=')[0]] = property.Substring(property.IndexOf('=') + 1);
                jobs.Add(job);
            }
            return jobs;
        }
    }
}
