/*
 * One category's mark in a saved checkup, as Checkup reads and writes it.
 */
namespace RenveZa.History
{
    public sealed class Reading
    {
        public readonly string Key;
        public readonly Mark Value;
        public Reading(string key, Mark value) { Key = key; Value = value; }
    }
}
