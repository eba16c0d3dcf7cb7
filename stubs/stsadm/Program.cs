// Stands in for SharePoint 2007's stsadm.exe: finds a command's class through the stsadmcommands.*.xml
// registrations beside it, then calls Run (-o) or GetHelpMessage (-help) and prints the output.
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.StsAdmin;

static class Program
{
    static int Main(string[] args)
    {
        Trace.Listeners.Add(new ConsoleTraceListener(true));
        var keyValues = new StringDictionary();
        // Arguments are taken in name-value pairs, so a switch given without a value shifts every
        // later pair; stsadm itself accepts such switches.
        for (int i = 0; i + 1 < args.Length; i += 2) keyValues[args[i].TrimStart('-')] = args[i + 1];
        string command = keyValues["o"] ?? keyValues["help"];
        string className = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "stsadmcommands.*.xml")
            .SelectMany(f => XDocument.Load(f).Root.Elements("command"))
            .Where(c => string.Equals((string)c.Attribute("name"), command, StringComparison.OrdinalIgnoreCase))
            .Select(c => (string)c.Attribute("class")).FirstOrDefault();
        if (className == null)
        {
            Console.Error.WriteLine("Usage: stsadm -o <operation> [-name value]... | stsadm -help <operation>; unknown operation: " + command);
            return 1;
        }
        var handler = (ISPStsadmCommand)Activator.CreateInstance(Type.GetType(className, true));
        if (keyValues["o"] == null)
        {
            Console.WriteLine(handler.GetHelpMessage(command));
            return 0;
        }
        keyValues.Remove("o");
        try
        {
            string output;
            int result = handler.Run(command, keyValues, out output);
            Console.WriteLine(output);
            return result;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
