// Stands in for Office Server's user profile service: profiles and their change log live in the state folder's profiles.txt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.Office.Server
{
    public class ServerContext
    {
        private ServerContext()
        {
        }

        /// <summary>
        /// The web application is ignored, so every context reads the same profiles.txt. Office
        /// Server returns the context of the shared services provider that serves that web
        /// application.
        /// </summary>
        public static ServerContext GetContext(SPWebApplication webApplication)
        {
            return new ServerContext();
        }
    }
}

namespace Microsoft.Office.Server.UserProfiles
{
    /// <summary>
    /// Reads and writes profiles.txt, whose lines are "profile ID PersonalSiteURL", then that
    /// profile's "Property=value" lines (AccountName among them), and "change AccountName Property UTCtime".
    /// </summary>
    public class UserProfileManager
    {
        private readonly List<UserProfile> profiles = new List<UserProfile>();
        private readonly List<string[]> changes = new List<string[]>();

        public UserProfileManager(ServerContext context)
        {
            string path = ProfilesPath;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] words = line.Trim().Split(' ');
                if (words[0] == "profile")
                    profiles.Add(new UserProfile(this, new Guid(words[1]), words[2]));
                else if (words[0] == "change")
                    changes.Add(words.Skip(1).Take(3).ToArray());
                else if (line.Contains("=") && !line.StartsWith("#"))
                    profiles.Last().Values[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1);
            }
        }

        private static string ProfilesPath
        {
            get { return Path.Combine(StandInState.Folder, "profiles.txt"); }
        }

        /// <summary>One property value change for each change record at or after the query's start, oldest first.</summary>
        public UserProfileChangeCollection GetChanges(UserProfileChangeQuery query)
        {
            var found = new UserProfileChangeCollection();
            // The query's change-type and object-type flags are never read, so every change of a
            // known account at or after the start time is returned. Office Server filters by those
            // flags.
            foreach (string[] change in changes.OrderBy(c => ParseTime(c[2])))
            {
                UserProfile profile = profiles.FirstOrDefault(p => string.Equals(p.AccountName, change[0], StringComparison.OrdinalIgnoreCase));
                if (profile != null && ParseTime(change[2]) >= query.ChangeTokenStart.Time)
                    found.Add(new UserProfilePropertyValueChange(profile, change[1]));
            }
            return found;
        }

        private static DateTime ParseTime(string utc)
        {
            return DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        internal void Commit(UserProfile profile, IEnumerable<string> changedProperties)
        {
            foreach (string property in changedProperties)
                changes.Add(new[] { profile.AccountName, property, DateTime.UtcNow.ToString("o") });
            var lines = new List<string>();
            foreach (UserProfile p in profiles)
            {
                lines.Add(string.Format("profile {0} {1}", p.ID, p.PersonalSiteUrl));
                lines.AddRange(p.Values.Select(v => v.Key + "=" + v.Value));
            }
            lines.AddRange(changes.Select(c => "change " + string.Join(" ", c)));
            File.WriteAllLines(ProfilesPath, lines);
        }
    }

    public class UserProfile
    {
        private readonly UserProfileManager manager;
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Changed = new HashSet<string>();
        internal readonly string PersonalSiteUrl;

        internal UserProfile(UserProfileManager manager, Guid id, string personalSiteUrl)
        {
            this.manager = manager;
            ID = id;
            PersonalSiteUrl = personalSiteUrl;
        }

        internal string AccountName
        {
            get { return this["AccountName"].Value as string; }
        }

        public Guid ID { get; private set; }

        public SPSite PersonalSite
        {
            get { return new SPSite(PersonalSiteUrl); }
        }

        /// <summary>
        /// Any property name gives a collection here, unlike Office Server, which throws
        /// PropertyNotDefinedException for a property the profile schema lacks.
        /// </summary>
        public UserProfileValueCollection this[string propertyName]
        {
            get { return new UserProfileValueCollection(this, propertyName); }
        }

        /// <summary>Saves the profile and adds a change record for each property set since the last commit.</summary>
        public void Commit()
        {
            manager.Commit(this, Changed);
            Changed.Clear();
        }
    }

    public class UserProfileValueCollection
    {
        private readonly UserProfile profile;
        private readonly string name;

        internal UserProfileValueCollection(UserProfile profile, string name)
        {
            this.profile = profile;
            this.name = name;
        }

        /// <summary>Null when the profile has no value for the property.</summary>
        public object Value
        {
            get
            {
                string value;
                return profile.Values.TryGetValue(name, out value) ? value : null;
            }
            set
            {
                // Values are stored as strings, so typed values come back as text, unlike Office
                // Server, which keeps the value's type.
                profile.Values[name] = Convert.ToString(value);
                profile.Changed.Add(name);
            }
        }
    }

    public class Property
    {
        public string Name { get; internal set; }
    }

    public enum ChangeTypes
    {
        Modify
    }

    public abstract class UserProfileChange
    {
    }

    public class UserProfilePropertyValueChange : UserProfileChange
    {
        internal UserProfilePropertyValueChange(UserProfile changedUser, string propertyName)
        {
            ChangedUser = changedUser;
            ProfileProperty = new Property { Name = propertyName };
        }

        public string AccountName
        {
            get { return ChangedUser.AccountName; }
        }

        public Property ProfileProperty { get; private set; }

        public ChangeTypes ChangeType
        {
            // Always Modify in this stub; Office Server also reports additions and deletions.
            get { return ChangeTypes.Modify; }
        }

        public UserProfile ChangedUser { get; private set; }
    }

    public class UserProfileChangeCollection : List<UserProfileChange>
    {
    }

    public class UserProfileChangeToken
    {
        internal readonly DateTime Time;

        public UserProfileChangeToken(DateTime time)
        {
            Time = time;
        }
    }

    public class UserProfileChangeQuery
    {
        public UserProfileChangeQuery(bool allChangeTypes, bool allObjectTypes)
        {
        }

        public UserProfileChangeToken ChangeTokenStart { get; set; }

        public bool UserProfile { get; set; }

        public bool SingleValueProperty { get; set; }

        public bool MultiValueProperty { get; set; }
    }
}
