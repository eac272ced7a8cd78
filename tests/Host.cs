using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The stand-ins read their host data from the process environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenveZa.Tests
{
    /// <summary>
    /// Host data that a test writes for the stand-ins: event log channels and a WMI repository in a
    /// folder of its own, which the environment points at until it is disposed.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "renveza-" + Guid.NewGuid().ToString("N"));

        internal Host()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "events"));
            Environment.SetEnvironmentVariable("EVENTLOG_STANDIN_FOLDER", Path.Combine(Folder, "events"));
            Environment.SetEnvironmentVariable("WMI_STANDIN_REPOSITORY", Path.Combine(Folder, "wmi.xml"));
        }

        internal Host Channel(string name, params string[] events)
        {
            File.WriteAllText(Path.Combine(Folder, "events", name + ".xml"), "<Events>" + string.Concat(events) + "</Events>");
            return this;
        }

        internal static string Event(string provider, int id, DateTimeOffset time, long record, string channel = "System", string data = "")
        {
            return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='" + provider + "'/><EventID>"
                + id + "</EventID><TimeCreated SystemTime='" + time.UtcDateTime.ToString("o", CultureInfo.InvariantCulture) + "'/><EventRecordID>"
                + record + "</EventRecordID><Channel>" + channel + "</Channel></System><EventData>" + data + "</EventData></Event>";
        }

        /// <summary>Namespaces of classes; a class is its name, its typed properties and its instances' attributes.</summary>
        internal Host Wmi(params string[] namespaces)
        {
            File.WriteAllText(Path.Combine(Folder, "wmi.xml"), "<repository>" + string.Concat(namespaces) + "</repository>");
            return this;
        }

        internal static string Space(string name, params string[] classes) { return "<namespace name='" + name + "'>" + string.Concat(classes) + "</namespace>"; }

        internal static string Class(string name, string properties, params string[] instances)
        {
            return "<class name='" + name + "'>" + string.Concat(properties.Split(',').Select(p => p.Split(':')).Select(p => "<property name='" + p[0] + "' type='" + p[1] + "'/>"))
                + string.Concat(instances.Select(i => "<instance " + i + "/>")) + "</class>";
        }

        /// <summary>Runs the message loop until the condition holds, as the program's own loop would.</summary>
        internal static void Pump(Func<bool> done, int seconds = 20)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done(), "timed out waiting");
        }

        internal static T Find<T>(Control root, string name) where T : Control { return (T)root.Controls.Find(name, true).Single(); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("EVENTLOG_STANDIN_FOLDER", null);
            Environment.SetEnvironmentVariable("WMI_STANDIN_REPOSITORY", null);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
