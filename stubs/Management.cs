// Stand-in for the Windows service manager's WMI class Win32_Service (System.Management),
// compiled in its place where Windows is absent. It evaluates the WQL that the program sends
// against the registry-backed service table of ServiceController.cs.
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly string[] Properties = { "Name", "DisplayName", "StartMode", "State", "Started" };
        private static readonly Regex Query = new Regex(
            @"^\s*SELECT\s+(?<props>\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Conditions are limited to =, LIKE and TRUE/FALSE, joined by AND/OR without parentheses;
        /// WQL also has &lt;&gt;, &lt;, &gt;, NOT, IS NULL and grouping, and those fail to parse
        /// here.
        /// </summary>
        private static readonly Regex Condition = new Regex(
            @"\G\s*(?<prop>\w+)\s*(?:(?<op>=|LIKE)\s*'(?<text>(?:[^'\\]|\\.)*)'|=\s*(?<bool>TRUE|FALSE)\b)(?:\s+(?<join>AND|OR)\s+|\s*$)",
            RegexOptions.IgnoreCase);

        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match query = Query.Match(queryString);
            // Only Win32_Service is served here, and a bad query throws InvalidOperationException,
            // where System.Management reports it with a ManagementException.
            if (!query.Success || !query.Groups["class"].Value.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid query: " + queryString);
            string[] selected = query.Groups["props"].Value == "*"
                ? Properties
                : query.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            CheckProperties(selected);

            // An OR of AND groups, so AND binds tighter, as in WQL.
            var groups = new List<List<Func<Dictionary<string, object>, bool>>> { new List<Func<Dictionary<string, object>, bool>>() };
            string where = query.Groups["where"].Value;
            for (int at = 0; at < where.Length;)
            {
                Match condition = Condition.Match(where, at);
                if (!condition.Success)
                    throw new InvalidOperationException("Invalid query: " + queryString);
                CheckProperties(new[] { condition.Groups["prop"].Value });
                groups.Last().Add(Test(condition));
                if (condition.Groups["join"].Value.Equals("OR", StringComparison.OrdinalIgnoreCase))
                    groups.Add(new List<Func<Dictionary<string, object>, bool>>());
                at = condition.Index + condition.Length;
            }

            var found = new ManagementObjectCollection();
            foreach (string name in ServiceTable.Names())
            {
                Dictionary<string, object> row = ServiceTable.Properties(name);
                if (where.Length == 0 || groups.Any(group => group.All(test => test(row))))
                    found.Add(new ManagementObject(name, selected.ToDictionary(p => p, p => row[p], StringComparer.OrdinalIgnoreCase)));
            }
            return found;
        }

        public void Dispose() { }

        private void CheckProperties(IEnumerable<string> names)
        {
            if (names.Any(name => !Properties.Contains(name, StringComparer.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Invalid query: " + queryString);
        }

        private static Func<Dictionary<string, object>, bool> Test(Match condition)
        {
            string prop = condition.Groups["prop"].Value;
            if (condition.Groups["bool"].Success)
            {
                bool wanted = condition.Groups["bool"].Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                return row => row[prop] is bool value && value == wanted;
            }
            // A WQL literal escapes a quote or a backslash with a backslash.
            string text = Regex.Replace(condition.Groups["text"].Value, @"\\(.)", "$1");
            if (condition.Groups["op"].Value == "=")
                return row => string.Equals(row[prop].ToString(), text, StringComparison.OrdinalIgnoreCase);
            // Square brackets are matched literally here, while WQL LIKE treats [ ] as a character
            // set.
            var like = new Regex("^" + string.Concat(text.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return row => like.IsMatch(row[prop].ToString());
        }
    }

    /// <summary>Holds no handles here, so Dispose has nothing to release.</summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        private readonly string serviceName;
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(string serviceName, Dictionary<string, object> properties)
        {
            this.serviceName = serviceName;
            this.properties = properties;
        }

        /// <summary>
        /// An unknown property throws InvalidOperationException here, where System.Management
        /// throws ManagementException.
        /// </summary>
        public object this[string propertyName] =>
            properties.TryGetValue(propertyName, out object value) ? value : throw new InvalidOperationException("Not found: " + propertyName);

        /// <summary>Returns the Win32_Service result code, 0u on success.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            switch (methodName)
            {
                case "ChangeStartMode": return ServiceTable.ChangeStartMode(serviceName, args?.FirstOrDefault() as string);
                case "StartService": return ServiceTable.Start(serviceName);
                case "StopService": return ServiceTable.Stop(serviceName);
                default: throw new InvalidOperationException("Invalid method: " + methodName);
            }
        }

        public void Dispose() { }
    }
}
