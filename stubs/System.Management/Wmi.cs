// Stand-in for WMI (System.Management) off Windows, where Mono's copy throws
// NotImplementedException. It answers the WQL that TortaNor's Collector sends from a text
// file that describes one Windows PC, named by the environment variable WMI_DATA:
//   [Win32_Class]      starts an instance of that class
//   Property=Value     gives one of its values
//   # ...              is a comment
// Only the members that TortaNor calls are here. Names, values and patterns compare without
// regard to case, as WMI does; the scope is ignored, since the class names are unique.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly string ClassName;
        internal readonly Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string className) { ClassName = className; }

        /// <summary>A property that the instance lacks reads as null.</summary>
        public object this[string propertyName]
        {
            get { string v; return Properties.TryGetValue(propertyName, out v) ? v : null; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className) : base(className) { }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex Select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
        static readonly Regex Or = new Regex(@"\s+OR\s+(?=(?:[^']*'[^']*')*[^']*$)", RegexOptions.IgnoreCase);
        static readonly Regex Term = new Regex(@"^(\w+)\s*(?:=\s*|\s+(LIKE)\s+)('(.*)'|\w+)$", RegexOptions.IgnoreCase);

        readonly string query;

        public ManagementObjectSearcher(string scope, string queryString) { query = queryString; }

        public EnumerationOptions Options { get; } = new EnumerationOptions();

        /// <summary>A text file holds nothing to release.</summary>
        public void Dispose() { }

        public ManagementObjectCollection Get()
        {
            Match q = Select.Match(query);
            if (!q.Success) throw new ArgumentException("Ungültige Abfrage: " + query);
            List<Predicate<ManagementObject>> terms = new List<Predicate<ManagementObject>>();
            if (q.Groups[2].Success)
                foreach (string part in Or.Split(q.Groups[2].Value))
                    terms.Add(Condition(part.Trim()));
            return new ManagementObjectCollection(Read()
                .Where(o => string.Equals(o.ClassName, q.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                .Where(o => terms.Count == 0 || terms.Any(t => t(o)))
                .ToList());
        }

        static Predicate<ManagementObject> Condition(string term)
        {
            Match m = Term.Match(term);
            if (!m.Success) throw new ArgumentException("Ungültige Bedingung: " + term);
            string name = m.Groups[1].Value;
            string value = m.Groups[4].Success ? m.Groups[4].Value : m.Groups[3].Value;
            if (!m.Groups[2].Success)
                return o => string.Equals(o[name] as string, value, StringComparison.OrdinalIgnoreCase);
            Regex like = new Regex("^" + Regex.Escape(value).Replace("%", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return o => o[name] is string s && like.IsMatch(s);
        }

        /// <summary>Every instance of the PC description that WMI_DATA names.</summary>
        static List<ManagementObject> Read()
        {
            string path = Environment.GetEnvironmentVariable("WMI_DATA");
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("Kein WMI auf diesem System, WMI_DATA ist nicht gesetzt");
            if (!File.Exists(path))
                throw new FileNotFoundException("Die WMI-Beschreibung " + path + " fehlt");
            List<ManagementObject> all = new List<ManagementObject>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    all.Add(new ManagementObject(line.Substring(1, line.Length - 2).Trim()));
                else if (eq > 0 && all.Count > 0)
                    all[all.Count - 1].Properties[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                else
                    throw new FormatException("Die WMI-Beschreibung " + path + " enthält eine ungültige Zeile: " + line);
            }
            return all;
        }
    }
}
