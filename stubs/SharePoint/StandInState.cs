// Stands in for SharePoint 2007: the farm's state lives in the one folder that SHAREPOINT_STATE names.
using System;
using System.IO;

namespace Microsoft.SharePoint
{
    internal static class StandInState
    {
        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("SHAREPOINT_STATE");
                if (string.IsNullOrEmpty(folder)) throw new InvalidOperationException("SHAREPOINT_STATE names no state folder");
                return folder;
            }
        }

        /// <summary>The file under sites/ that a URL maps to, by host (and port) and path.</summary>
        public static string PathOf(Uri url)
        {
            return Path.Combine(Folder, "sites", url.Authority.Replace(':', '_'), Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'));
        }
    }
}
