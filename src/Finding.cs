/*
 * The few records of one source that a technician is shown first.
 */
using System.Collections.Generic;

namespace RenveZa
{
    internal sealed class Finding
    {
        public List<Evidence> evidence = new List<Evidence>();
    }
}
