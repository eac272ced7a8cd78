/*
 * How far one source could be assessed: its status, how many records it returned and a plain
 * sentence for the status followed by the check's own notes.
 */
namespace RenveZa
{
    internal sealed class Coverage
    {
        public string source;
        public string status;
        public int count;
        public string detail;
    }
}
