/*
 * One record: its type, UTC time, record number and stop code. UpdateKey and PackageBusy are set by
 * Collector.UpdateNames.Tag for update records.
 */
namespace RenveZa
{
    internal sealed class Observation
    {
        public string type;
        public string timeUtc;
        public long? @ref;
        public long? code;
        public string UpdateKey;
        public bool PackageBusy;
    }
}
