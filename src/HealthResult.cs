/*
 * One result of the PC check: its category key, state, a one-line brief, the detail, the next step
 * and where the reading came from. Limited marks a result whose reading was incomplete. Status is
 * the short badge word, the same five words that a saved check's marks use.
 */
using System;
using RenveZa.History;

namespace RenveZa
{
    internal sealed class HealthResult
    {
        internal readonly string Key, Brief, Detail, Next, Source;
        internal readonly HealthState State;
        internal readonly bool Limited;
        /// <summary>The time of the event behind the result, offered to the incident guide.</summary>
        internal DateTimeOffset? Incident { get; set; }

        internal HealthResult(string key, HealthState state, string brief, string detail, string next, string source, bool limited)
        {
            Key = key; State = state; Brief = brief; Detail = detail; Next = next; Source = source; Limited = limited;
        }

        internal string Title { get { return HealthScan.Title(Key); } }

        /// <summary>The badge word: the mark LocalCheckup.FromReport gives, and Not applicable.</summary>
        internal string Status
        {
            get
            {
                return Word(State == HealthState.Review ? (Limited ? Mark.LimitedReview : Mark.Review)
                    : State == HealthState.Clear ? (Limited ? Mark.Incomplete : Mark.NoAlert)
                    : State == HealthState.NotApplicable ? Mark.NotApplicable : Mark.Incomplete);
            }
        }

        internal static string Word(Mark mark)
        {
            switch (mark)
            {
                case Mark.NoAlert: return "No alert";
                case Mark.Review: return "Review";
                case Mark.LimitedReview: return "Limited review";
                case Mark.NotApplicable: return "Not applicable";
                default: return "Incomplete";
            }
        }
    }
}
