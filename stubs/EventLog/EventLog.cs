/*
 * Stand-in for the Windows Event Log reader (System.Diagnostics.Eventing.Reader), which Mono lacks.
 * It holds just the members that the program calls. A channel is one file <Channel>.xml in Event
 * Viewer's "Save as XML" form, in the folder named by the EVENTLOG_STANDIN_FOLDER environment
 * variable; a FilePath query reads the named file in the same form. Records come in file order,
 * which stands for log order, or reversed. The query is evaluated for real: "*", or
 * "*[System[...]]" with Channel, Provider[@Name], EventID and TimeCreated[@SystemTime] tests,
 * joined by and/or with parentheses.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogException : Exception
    {
        public EventLogException() { }
        public EventLogException(string message) : base(message) { }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    public class EventLogQuery
    {
        internal readonly string Path, Query;
        internal readonly PathType Kind;
        public EventLogQuery(string path, PathType pathType, string query) { Path = path; Kind = pathType; Query = query; }
        public bool ReverseDirection { get; set; }
    }

    public class EventLogPropertySelector : IDisposable
    {
        internal readonly List<string> Paths;
        public EventLogPropertySelector(IEnumerable<string> propertyQueries) { Paths = propertyQueries.ToList(); }
        public void Dispose() { }
    }

    public abstract class EventRecord : IDisposable
    {
        public abstract int Id { get; }
        public abstract long? RecordId { get; }
        public abstract DateTime? TimeCreated { get; }
        public void Dispose() { }
    }

    public class EventLogRecord : EventRecord
    {
        private readonly XElement data;
        internal EventLogRecord(XElement plain) { data = plain; }
        internal string Field(string name) { XElement field = data.Element("System").Element(name); return field == null ? null : field.Value.Trim(); }
        internal string Attribute(string element, string name) { XElement field = data.Element("System").Element(element); return field == null ? null : (string)field.Attribute(name); }
        public override int Id { get { return int.Parse(Field("EventID"), CultureInfo.InvariantCulture); } }
        public override long? RecordId { get { long id; return long.TryParse(Field("EventRecordID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : (long?)null; } }
        public override DateTime? TimeCreated { get { DateTimeOffset? at = Instant(Attribute("TimeCreated", "SystemTime")); return at.HasValue ? at.Value.LocalDateTime : (DateTime?)null; } }

        internal static DateTimeOffset? Instant(string text)
        {
            DateTimeOffset at;
            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out at) ? at : (DateTimeOffset?)null;
        }

        /// <summary>
        /// One value for each path: the bytes of a Binary element, the text of any other element,
        /// and null where the record has none.
        /// </summary>
        public IList<object> GetPropertyValues(EventLogPropertySelector propertySelector)
        {
            // Values here are strings, or a byte array for Binary, whereas Windows returns each
            // property in its event data type, such as a number for EventID.
            XDocument document = new XDocument(data);
            return propertySelector.Paths.Select(path => {
                XElement found = document.XPathSelectElement(path);
                if (found == null) return null;
                if (found.Name.LocalName != "Binary") return (object)found.Value;
                string hex = found.Value.Trim();
                byte[] bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++) bytes[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return bytes;
            }).ToList();
        }
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventLogRecord> records;

        /// <summary>Opens the channel or file and evaluates the query over all of its records.</summary>
        public EventLogReader(EventLogQuery eventQuery)
        {
            string file = eventQuery.Kind == PathType.FilePath ? eventQuery.Path
                : Path.Combine(Environment.GetEnvironmentVariable("EVENTLOG_STANDIN_FOLDER") ?? "", eventQuery.Path + ".xml");
            if (!File.Exists(file)) throw new EventLogNotFoundException("The specified channel could not be found.");
            XElement root;
            try { root = XDocument.Load(file).Root; }
            catch (XmlException error) { throw new EventLogException(error.Message); }
            Func<EventLogRecord, bool> filter = new Filter(eventQuery.Query).Parse();
            List<EventLogRecord> all = (root.Name.LocalName == "Event" ? new[] { root } : root.Elements().Where(e => e.Name.LocalName == "Event"))
                .Select(e => new EventLogRecord(Plain(e))).Where(filter).ToList();
            if (eventQuery.ReverseDirection) all.Reverse();
            records = new Queue<EventLogRecord>(all);
        }

        /// <summary>
        /// Stored but never read in this stub; on Windows it sets how many records each read
        /// fetches.
        /// </summary>
        public int BatchSize { get; set; }

        /// <summary>
        /// The timeout is ignored. Every matching record was already read and filtered when the
        /// reader was built, so this only dequeues them and returns null once the queue is empty.
        /// </summary>
        public EventRecord ReadEvent(TimeSpan timeout) { return records.Count == 0 ? null : records.Dequeue(); }

        public void Dispose() { }

        /// <summary>A copy without namespaces, so that property paths read as Windows writes them.</summary>
        private static XElement Plain(XElement element)
        {
            return new XElement(element.Name.LocalName,
                element.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)),
                element.Nodes().Select(n => n is XElement ? Plain((XElement)n) : (object)n));
        }

        /// <summary>
        /// A small recursive-descent reader of the query: "*" matches everything; otherwise
        /// *[System[condition]], where a condition joins tests with and/or and parentheses, and a
        /// test is Name='text', Name=number, @Attribute op 'text', or Element[condition], which
        /// moves the tests inside it to that element.
        /// </summary>
        private sealed class Filter
        {
            private readonly List<string> tokens;
            private int at;

            internal Filter(string query)
            {
                // A null query becomes an empty token list, which Parse refuses as invalid,
                // whereas Windows treats a null query as selecting every event.
                tokens = Regex.Matches(query ?? "", @"'[^']*'|>=|<=|!=|[=<>\[\]()*]|@?[\w-]+|\S")
                    .Cast<Match>().Select(m => m.Value).ToList();
            }

            internal Func<EventLogRecord, bool> Parse()
            {
                Take("*");
                if (at == tokens.Count) return r => true;
                Take("["); Take("System"); Take("[");
                Func<EventLogRecord, bool> test = Or("");
                Take("]"); Take("]");
                if (at != tokens.Count) throw Invalid();
                return test;
            }

            private Func<EventLogRecord, bool> Or(string element)
            {
                Func<EventLogRecord, bool> left = And(element);
                while (Peek() == "or") { at++; Func<EventLogRecord, bool> a = left, b = And(element); left = r => a(r) || b(r); }
                return left;
            }

            private Func<EventLogRecord, bool> And(string element)
            {
                Func<EventLogRecord, bool> left = Test(element);
                while (Peek() == "and") { at++; Func<EventLogRecord, bool> a = left, b = Test(element); left = r => a(r) && b(r); }
                return left;
            }

            private Func<EventLogRecord, bool> Test(string element)
            {
                string name = Next();
                if (name == "(") { Func<EventLogRecord, bool> inner = Or(element); Take(")"); return inner; }
                if (!Regex.IsMatch(name, @"^@?[\w-]+$")) throw Invalid();
                if (Peek() == "[") {
                    at++;
                    Func<EventLogRecord, bool> inner = Or(name);
                    Take("]");
                    return inner;
                }
                string op = Next(), literal = Next();
                if (!new[] { "=", "!=", ">=", "<=", ">", "<" }.Contains(op)) throw Invalid();
                string expected = literal.StartsWith("'") ? literal.Trim('\'') : literal;
                bool time = element == "TimeCreated" && name == "@SystemTime";
                DateTimeOffset? bound = time ? EventLogRecord.Instant(expected) : null;
                if (time && bound == null) throw Invalid();
                return r => {
                    string actual = name.StartsWith("@") ? r.Attribute(element, name.Substring(1)) : r.Field(name);
                    if (actual == null) return false;
                    int order;
                    decimal x, y;
                    if (time) {
                        DateTimeOffset? stamp = EventLogRecord.Instant(actual);
                        if (stamp == null) return false;
                        order = stamp.Value.CompareTo(bound.Value);
                    } else if (decimal.TryParse(actual, NumberStyles.Number, CultureInfo.InvariantCulture, out x)
                        && decimal.TryParse(expected, NumberStyles.Number, CultureInfo.InvariantCulture, out y)) {
                        order = x.CompareTo(y);
                    } else {
                        order = string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
                    }
                    switch (op) {
                        case "=": return order == 0;
                        case "!=": return order != 0;
                        case ">=": return order >= 0;
                        case "<=": return order <= 0;
                        case ">": return order > 0;
                        default: return order < 0;
                    }
                };
            }

            private string Peek() { return at < tokens.Count ? tokens[at] : null; }
            private string Next() { if (at == tokens.Count) throw Invalid(); return tokens[at++]; }
            private void Take(string token) { if (Next() != token) throw Invalid(); }
            private static EventLogException Invalid() { return new EventLogException("The specified query is invalid."); }
        }
    }
}
