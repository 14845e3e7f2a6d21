// Stand-in for Aspose.Email's search queries (MailQuery and its string fields), written for PrineRio:
// a query is a predicate over a message.
using Aspose.Email.Mapi;

namespace Aspose.Email.Tools.Search
{
    public class MailQuery
    {
        internal Func<MapiMessage, bool> Predicate { get; }

        internal MailQuery(Func<MapiMessage, bool> predicate) => Predicate = predicate;

        internal bool Matches(MapiMessage message) => Predicate(message);
    }

    public class StringComparisonField
    {
        private readonly Func<MapiMessage, IEnumerable<string>> _values;
        private readonly Action<MailQuery> _keep;

        internal StringComparisonField(Func<MapiMessage, IEnumerable<string>> values, Action<MailQuery> keep)
        {
            _values = values;
            _keep = keep;
        }

        public MailQuery Contains(string value, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var query = new MailQuery(m => _values(m).Any(v => v != null && v.Contains(value, comparison)));
            _keep(query);
            return query;
        }
    }
}
