// Stands in for SharePoint 2007's timer service: loads every job stored in the state folder back
// through its own class and calls Execute once on each, then exits.
using System;
using System.Diagnostics;
using Microsoft.SharePoint.Administration;

static class Program
{
    static int Main()
    {
        Trace.Listeners.Add(new ConsoleTraceListener(true));
        int failed = 0;
        foreach (SPJobDefinition job in SPJobDefinition.LoadAll())
        {
            Console.WriteLine("Running " + job.Title + " (" + job.GetType().Assembly.GetName().Name + ")");
            try
            {
                job.Execute(Guid.NewGuid());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(job.Title + " failed: " + ex.Message);
                failed++;
            }
        }
        return failed;
    }
}
