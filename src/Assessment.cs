/*
 * Core.Assess's reading of a snapshot: the checked window, one Coverage per check in check order,
 * and one Finding per source that returned records.
 */
using System.Collections.Generic;

namespace RenveZa
{
    internal sealed class Assessment
    {
        public string startUtc, endUtc;
        public List<Coverage> coverage = new List<Coverage>();
        public List<Finding> findings = new List<Finding>();
    }
}
