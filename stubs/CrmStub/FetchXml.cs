// Stand-in for CRM's FetchXML handling: reads a fetch (entity, attribute, all-attributes, filter,
// condition with value children, link-entity, order, top/count/page/paging-cookie, aggregate count)
// into a QueryExpression for QueryEngine, writes a QueryExpression back as fetch, and writes query
// results as the resultset XML of ExecuteFetch.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CrmStub
{
    public static class FetchXml
    {
        /// <summary>
        /// Only these operators are read or written. Any other fetch operator, including the date
        /// operators the platform evaluates, throws NotSupportedException when parsed here. Writing
        /// a query that uses one makes First throw InvalidOperationException.
        /// </summary>
        private static readonly Dictionary<string, ConditionOperator> Operators = new Dictionary<string, ConditionOperator>(StringComparer.OrdinalIgnoreCase)
        {
            { "eq", ConditionOperator.Equal }, { "ne", ConditionOperator.NotEqual }, { "neq", ConditionOperator.NotEqual },
            { "like", ConditionOperator.Like }, { "not-like", ConditionOperator.NotLike }, { "in", ConditionOperator.In },
            { "not-in", ConditionOperator.NotIn }, { "gt", ConditionOperator.GreaterThan }, { "ge", ConditionOperator.GreaterEqual },
            { "lt", ConditionOperator.LessThan }, { "le", ConditionOperator.LessEqual }, { "null", ConditionOperator.Null },
            { "not-null", ConditionOperator.NotNull }, { "begins-with", ConditionOperator.BeginsWith },
            { "not-begin-with", ConditionOperator.DoesNotBeginWith }, { "ends-with", ConditionOperator.EndsWith },
            { "not-end-with", ConditionOperator.DoesNotEndWith },
        };

        /// <summary>A parsed fetch: its query and, for an aggregate fetch, the count column and alias.</summary>
        public class Parsed
        {
            public QueryExpression Query;
            public string CountAlias;
            public string CountColumn;
            public bool CountDistinct;
        }

        public static Parsed Parse(string fetchXml)
        {
            var fetch = XElement.Parse(fetchXml);
            var entity = fetch.Element("entity");
            var parsed = new Parsed { Query = new QueryExpression((string)entity.Attribute("name")) };
            var query = parsed.Query;
            query.Distinct = (string)fetch.Attribute("distinct") == "true";
            if (fetch.Attribute("top") != null)
            {
                query.TopCount = (int)fetch.Attribute("top");
            }
            query.PageInfo.Count = (int?)fetch.Attribute("count") ?? 0;
            query.PageInfo.PageNumber = (int?)fetch.Attribute("page") ?? 1;
            query.PageInfo.PagingCookie = (string)fetch.Attribute("paging-cookie");
            query.PageInfo.ReturnTotalRecordCount = (string)fetch.Attribute("returntotalrecordcount") == "true";
            query.ColumnSet = Columns(entity);
            query.Criteria = Filters(entity);
            query.Orders.AddRange(Orders(entity));
            query.LinkEntities.AddRange(entity.Elements("link-entity").Select(l => Link(l, query.EntityName)));
            var count = entity.Elements("attribute").FirstOrDefault(a => a.Attribute("aggregate") != null);
            if ((string)fetch.Attribute("aggregate") == "true" && count != null)
            {
                parsed.CountAlias = (string)count.Attribute("alias") ?? (string)count.Attribute("name");
                // Any aggregate other than countcolumn, including sum, avg, min and max, is
                // counted here as a plain record count, whereas the platform computes that
                // aggregate. Groupby attributes are never read either.
                parsed.CountColumn = (string)count.Attribute("aggregate") == "countcolumn" ? (string)count.Attribute("name") : null;
                parsed.CountDistinct = (string)count.Attribute("distinct") == "true";
            }
            return parsed;
        }

        /// <summary>Runs a fetch: the page it asks for, or for an aggregate fetch one record holding the count.</summary>
        public static EntityCollection Run(string fetchXml, Func<string, IEnumerable<Entity>> table)
        {
            var parsed = Parse(fetchXml);
            var all = QueryEngine.Select(parsed.Query, table);
            if (parsed.CountAlias == null)
            {
                return QueryEngine.Page(parsed.Query, all);
            }
            string column = parsed.CountColumn?.ToLowerInvariant();
            var counted = column == null ? all.Select(e => (object)e.Id) : all.Where(e => e.Contains(column)).Select(e => Values.Plain(e[column]));
            int total = parsed.CountDistinct ? counted.Select(Values.Text).Distinct().Count() : counted.Count();
            var result = new Entity(parsed.Query.EntityName);
            result[parsed.CountAlias] = new AliasedValue(parsed.Query.EntityName, parsed.CountColumn, total);
            return new EntityCollection(new List<Entity> { result }) { EntityName = parsed.Query.EntityName };
        }

        /// <summary>Writes a QueryExpression as fetch XML (QueryExpressionToFetchXml).</summary>
        public static string Write(QueryExpression query)
        {
            var fetch = new XElement("fetch", new XAttribute("mapping", "logical"));
            if (query.Distinct) fetch.Add(new XAttribute("distinct", "true"));
            if (query.TopCount.HasValue) fetch.Add(new XAttribute("top", query.TopCount.Value));
            if (query.PageInfo != null && query.PageInfo.Count > 0) fetch.Add(new XAttribute("count", query.PageInfo.Count), new XAttribute("page", Math.Max(1, query.PageInfo.PageNumber)));
            if (!string.IsNullOrEmpty(query.PageInfo?.PagingCookie)) fetch.Add(new XAttribute("paging-cookie", query.PageInfo.PagingCookie));
            fetch.Add(Body(new XElement("entity", new XAttribute("name", query.EntityName)), query.ColumnSet, query.Criteria, query.Orders, query.LinkEntities));
            return fetch.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Writes records as the resultset XML of ExecuteFetch; aliased values are named after their key.</summary>
        public static string ResultSet(EntityCollection records)
        {
            var resultset = new XElement("resultset", new XAttribute("morerecords", records.MoreRecords ? "1" : "0"));
            if (records.MoreRecords && records.PagingCookie != null)
            {
                resultset.Add(new XAttribute("paging-cookie", records.PagingCookie));
            }
            foreach (var record in records.Entities)
            {
                resultset.Add(new XElement("result", record.Attributes.Where(a => a.Value != null).Select(a => new XElement(a.Key, Values.Text(a.Value)))));
            }
            return resultset.ToString(SaveOptions.DisableFormatting);
        }

        private static ColumnSet Columns(XElement entity)
        {
            if (entity.Element("all-attributes") != null)
            {
                return new ColumnSet(true);
            }
            return new ColumnSet(entity.Elements("attribute").Select(a => ((string)a.Attribute("name")).ToLowerInvariant()).ToArray());
        }

        private static FilterExpression Filters(XElement parent)
        {
            var filters = parent.Elements("filter").Select(Filter).ToList();
            if (filters.Count == 1)
            {
                return filters[0];
            }
            var and = new FilterExpression(LogicalOperator.And);
            filters.ForEach(and.AddFilter);
            return and;
        }

        private static FilterExpression Filter(XElement filter)
        {
            var result = new FilterExpression((string)filter.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var condition in filter.Elements("condition"))
            {
                string op = (string)condition.Attribute("operator");
                if (!Operators.TryGetValue(op, out ConditionOperator conditionOperator))
                {
                    throw new NotSupportedException("The CRM stand-in does not evaluate the fetch operator " + op);
                }
                var values = condition.Attribute("value") != null ? new object[] { (string)condition.Attribute("value") } : condition.Elements("value").Select(v => (object)v.Value).ToArray();
                result.AddCondition(new ConditionExpression((string)condition.Attribute("attribute"), conditionOperator, values) { EntityName = (string)condition.Attribute("entityname") });
            }
            foreach (var inner in filter.Elements("filter"))
            {
                result.AddFilter(Filter(inner));
            }
            return result;
        }

        private static IEnumerable<OrderExpression> Orders(XElement parent)
        {
            return parent.Elements("order").Select(o => new OrderExpression((string)o.Attribute("attribute"), (string)o.Attribute("descending") == "true" ? OrderType.Descending : OrderType.Ascending));
        }

        private static LinkEntity Link(XElement link, string fromEntity)
        {
            var join = (string)link.Attribute("link-type") == "outer" ? JoinOperator.LeftOuter : JoinOperator.Inner;
            var result = new LinkEntity(fromEntity, (string)link.Attribute("name"), (string)link.Attribute("to"), (string)link.Attribute("from"), join)
            {
                EntityAlias = (string)link.Attribute("alias"),
                Columns = Columns(link),
                LinkCriteria = Filters(link),
            };
            result.Orders.AddRange(Orders(link));
            result.LinkEntities.AddRange(link.Elements("link-entity").Select(l => Link(l, result.LinkToEntityName)));
            return result;
        }

        private static XElement Body(XElement element, ColumnSet columns, FilterExpression criteria, IEnumerable<OrderExpression> orders, IEnumerable<LinkEntity> links)
        {
            if (columns != null && columns.AllColumns) element.Add(new XElement("all-attributes"));
            else if (columns != null) element.Add(columns.Columns.Select(c => new XElement("attribute", new XAttribute("name", c))));
            element.Add(orders.Select(o => new XElement("order", new XAttribute("attribute", o.AttributeName), new XAttribute("descending", o.OrderType == OrderType.Descending ? "true" : "false"))));
            if (criteria != null && (criteria.Conditions.Count > 0 || criteria.Filters.Count > 0)) element.Add(Write(criteria));
            foreach (var link in links)
            {
                var linkElement = new XElement("link-entity", new XAttribute("name", link.LinkToEntityName), new XAttribute("from", link.LinkToAttributeName), new XAttribute("to", link.LinkFromAttributeName),
                    new XAttribute("link-type", link.JoinOperator == JoinOperator.LeftOuter ? "outer" : "inner"));
                if (link.EntityAlias != null) linkElement.Add(new XAttribute("alias", link.EntityAlias));
                element.Add(Body(linkElement, link.Columns, link.LinkCriteria, link.Orders, link.LinkEntities));
            }
            return element;
        }

        private static XElement Write(FilterExpression filter)
        {
            var element = new XElement("filter", new XAttribute("type", filter.FilterOperator == LogicalOperator.Or ? "or" : "and"));
            foreach (var condition in filter.Conditions)
            {
                string op = Operators.First(o => o.Value == condition.Operator).Key;
                var conditionElement = new XElement("condition", new XAttribute("attribute", condition.AttributeName), new XAttribute("operator", op));
                if (condition.EntityName != null) conditionElement.Add(new XAttribute("entityname", condition.EntityName));
                if (condition.Operator == ConditionOperator.In || condition.Operator == ConditionOperator.NotIn) conditionElement.Add(QueryEngine.Flatten(condition.Values).Select(v => new XElement("value", Values.Text(v))));
                else if (condition.Values.Count > 0) conditionElement.Add(new XAttribute("value", Values.Text(condition.Values[0])));
                element.Add(conditionElement);
            }
            element.Add(filter.Filters.Select(Write));
            return element;
        }
    }
}
