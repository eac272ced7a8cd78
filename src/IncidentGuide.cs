/*
 * Guides for the sources that the incident review reads beyond Collector's own six: app crashes and
 * hangs in the Application log, and the storage errors that put files at risk, which are urgent.
 * Each names where its records live and how to explain them. PriorityAction puts file safety first
 * when an urgent guide found records, and MostSerious picks the gravest hardware record.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenveZa
{
    internal sealed class IncidentGuide
    {
        internal readonly string Name, Type, Channel;
        internal readonly string[] Providers;
        internal readonly int Id;
        internal readonly string Label, Meaning, Next;
        internal readonly bool Urgent;

        private IncidentGuide(string name, string type, string channel, string[] providers, int id, string label, string meaning, string next, bool urgent)
        {
            Name = name; Type = type; Channel = channel; Providers = providers; Id = id;
            Label = label; Meaning = meaning; Next = next; Urgent = urgent;
        }

        /// <summary>Collector appends these sources after its own, in this order.</summary>
        internal static readonly IncidentGuide[] All = {
            new IncidentGuide("AppCrash", "crash", "Application", new[] { "Application Error" }, 1000, "App crash records",
                "Windows recorded that an app closed unexpectedly.",
                "Search Start for View reliability history. Open the failure near that time and note the program name.", false),
            new IncidentGuide("AppHang", "hang", "Application", new[] { "Application Hang" }, 1002, "App not responding records",
                "Windows recorded that an app stopped responding and was closed.",
                "Search Start for View reliability history. Open the failure near that time and note the program name.", false),
            new IncidentGuide("DiskError", "disk", "System", new[] { "disk" }, 7, "Disk bad block records",
                "Windows found an area of a drive that could not be read. The drive may be failing.",
                "Copy your important files to another drive or cloud storage now, then ask a technician to check the drive.", true),
            new IncidentGuide("FileSystem", "filesystem", "System", new[] { "Ntfs", "Microsoft-Windows-Ntfs" }, 55, "File system corruption records",
                "Windows found damage in the file system of a drive. Files on it may be at risk.",
                "Copy your important files to another drive or cloud storage now, then ask a technician to check the drive.", true)
        };

        internal static IncidentGuide Find(string name) { return All.FirstOrDefault(g => g.Name == name); }

        /// <summary>The file-safety advice when an urgent guide's check holds records, else null.</summary>
        internal static string PriorityAction(Snapshot snapshot)
        {
            List<IncidentGuide> found = All.Where(g => g.Urgent && snapshot.checks.Any(c => c.source == g.Name && c.events.Count > 0)).ToList();
            if (found.Count == 0) return null;
            return "Windows recorded " + string.Join(" and ", found.Select(g => g.Label.ToLowerInvariant())) + " in this period. "
                + "Copy your important files to another drive or cloud storage before you try any repair, restart or update. "
                + "Avoid running disk repair tools until your files are safe.";
        }

        /// <summary>The hardware record of highest priority, the newest among equals, or null.</summary>
        internal static Observation MostSerious(Snapshot snapshot)
        {
            return snapshot.checks.Where(c => c.source == "WHEA").SelectMany(c => c.events).Where(e => HardwareGuide.Valid(e.type))
                .OrderByDescending(e => HardwareGuide.Priority(e.type)).ThenByDescending(e => Rules.Time(e.timeUtc)).FirstOrDefault();
        }
    }
}
