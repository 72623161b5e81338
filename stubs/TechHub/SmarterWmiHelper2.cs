// Stand-in for the host SDK's WMI helper: evaluates a query of the form
// "<class> WHERE <prop> = '<text>' AND <prop> Like '<pattern>' ..." against the tab-separated
// table named by WMI_STUB_FILE, whose first row names the columns and whose __CLASS column holds
// each row's class. No variable or no file: no rows.
using System.Text.RegularExpressions;

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public class SmarterWmiHelper2
    {
        private static readonly Regex QueryPattern = new(
            @"^\s*(?<class>\w+)\s+WHERE\s+(?:(?<property>\w+)\s*(?<operator>=|LIKE)\s*'(?<literal>(?:\\.|[^\\'])*)'\s*(?:\bAND\s+|$))+$",
            RegexOptions.IgnoreCase);

        private readonly string _query;

        public SmarterWmiHelper2(string query)
        {
            _query = query;
        }

        public SmarterWmiObjectCollection Get()
        {
            var match = QueryPattern.Match(_query);
            if (!match.Success)
            {
                throw new FormatException($"Unsupported query: {_query}");
            }

            var result = new SmarterWmiObjectCollection();
            var path = Environment.GetEnvironmentVariable("WMI_STUB_FILE");
            var lines = string.IsNullOrEmpty(path) || !File.Exists(path) ? Array.Empty<string>() : File.ReadAllLines(path);
            var columns = lines.FirstOrDefault()?.Split('\t');
            var conditions = Enumerable.Range(0, match.Groups["property"].Captures.Count).Select(i => (
                match.Groups["property"].Captures[i].Value,
                match.Groups["operator"].Captures[i].Value,
                Regex.Replace(match.Groups["literal"].Captures[i].Value, @"\\(.)", "$1"))).ToList();
            foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
            {
                var row = new SmarterWmiObject(columns.Zip(line.Split('\t')).ToDictionary(c => c.First, c => c.Second, StringComparer.OrdinalIgnoreCase));
                if (Matches(row.GetValueOrDefault<string>("__CLASS"), "=", match.Groups["class"].Value)
                    && conditions.All(c => Matches(row.GetValueOrDefault<string>(c.Item1), c.Item2, c.Item3)))
                {
                    result.Add(row);
                }
            }

            return result;
        }

        private static bool Matches(string value, string comparison, string literal)
        {
            if (value == null)
            {
                return false;
            }

            if (comparison == "=")
            {
                return string.Equals(value, literal, StringComparison.OrdinalIgnoreCase);
            }

            var pattern = string.Concat(literal.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString())));
            return Regex.IsMatch(value, $"^{pattern}$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    public sealed class SmarterWmiObjectCollection : List<SmarterWmiObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class SmarterWmiObject
    {
        private readonly IDictionary<string, string> _values;

        public SmarterWmiObject(IDictionary<string, string> values)
        {
            _values = values;
        }

        public T GetValueOrDefault<T>(string name) =>
            _values.TryGetValue(name, out var value) ? (T)Convert.ChangeType(value, typeof(T)) : default;
    }
}
