// The start: does the CRM host's part for one scenario file. It loads the scenario's records into
// the CRM stand-in, builds the plug-in execution context, creates the plug-in by type name from its
// assembly beside Start.exe, calls Execute and prints the exception, the Target, the output
// parameters, the stored records, the executed requests and the trace.
using CrmStub;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Start
{
    public static class Program
    {
        /// <summary>
        /// Exits with 0 when Execute completes, 1 when it throws, and 2 when the argument count is
        /// not exactly one.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono start/bin/Debug/net462/Start.exe SCENARIO.xml");
                return 2;
            }
            // The scenario's records are created in the host's service before the plug-in is built
            // and the context filled, so they are already stored when Execute runs.
            var scenario = XElement.Load(args[0]);
            var host = new StubServiceProvider();
            foreach (var record in scenario.Elements("records").Elements("record"))
            {
                host.Service.Create(Record(record));
            }
            var plugin = Plugin(scenario.Element("plugin"));
            // Context fills host.Context itself and returns it, so the Target and output
            // parameters printed below are read from that object after Execute has run.
            var context = Context(scenario, host);

            Exception failure = null;
            // The exception is kept rather than rethrown, so every section below is still printed
            // after a failure.
            try
            {
                plugin.Execute(host);
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            Section("exception");
            // Walks the InnerException chain from the outermost exception inward, one line each.
            // Only the innermost one's stack trace is printed: a wrapper around a FormatException
            // gives two lines, then the FormatException's trace.
            for (var ex = failure; ex != null; ex = ex.InnerException)
            {
                Console.WriteLine("  " + ex.GetType().FullName + ": " + ex.Message);
                if (ex.InnerException == null) Console.WriteLine(ex.StackTrace);
            }
            Section("target");
            // A missing Target prints null. Only an Entity Target also gets its attributes listed,
            // sorted by name.
            Console.WriteLine("  " + Format(context.InputParameters.Contains("Target") ? context.InputParameters["Target"] : null));
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity target) Attributes(target);
            Section("output parameters");
            foreach (var parameter in context.OutputParameters)
            {
                Console.WriteLine("  " + parameter.Key + " = " + Format(parameter.Value));
                (parameter.Value as EntityCollection)?.Entities.ToList().ForEach(Attributes);
            }
            Section("records after the run");
            // Records are printed grouped by entity name, in the order that EntityNames gives and
            // then Records gives within each name.
            foreach (var record in host.Service.EntityNames.SelectMany(host.Service.Records))
            {
                Console.WriteLine("  " + Format(record));
                Attributes(record);
            }
            Section("executed requests");
            foreach (var request in host.Service.ExecutedRequests)
            {
                // Each request prints on one line, its parameters joined as key=value with the
                // values passed through Format.
                Console.WriteLine("  " + request.RequestName + ": " + string.Join(", ", request.Parameters.Select(p => p.Key + "=" + Format(p.Value))));
            }
            Section("trace");
            Console.WriteLine(host.Tracing.Text);
            return failure == null ? 0 : 1;
        }

        /// <summary>Creates the plug-in: with (unsecure, secure) configuration when it has that constructor.</summary>
        private static IPlugin Plugin(XElement plugin)
        {
            // The file name is the assembly attribute plus .dll, resolved against the application
            // base directory rather than the current directory.
            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (string)plugin.Attribute("assembly") + ".dll"));
            // With throwOnError set to true, an unknown type name throws instead of returning
            // null.
            var type = assembly.GetType((string)plugin.Attribute("type"), true);
            // A constructor taking (string, string) is preferred, and a missing unsecure or secure
            // attribute passes null for that argument. Otherwise the parameterless constructor is
            // used; Activator throws MissingMethodException when the type has none.
            if (type.GetConstructor(new[] { typeof(string), typeof(string) }) != null)
            {
                return (IPlugin)Activator.CreateInstance(type, (string)plugin.Attribute("unsecure"), (string)plugin.Attribute("secure"));
            }
            return (IPlugin)Activator.CreateInstance(type);
        }

        private static StubPluginExecutionContext Context(XElement scenario, StubServiceProvider host)
        {
            var element = scenario.Element("context");
            var context = host.Context;
            context.MessageName = (string)element.Attribute("message");
            context.PrimaryEntityName = (string)element.Attribute("entity");
            // Mode defaults to 0, stage to 40 and depth to 1 when their attributes are missing.
            context.Mode = (int?)element.Attribute("mode") ?? 0;
            context.Stage = (int?)element.Attribute("stage") ?? 40;
            context.Depth = (int?)element.Attribute("depth") ?? 1;
            // One id, either given or newly generated, is set as UserId, InitiatingUserId and the
            // service's UserId, so all three agree.
            context.UserId = context.InitiatingUserId = host.Service.UserId = (Guid?)element.Attribute("user") ?? Guid.NewGuid();
            // Parameters are keyed by their name attribute, so a repeated name overwrites the
            // earlier value and the last one wins.
            foreach (var input in scenario.Elements("input"))
            {
                context.InputParameters[(string)input.Attribute("name")] = Value(input);
            }
            foreach (var output in scenario.Elements("output"))
            {
                context.OutputParameters[(string)output.Attribute("name")] = Value(output);
            }
            // Pre-images are parsed the same way as records: an entity and id attribute, plus
            // attribute children.
            foreach (var image in scenario.Elements("preimage"))
            {
                context.PreEntityImages[(string)image.Attribute("name")] = Record(image);
            }
            var primary = context.InputParameters.Contains("Target") ? context.InputParameters["Target"] : null;
            // The id comes from an Entity Target's Id, else from an EntityReference Target's Id.
            // It is Guid.Empty when Target is missing or of any other type.
            context.PrimaryEntityId = (primary as Entity)?.Id ?? (primary as EntityReference)?.Id ?? Guid.Empty;
            return context;
        }

        private static Entity Record(XElement element)
        {
            // A missing id attribute gives Guid.Empty. Each attribute child goes through Value, so
            // attributes can hold any supported type, including nested entities.
            var record = new Entity((string)element.Attribute("entity"), (Guid?)element.Attribute("id") ?? Guid.Empty);
            foreach (var attribute in element.Elements("attribute"))
            {
                record[(string)attribute.Attribute("name")] = Value(attribute);
            }
            return record;
        }

        /// <summary>A typed value: its type attribute names the CRM type, its text or attributes give the value.</summary>
        private static object Value(XElement element)
        {
            // The text is trimmed for parsing, but the string case returns the untrimmed Value, so
            // whitespace inside string values is kept.
            string text = element.Value.Trim();
            switch ((string)element.Attribute("type") ?? "string")
            {
                case "string": return element.Value;
                case "null": return null;
                case "int": return int.Parse(text, CultureInfo.InvariantCulture);
                case "bool": return bool.Parse(text);
                case "decimal": return decimal.Parse(text, CultureInfo.InvariantCulture);
                case "double": return double.Parse(text, CultureInfo.InvariantCulture);
                // Text without an offset is read as UTC, and AdjustToUniversal makes every result
                // of Kind Utc.
                case "datetime": return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                case "guid": return Guid.Parse(text);
                case "optionset": return new OptionSetValue(int.Parse(text, CultureInfo.InvariantCulture));
                case "money": return new Money(decimal.Parse(text, CultureInfo.InvariantCulture));
                // A missing id attribute makes the Guid cast throw ArgumentNullException.
                case "entityref": return new EntityReference((string)element.Attribute("entity"), (Guid)element.Attribute("id"));
                case "entity": return Record(element);
                case "collection": return new EntityCollection(element.Elements("record").Select(Record).ToList()) { EntityName = (string)element.Attribute("entity") };
                case "fetch": return new FetchExpression(text);
                case "query":
                    var query = new QueryExpression((string)element.Attribute("entity")) { ColumnSet = new ColumnSet(true) };
                    foreach (var condition in element.Elements("condition"))
                    {
                        // The operator must match a ConditionOperator member name exactly, and
                        // Equal is the default. XML allows at most one value attribute per
                        // element, so a condition passes one string value or none.
                        var op = (ConditionOperator)Enum.Parse(typeof(ConditionOperator), (string)condition.Attribute("operator") ?? "Equal");
                        query.Criteria.AddCondition((string)condition.Attribute("attribute"), op, condition.Attributes("value").Select(v => (object)v.Value).ToArray());
                    }
                    return query;
                // Any other type name throws, which Main does not catch because this runs before
                // the try block.
                default: throw new FormatException("unknown value type " + (string)element.Attribute("type"));
            }
        }

        private static void Section(string title)
        {
            Console.WriteLine("== " + title);
        }

        private static void Attributes(Entity record)
        {
            // Attributes are sorted by key, so the output order does not depend on insertion
            // order.
            foreach (var attribute in record.Attributes.OrderBy(a => a.Key))
            {
                Console.WriteLine("    " + attribute.Key + " = " + Format(attribute.Value));
            }
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case null: return "null";
                case Entity e: return e.LogicalName + " " + e.Id;
                case EntityReference r: return "entityref(" + r.LogicalName + ", " + r.Id + ")";
                case OptionSetValue o: return "optionset(" + o.Value + ")";
                case Money m: return "money(" + m.Value.ToString(CultureInfo.InvariantCulture) + ")";
                case AliasedValue a: return Format(a.Value);
                // A DateTime prints to the second with its Kind appended, for example Utc.
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " (" + d.Kind + ")";
                case EntityCollection c: return c.Entities.Count + " record(s) of " + c.EntityName;
                case FetchExpression f: return f.Query;
                case QueryExpression q: return FetchXml.Write(q);
                // Each line break is followed by six spaces, so the lines after the first of a
                // multi-line string are indented under the entry.
                case string s: return s.Replace("\n", "\n      ");
                // Any other value is converted with the invariant culture, so decimals and doubles
                // print with a dot whatever the machine's culture is.
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
