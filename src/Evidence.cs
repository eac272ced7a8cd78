/*
 * One record as shown to a technician. HardwareType is the typed WHEA record type, and null for
 * every other record and for a generic "hardware" record.
 */
namespace RenveZa
{
    internal sealed class Evidence
    {
        public string source;
        public string timeUtc;
        public long? @ref;
        public long? code;
        public string HardwareType;
    }
}
