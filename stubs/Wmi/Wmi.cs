/*
 * Stand-in for WMI (System.Management), which Mono has only as a stub that throws. It holds just the
 * members that the program calls and answers "SELECT a, b FROM Class" and "SELECT * FROM Class" from
 * a repository file named by the WMI_STANDIN_REPOSITORY environment variable: namespaces, classes
 * with their typed properties, and instances whose attributes hold the values. Values come back
 * boxed in the .NET type of their CIM type. Unknown namespaces, classes and queries, and properties
 * that were not selected, raise ManagementException with the WBEM status that WMI gives.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public enum ManagementStatus
    {
        NoError = 0,
        Timedout = 0x40004,
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        AccessDenied = unchecked((int)0x80041003),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017)
    }

    public class ManagementException : SystemException
    {
        private readonly ManagementStatus code;
        internal ManagementException(ManagementStatus code, string message) : base(message) { this.code = code; }
        public ManagementStatus ErrorCode { get { return code; } }
    }

    public class ConnectionOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class EnumerationOptions
    {
        public bool ReturnImmediately { get; set; }
        public bool Rewindable { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementScope
    {
        internal readonly string Path;
        public ManagementScope(string path, ConnectionOptions options) { Path = path; }
    }

    public class ObjectQuery
    {
        internal readonly string Text;
        public ObjectQuery(string query) { Text = query; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// Reads the repository afresh, finds the namespace and class, and returns one object per
        /// instance holding only the selected properties.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match parsed = Regex.Match(query.Text ?? "",
                @"^\s*SELECT\s+(?<props>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)\s*$", RegexOptions.IgnoreCase);
            if (!parsed.Success) throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query");
            string file = Environment.GetEnvironmentVariable("WMI_STANDIN_REPOSITORY");
            if (string.IsNullOrEmpty(file) || !IO.File.Exists(file))
                throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace");
            XElement space = XDocument.Load(file).Root.Elements("namespace").FirstOrDefault(n => Same(n, scope.Path));
            if (space == null) throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace");
            XElement type = space.Elements("class").FirstOrDefault(c => Same(c, parsed.Groups["class"].Value));
            if (type == null) throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class");

            Dictionary<string, string> declared = type.Elements("property").ToDictionary(
                p => (string)p.Attribute("name"), p => (string)p.Attribute("type"), StringComparer.OrdinalIgnoreCase);
            string props = parsed.Groups["props"].Value;
            // A selected name that the class lacks is left out, so reading it raises NotFound.
            IEnumerable<string> selected = props == "*" ? declared.Keys.ToList()
                : props.Split(',').Select(p => p.Trim()).Where(declared.ContainsKey).ToList();

            List<ManagementObject> rows = type.Elements("instance").Select(instance => {
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in selected) {
                    XAttribute value = instance.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
                    values[name] = value == null ? null : Convert(declared[name], value.Value);
                }
                return new ManagementObject(values);
            }).ToList();
            return new ManagementObjectCollection(rows);
        }

        private static bool Same(XElement element, string name)
        {
            return string.Equals((string)element.Attribute("name"), name, StringComparison.OrdinalIgnoreCase);
        }

        private static object Convert(string cim, string text)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            switch (cim) {
                case "string": return text;
                case "boolean": return bool.Parse(text);
                case "char16": return text[0];
                case "uint8": return byte.Parse(text, invariant);
                case "uint16": return ushort.Parse(text, invariant);
                case "uint32": return uint.Parse(text, invariant);
                case "uint64": return ulong.Parse(text, invariant);
                case "sint16": return short.Parse(text, invariant);
                case "sint32": return int.Parse(text, invariant);
                case "sint64": return long.Parse(text, invariant);
                default: throw new IO.InvalidDataException("Unknown CIM type " + cim + ".");
            }
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }
        public IEnumerator<ManagementObject> GetEnumerator() { return rows.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> values;
        internal ManagementObject(Dictionary<string, object> values) { this.values = values; }

        /// <summary>A property that the query did not select, or that the class lacks, is NotFound.</summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                if (propertyName == null || !values.TryGetValue(propertyName, out value))
                    throw new ManagementException(ManagementStatus.NotFound, "Not found");
                return value;
            }
        }

        public void Dispose() { }
    }
}
