/*
 * What one source gave: a status word (ok, empty, partial, denied, timeout, unavailable, failed),
 * joined notes and the records it returned.
 */
using System.Collections.Generic;

namespace RenveZa
{
    internal sealed class Check
    {
        public string source;
        public string status;
        public string detail = "";
        public List<Observation> events = new List<Observation>();
    }
}
