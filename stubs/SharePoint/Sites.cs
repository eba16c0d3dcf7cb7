// Stands in for SharePoint 2007's sites, webs, files and list items: files live under the state folder's sites/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal readonly Uri Url;

        /// <summary>
        /// Any URL is accepted here, unlike SharePoint, which throws FileNotFoundException when no
        /// site exists at the URL.
        /// </summary>
        public SPSite(string url)
        {
            Url = new Uri(url);
        }

        public SPWebApplication WebApplication
        {
            get { return new SPWebApplication(Url.GetLeftPart(UriPartial.Authority)); }
        }

        public SPWeb RootWeb
        {
            get { return new SPWeb(this); }
        }

        /// <summary>
        /// This does nothing in this stub; in SharePoint, disposing releases the site's unmanaged
        /// resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        public SPWeb(SPSite site)
        {
            Site = site;
        }

        public SPSite Site { get; private set; }

        public bool AllowUnsafeUpdates { get; set; }

        /// <summary>Takes an absolute or a server-relative URL.</summary>
        public SPFile GetFile(string url)
        {
            return new SPFile(this, new Uri(Site.Url, url));
        }

        public void Dispose()
        {
        }
    }

    public class SPFile
    {
        private readonly SPWeb web;
        private readonly Uri url;

        internal SPFile(SPWeb web, Uri url)
        {
            this.web = web;
            this.url = url;
        }

        public string Name
        {
            get { return Path.GetFileName(Uri.UnescapeDataString(url.AbsolutePath)); }
        }

        public string ServerRelativeUrl
        {
            get { return url.AbsolutePath; }
        }

        public SPFolder ParentFolder
        {
            get { return new SPFolder(web, new Uri(url, ".")); }
        }

        public SPListItem Item
        {
            get { return new SPListItem(web, StandInState.PathOf(url) + ".fields"); }
        }

        public Stream OpenBinaryStream()
        {
            return File.OpenRead(StandInState.PathOf(url));
        }
    }

    public class SPFolder
    {
        private readonly SPWeb web;
        private readonly Uri url;

        internal SPFolder(SPWeb web, Uri url)
        {
            this.web = web;
            this.url = url;
        }

        public string ServerRelativeUrl
        {
            get { return url.AbsolutePath.TrimEnd('/'); }
        }

        /// <summary>The folder's URL relative to its web.</summary>
        public string Url
        {
            get { return Uri.UnescapeDataString(new Uri(web.Site.Url.AbsoluteUri.TrimEnd('/') + "/").MakeRelativeUri(url).ToString()).TrimEnd('/'); }
        }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(web, url); }
        }
    }

    public class SPFileCollection
    {
        private readonly SPWeb web;
        private readonly Uri folderUrl;

        internal SPFileCollection(SPWeb web, Uri folderUrl)
        {
            this.web = web;
            this.folderUrl = folderUrl;
        }

        /// <summary>Writes what the stream holds from its current position.</summary>
        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            var url = new Uri(folderUrl, urlOfFile);
            string path = StandInState.PathOf(url);
            // An existing file gives an IOException in this stub, where SharePoint throws an
            // SPException.
            if (!overwrite && File.Exists(path)) throw new IOException("A file with the name " + urlOfFile + " already exists.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var target = File.Create(path)) file.CopyTo(target);
            return new SPFile(web, url);
        }
    }

    /// <summary>A file's list item; Update stores its fields as Name=value lines beside the file.</summary>
    public class SPListItem
    {
        private readonly string fieldsPath;
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>();

        internal SPListItem(SPWeb web, string fieldsPath)
        {
            Web = web;
            this.fieldsPath = fieldsPath;
            if (File.Exists(fieldsPath))
                foreach (string line in File.ReadAllLines(fieldsPath))
                    fields[line.Split('=')[0]] = line.Substring(line.IndexOf('=') + 1);
        }

        public SPWeb Web { get; private set; }

        public object this[string fieldName]
        {
            // Any field name is accepted and the value is kept as a string. There is no getter.
            // SharePoint's indexer can also be read, and it throws ArgumentException for a field
            // the list lacks.
            set { fields[fieldName] = Convert.ToString(value); }
        }

        public void Update()
        {
            File.WriteAllLines(fieldsPath, fields.Select(f => f.Key + "=" + f.Value));
        }
    }

    /// <summary>Site and web of the current request, one pair a request.</summary>
    public class SPContext
    {
        private SPContext(SPSite site)
        {
            Site = site;
            Web = site.RootWeb;
        }

        public static SPContext Current
        {
            get
            {
                // Outside a web request this throws a NullReferenceException, while SharePoint's
                // SPContext.Current gives null.
                var items = HttpContext.Current.Items;
                return (SPContext)(items["SPContext"] ?? (items["SPContext"] = new SPContext(new SPSite(HttpContext.Current.Request.Url.AbsoluteUri))));
            }
        }

        public SPSite Site { get; private set; }

        public SPWeb Web { get; private set; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>A random value of this web host's run, which another site cannot read from its pages.</summary>
        internal static readonly string FormDigest = Guid.NewGuid().ToString("N");

        /// <summary>Whether the request posts the form digest that the host's pages render.</summary>
        public static bool ValidateFormDigest()
        {
            return HttpContext.Current.Request.Form["__REQUESTDIGEST"] == FormDigest;
        }

        public static string GetFullUrl(SPSite site, string url)
        {
            return site.Url.GetLeftPart(UriPartial.Authority) + url;
        }
    }
}

namespace Microsoft.SharePoint.ApplicationPages
{
    /// <summary>Renders the form digest as the central administration master page does.</summary>
    public class GlobalAdminPageBase : System.Web.UI.Page
    {
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ClientScript.RegisterHiddenField("__REQUESTDIGEST", Microsoft.SharePoint.Utilities.SPUtility.FormDigest);
        }

        protected void RedirectToOperationsPage()
        {
            Response.Redirect("/_admin/operations.aspx");
        }
    }
}

namespace Microsoft.SharePoint.StsAdmin
{
    public interface ISPStsadmCommand
    {
        string GetHelpMessage(string command);

        int Run(string command, System.Collections.Specialized.StringDictionary keyValues, out string output);
    }
}
