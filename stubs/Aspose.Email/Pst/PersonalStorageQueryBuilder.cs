// Stand-in for Aspose.Email's PersonalStorageQueryBuilder, written for PrineRio: every condition made on the
// builder is kept, Or(a, b) puts "a or b" in place of a and b, GetQuery() holds when all kept conditions hold.
using Aspose.Email.Mapi;
using Aspose.Email.Tools.Search;

namespace Aspose.Email.Storage.Pst
{
    public class PersonalStorageQueryBuilder
    {
        private readonly List<MailQuery> _kept = new List<MailQuery>();

        public PersonalStorageQueryBuilder()
        {
            From = new StringComparisonField(m => new[] { m.SenderName, m.SenderEmailAddress }, _kept.Add);
            To = new StringComparisonField(m => m.Recipients.Select(r => r.EmailAddress).Append(m.DisplayTo), _kept.Add);
            Text = new StringComparisonField(m => new[] { m.Subject, m.Body ?? m.BodyHtml }, _kept.Add);
            Subject = new StringComparisonField(m => new[] { m.Subject }, _kept.Add);
        }

        public StringComparisonField From { get; }
        public StringComparisonField To { get; }
        public StringComparisonField Text { get; }
        public StringComparisonField Subject { get; }

        public MailQuery Or(MailQuery query1, MailQuery query2)
        {
            var query = new MailQuery(m => query1.Matches(m) || query2.Matches(m));
            _kept.Remove(query2);
            int index = _kept.IndexOf(query1);
            if (index >= 0) _kept[index] = query; else _kept.Add(query);
            return query;
        }

        public MailQuery HasFlags(MapiMessageFlags flags) => Keep(new MailQuery(m => (m.Flags & flags) == flags));

        public MailQuery HasNoFlags(MapiMessageFlags flags) => Keep(new MailQuery(m => (m.Flags & flags) == 0));

        public MailQuery GetQuery()
        {
            var all = _kept.ToList();
            return new MailQuery(m => all.All(q => q.Matches(m)));
        }

        private MailQuery Keep(MailQuery query)
        {
            _kept.Add(query);
            return query;
        }
    }
}
