// Stand-in for CRM's query processor: evaluates a QueryExpression (nested And/Or filters, inner and
// outer link-entities with link criteria and aliased columns, orders, distinct, top count and
// paging with a paging cookie) over the records of the in-memory organization service.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CrmStub
{
    public static class QueryEngine
    {
        /// <summary>Page size CRM uses when a query sets none.</summary>
        public const int DefaultPageSize = 5000;

        /// <summary>One result row: the root record and the joined record of each link alias (null for an unmatched outer join).</summary>
        private class Row
        {
            public Entity Root;
            public Dictionary<string, Entity> Links = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);

            public Row With(string alias, Entity linked)
            {
                var row = new Row { Root = Root, Links = new Dictionary<string, Entity>(Links, StringComparer.OrdinalIgnoreCase) };
                row.Links[alias] = linked;
                return row;
            }
        }

        /// <summary>All rows of the query, filtered, ordered and projected, before top count and paging.</summary>
        public static List<Entity> Select(QueryExpression query, Func<string, IEnumerable<Entity>> table)
        {
            var links = new List<KeyValuePair<string, LinkEntity>>();
            var rows = table(query.EntityName).Select(e => new Row { Root = e }).ToList();
            foreach (var link in query.LinkEntities)
            {
                rows = Join(rows, null, link, table, links);
            }
            rows = rows.Where(row => Matches(query.Criteria, c => Get(c.EntityName == null ? row.Root : Linked(row, c.EntityName), c.AttributeName))).ToList();

            var orders = query.Orders.Select(o => new KeyValuePair<string, OrderExpression>(null, o))
                .Concat(links.SelectMany(l => l.Value.Orders.Select(o => new KeyValuePair<string, OrderExpression>(l.Key, o))));
            IOrderedEnumerable<Row> sorted = null;
            foreach (var order in orders)
            {
                Func<Row, object> key = row => Get(order.Key == null ? row.Root : Linked(row, order.Key), order.Value.AttributeName);
                var comparer = Comparer<object>.Create(Values.Compare);
                bool descending = order.Value.OrderType == OrderType.Descending;
                sorted = sorted == null
                    ? (descending ? rows.OrderByDescending(key, comparer) : rows.OrderBy(key, comparer))
                    : (descending ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer));
            }

            var result = (sorted ?? (IEnumerable<Row>)rows).Select(row => Project(row, query.ColumnSet, links)).ToList();
            if (query.Distinct)
            {
                result = result.GroupBy(e => string.Join("|", e.Attributes.OrderBy(a => a.Key).Select(a => a.Key + "=" + Values.Text(a.Value)))).Select(g => g.First()).ToList();
            }
            return result;
        }

        /// <summary>Cuts one page (or the top count) out of the selected rows, with MoreRecords and a paging cookie.</summary>
        public static EntityCollection Page(QueryExpression query, List<Entity> all)
        {
            var result = new EntityCollection { EntityName = query.EntityName, TotalRecordCount = -1 };
            if (query.TopCount.HasValue)
            {
                result.Entities.AddRange(all.Take(query.TopCount.Value));
                return result;
            }
            var paging = query.PageInfo ?? new PagingInfo();
            int size = paging.Count > 0 ? paging.Count : DefaultPageSize;
            int page = Math.Max(1, paging.PageNumber);
            int start = (page - 1) * size;
            // A cookie carries the last record of the previous page; the page then starts after it.
            var last = Regex.Match(paging.PagingCookie ?? "", "last=\"([^\"]+)\"");
            if (last.Success && Guid.TryParse(last.Groups[1].Value, out Guid lastId))
            {
                start = all.FindIndex(e => e.Id == lastId) + 1;
            }
            var rows = all.Skip(start).Take(size).ToList();
            result.Entities.AddRange(rows);
            result.MoreRecords = start + size < all.Count;
            if (paging.ReturnTotalRecordCount)
            {
                // The count is exact for any number of rows. The platform stops counting at 5000
                // and sets TotalRecordCountLimitExceeded, which this stub never sets.
                result.TotalRecordCount = all.Count;
            }
            if (rows.Count > 0)
            {
                string key = query.EntityName + "id";
                result.PagingCookie = string.Format("<cookie page=\"{0}\"><{1} last=\"{2}\" first=\"{3}\" /></cookie>", page, key, Values.Text(rows.Last().Id), Values.Text(rows.First().Id));
            }
            return result;
        }

        /// <summary>True when the values given by <paramref name="valueOf"/> meet the filter.</summary>
        public static bool Matches(FilterExpression filter, Func<ConditionExpression, object> valueOf)
        {
            if (filter == null)
            {
                return true;
            }
            var parts = filter.Conditions.Select(c => (Func<bool>)(() => Test(c, valueOf(c))))
                .Concat(filter.Filters.Select(f => (Func<bool>)(() => Matches(f, valueOf)))).ToList();
            if (parts.Count == 0)
            {
                return true;
            }
            return filter.FilterOperator == LogicalOperator.Or ? parts.Any(p => p()) : parts.All(p => p());
        }

        /// <summary>Evaluates one condition on a value; a missing value meets only Null, as in SQL.</summary>
        public static bool Test(ConditionExpression condition, object actual)
        {
            var values = Flatten(condition.Values).ToList();
            switch (condition.Operator)
            {
                case ConditionOperator.Null: return actual == null;
                case ConditionOperator.NotNull: return actual != null;
            }
            if (actual == null)
            {
                return false;
            }
            switch (condition.Operator)
            {
                case ConditionOperator.Equal: return Values.Compare(actual, values[0]) == 0;
                case ConditionOperator.NotEqual: return Values.Compare(actual, values[0]) != 0;
                case ConditionOperator.GreaterThan: return Values.Compare(actual, values[0]) > 0;
                case ConditionOperator.GreaterEqual: return Values.Compare(actual, values[0]) >= 0;
                case ConditionOperator.LessThan: return Values.Compare(actual, values[0]) < 0;
                case ConditionOperator.LessEqual: return Values.Compare(actual, values[0]) <= 0;
                case ConditionOperator.In: return values.Any(v => Values.Compare(actual, v) == 0);
                case ConditionOperator.NotIn: return !values.Any(v => Values.Compare(actual, v) == 0);
                case ConditionOperator.Like: return Like(actual, values[0]);
                case ConditionOperator.NotLike: return !Like(actual, values[0]);
                case ConditionOperator.BeginsWith: return Values.Text(actual).StartsWith(Values.Text(values[0]), StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.DoesNotBeginWith: return !Values.Text(actual).StartsWith(Values.Text(values[0]), StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.EndsWith: return Values.Text(actual).EndsWith(Values.Text(values[0]), StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.DoesNotEndWith: return !Values.Text(actual).EndsWith(Values.Text(values[0]), StringComparison.OrdinalIgnoreCase);
                // Operators outside this switch throw instead of filtering, unlike the platform,
                // which evaluates many more, such as the date and current-user operators.
                default: throw new NotSupportedException("The CRM stand-in does not evaluate the operator " + condition.Operator);
            }
        }

        /// <summary>Keeps only the asked columns of a record; the Id and primary key always stay.</summary>
        public static Entity Project(Entity record, ColumnSet columns)
        {
            var result = new Entity(record.LogicalName, record.Id);
            foreach (var attribute in record.Attributes)
            {
                if (columns == null || columns.AllColumns || attribute.Key == record.LogicalName + "id" || columns.Columns.Contains(attribute.Key, StringComparer.OrdinalIgnoreCase))
                {
                    result[attribute.Key] = attribute.Value;
                }
            }
            return result;
        }

        private static List<Row> Join(List<Row> rows, string fromAlias, LinkEntity link, Func<string, IEnumerable<Entity>> table, List<KeyValuePair<string, LinkEntity>> links)
        {
            string alias = link.EntityAlias ?? link.LinkToEntityName + (links.Count(l => l.Value.LinkToEntityName == link.LinkToEntityName) + 1);
            links.Add(new KeyValuePair<string, LinkEntity>(alias, link));
            var candidates = table(link.LinkToEntityName).Where(e => Matches(link.LinkCriteria, c => Get(e, c.AttributeName))).ToList();
            var joined = new List<Row>();
            foreach (var row in rows)
            {
                object key = Get(fromAlias == null ? row.Root : Linked(row, fromAlias), link.LinkFromAttributeName);
                var matches = key == null ? new List<Entity>() : candidates.Where(e => Values.Compare(key, Get(e, link.LinkToAttributeName)) == 0).ToList();
                if (matches.Count == 0 && link.JoinOperator == JoinOperator.LeftOuter)
                {
                    matches.Add(null);
                }
                joined.AddRange(matches.Select(m => row.With(alias, m)));
            }
            foreach (var child in link.LinkEntities)
            {
                joined = Join(joined, alias, child, table, links);
            }
            return joined;
        }

        private static Entity Project(Row row, ColumnSet columns, List<KeyValuePair<string, LinkEntity>> links)
        {
            var result = Project(row.Root, columns);
            foreach (var link in links)
            {
                Entity linked = Linked(row, link.Key);
                if (linked == null || link.Value.Columns == null)
                {
                    continue;
                }
                foreach (var attribute in linked.Attributes.Where(a => link.Value.Columns.AllColumns || link.Value.Columns.Columns.Contains(a.Key, StringComparer.OrdinalIgnoreCase)))
                {
                    result[link.Key + "." + attribute.Key] = new AliasedValue(link.Value.LinkToEntityName, attribute.Key, attribute.Value);
                }
            }
            return result;
        }

        private static Entity Linked(Row row, string alias) => row.Links.TryGetValue(alias, out Entity linked) ? linked : null;

        private static object Get(Entity record, string attribute)
        {
            if (record == null)
            {
                return null;
            }
            if (record.Attributes.TryGetValue(attribute, out object value))
            {
                return value;
            }
            return string.Equals(attribute, record.LogicalName + "id", StringComparison.OrdinalIgnoreCase) ? (object)record.Id : null;
        }

        private static bool Like(object actual, object pattern)
        {
            // Only % and _ act as wildcards here. Regex.Escape escapes the bracket, so a SQL
            // Server character class such as [a-c] matches only its literal text.
            string regex = "^" + Regex.Escape(Values.Text(pattern)).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(Values.Text(actual), regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        internal static IEnumerable<object> Flatten(IEnumerable values)
        {
            foreach (var value in values)
            {
                if (value is IEnumerable inner && !(value is string))
                {
                    foreach (var item in Flatten(inner)) yield return item;
                }
                else
                {
                    yield return value;
                }
            }
        }
    }
}
