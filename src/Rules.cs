/*
 * Validates a snapshot before any summary reads it. Normalize returns a copy that holds together: a
 * known schema version and origin, readable UTC times, an increasing window, and checks with a
 * known status word, each source once. Anything else is refused with InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RenveZa
{
    /// <summary>
    /// Both lists are matched with default string equality, so a value must match exactly, case
    /// included: "Live" or a null origin is refused.
    /// </summary>
    internal static class Rules
    {
        internal static readonly string[] Origins = { "live", "imported", "demo" };
        internal static readonly string[] Statuses = { "ok", "empty", "partial", "denied", "timeout", "unavailable", "failed" };

        /// <summary>
        /// The checks run in order and the first failure throws, so nothing half-built is returned.
        /// The result is a new Snapshot with new Check and Observation objects, and the input's
        /// lists are left untouched.
        /// </summary>
        internal static Snapshot Normalize(Snapshot snapshot)
        {
            if (snapshot == null || snapshot.checks == null) throw new InvalidDataException("The evidence is missing.");
            if (snapshot.schemaVersion != 1 && snapshot.schemaVersion != 2) throw new InvalidDataException("The evidence has an unsupported version.");
            if (!Origins.Contains(snapshot.origin)) throw new InvalidDataException("The evidence has an unknown origin.");
            // Both stamps are parsed before they are compared, so an unreadable one throws the
            // time message first. An equal start and end is refused, as is a reversed pair.
            if (Time(snapshot.startUtc) >= Time(snapshot.endUtc)) throw new InvalidDataException("The evidence window must have an increasing start and end.");
            // The collection stamp is only checked for readability; its value is never compared
            // with the window.
            Time(snapshot.collectedUtc);
            var copy = new Snapshot { schemaVersion = snapshot.schemaVersion, origin = snapshot.origin, startUtc = snapshot.startUtc,
                endUtc = snapshot.endUtc, collectedUtc = snapshot.collectedUtc, Restarts = snapshot.Restarts };
            // Ordinal comparison, so two sources that differ only in case count as distinct
            // sources.
            var sources = new HashSet<string>(StringComparer.Ordinal);
            foreach (Check check in snapshot.checks)
            {
                // A null check, an empty source name and a repeated source all raise this same
                // message.
                if (check == null || string.IsNullOrEmpty(check.source) || !sources.Add(check.source)) throw new InvalidDataException("Each source must appear once.");
                // A check with a null events list is refused here, under the status message, so
                // later code can read events without a null test.
                if (!Statuses.Contains(check.status) || check.events == null) throw new InvalidDataException("The evidence has an unknown status.");
                copy.checks.Add(new Check { source = check.source, status = check.status, detail = check.detail ?? "",
                    events = check.events.Select(e => {
                        // ToList runs this selector at once, so a null record or a bad time throws
                        // inside Normalize rather than when the list is read later.
                        if (e == null) throw new InvalidDataException("The evidence has an empty record.");
                        Time(e.timeUtc);
                        return new Observation { type = e.type, timeUtc = e.timeUtc, @ref = e.@ref, code = e.code, UpdateKey = e.UpdateKey, PackageBusy = e.PackageBusy };
                    }).ToList() });
            }
            return copy;
        }

        /// <summary>Reads a round-trip UTC string, such as Collector's stamps; anything else is refused.</summary>
        internal static DateTimeOffset Time(string value)
        {
            DateTimeOffset stamp;
            // The trailing Z is required even though K alone would also accept an offset such as
            // +00:00, so only UTC stamps pass. The F pattern allows zero to seven fraction digits,
            // and a value without seconds is refused.
            if (value == null || !value.EndsWith("Z", StringComparison.Ordinal) || !DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out stamp))
                throw new InvalidDataException("The evidence has an unreadable time.");
            return stamp;
        }
    }
}
