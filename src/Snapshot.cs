/*
 * The evidence of one review: its window, when it was collected, where it came from and one Check
 * per source. The lower-case names are the evidence's own field names, as they appear in a case
 * file's JSON. Restarts holds a custom range's restart evidence and stays out of the JSON.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RenveZa
{
    internal sealed class Snapshot
    {
        /// <summary>1 for the built-in example (generic hardware records), 2 for Collector's typed ones.</summary>
        public int schemaVersion = 1;
        /// <summary>"live", "imported" or "demo".</summary>
        public string origin;
        /// <summary>Round-trip UTC strings.</summary>
        public string startUtc, endUtc, collectedUtc;
        public List<Check> checks = new List<Check>();
        [ScriptIgnore]
        public RestartReview.RangeEvidence Restarts;
    }
}
