/*
 * Detects whether a plugin's incoming queries carry particular filter conditions, and dumps the
 * execution context to the debug log. GetConditions builds a dictionary of expected attribute
 * conditions. FindCondition pulls each QueryExpression or FetchExpression from the context's input
 * parameters and hands its criteria to GoThruFilters, which walks nested filters and lets
 * GoThruCondition set found, and sometimes returnXML, on the matching entries. Matching changes
 * the strConditions objects in place, so the caller reads the results from the same dictionary it
 * passed in. AnalyseALVORIAName stands apart: it only logs images, parameters and shared variables
 * and hands them to caller-supplied callbacks.
 */
namespace Storage.Plugins.Common
{
    #region Using

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    using Storage.CrmDataProvider;
    using Storage.CrmDataProvider.PerfectCoding;
    using Storage.CrmDataProvider.PluginBase;

    #endregion

    public class FetchAnalysis
    {
        /// <summary>
        /// Template for a condition whose value is captured rather than compared: op and value NOP
        /// make GoThruCondition store whatever string the query holds. GetConditions copies it, so
        /// matches never change this shared static.
        /// </summary>
        private static KeyValuePair<String, strConditions> dic_requestCondition = new KeyValuePair<String, strConditions>("displayrequestinxaml", new strConditions
        {
            op = "NOP",
            value = "NOP",
            found = false
        });

        /// <summary>
        /// Template for a debug flag that is expected with the value YES. It is copied the same way
        /// as the entry above.
        /// </summary>
        private static KeyValuePair<String, strConditions> dic_requestConditionDebug = new KeyValuePair<String, strConditions>("debug", new strConditions
        {
            op = "NOP",
            value = "YES",
            found = false
        });

        #region Public Methods

        /// <summary>
        /// Returns a new dictionary on each call with up to three keys: name (Equal, inNameValue),
        /// displayrequestinxaml, and debug when includeDebugCondition is true. Keys are compared
        /// case-sensitively, so a query attribute spelled Name is not matched. A null inNameValue
        /// makes GoThruCondition throw when it checks a name condition that has a string value.
        /// </summary>
        public static Dictionary<String, strConditions> GetConditions(string inNameValue, bool includeDebugCondition = true)
        {
            var dicConditions = new Dictionary<String, strConditions>();
            dicConditions.Add("name", new strConditions
            {
                op = "Equal",
                value = inNameValue,
                found = false
            });

            // Only op and value are copied, so found starts false and returnXML starts empty on
            // each new instance.
            dicConditions.Add(dic_requestCondition.Key, new strConditions { op = dic_requestCondition.Value.op, value = dic_requestCondition.Value.value });
            if (includeDebugCondition)
            {
                dicConditions.Add(dic_requestConditionDebug.Key, new strConditions { op = dic_requestConditionDebug.Value.op, value = dic_requestConditionDebug.Value.value });
            }

            return dicConditions;
        }

        /// <summary>
        /// Process the filters for conditions
        /// </summary>
        [MethodName("GoThruFilters")]
        public static void GoThruFilters<T>(IEnumerable<FilterExpression> dataCollection, DefaultWorker<T> inWP, Dictionary<String, strConditions> inDicConditions, bool recurseFilters = true)
        {
            inWP.Debugger?.Information("In: ");

            try
            {
                // The walk is depth-first: each filter's own conditions are checked first, then
                // its child filters.
                foreach (var tmpFilter in dataCollection)
                {
                    GoThruCondition<T>(tmpFilter.Conditions, inWP, inDicConditions);

                    if (recurseFilters)
                    {
                        // The recursive call does not pass recurseFilters, so it defaults to true.
                        // The flag therefore only stops descent below the top-level filters.
                        GoThruFilters(tmpFilter.Filters, inWP, inDicConditions);
                    }
                }

                inWP.Debugger?.Information("Compiled: ");
            }
            catch (Exception tmpException)
            {
                inWP.Debugger?.Error("A Strange thing Happened: ", tmpException);
                // Errors are only logged unless the static Debugger.ThrowOnException flag is set.
                if (Debugger.ThrowOnException) { throw; }
            }
            finally
            {
                inWP.Debugger?.Information("Out: ");
            }
        }

        /// <summary>
        /// checks if the condition is relevant for also just confirms all conditions are accounted for
        /// </summary>
        [MethodName("GoThruCondition")]
        public static void GoThruCondition<T>(DataCollection<ConditionExpression> inConditions, DefaultWorker<T> inWP, Dictionary<String, strConditions> inDicConditions)
        {
            inWP.Debugger?.Information("In: ");

            try
            {
                inWP.Debugger?.Information("");
                // Only conditions whose attribute name is a dictionary key are checked, and only
                // their string values. All other conditions are ignored.
                foreach (var tmpCondition in inConditions.Where(w => inDicConditions.ContainsKey(w.AttributeName)))
                {
                    inWP.Debugger?.Information("Condition.AttributeName: " + tmpCondition.AttributeName + " [Op]:" + tmpCondition.Operator + " : " + tmpCondition.Values.Count);
                    foreach (var tmpValue in tmpCondition.Values.Where(w => w is String))
                    {
                        // strConditions is a class, so setting found or returnXML here updates the
                        // entry inside the caller's dictionary. found is never reset to false once
                        // set.
                        var tmpCheckOp = inDicConditions[tmpCondition.AttributeName];

                        // Both the operator name and the value are compared ignoring case. A query
                        // condition name Equal 'Contact' therefore matches an entry with op Equal
                        // and value contact.
                        if ((tmpCheckOp.op.Equals(tmpCondition.Operator.ToString(), StringComparison.OrdinalIgnoreCase)) && (tmpCheckOp.value.Equals((String)tmpValue, StringComparison.OrdinalIgnoreCase)))
                        {
                            tmpCheckOp.found = true;
                        }
                        else if ((tmpCheckOp.op.Equals("NOP", StringComparison.OrdinalIgnoreCase)) && (tmpCheckOp.value.Equals("NOP", StringComparison.OrdinalIgnoreCase)))
                        {
                            // For a NOP/NOP entry, any string value is kept, and with several
                            // string values the last one wins. The debug entry (op NOP, value YES)
                            // takes neither branch unless the operator's name is itself NOP.
                            tmpCheckOp.returnXML = tmpValue.ToString();
                            tmpCheckOp.found = true;
                        }
                    }
                }

                inWP.Debugger?.Information("Compiled: ");
            }
            catch (Exception tmpException)
            {
                inWP.Debugger?.Error("A Strange thing Happened: ", tmpException);
                if (Debugger.ThrowOnException) { throw; }
            }
            finally
            {
                inWP.Debugger?.Information("Out: ");
            }
        }

        /// <summary>
        /// Scans the query and fetch expressions in the input parameters and marks the conditions that are found.
        /// Only the queries that the filter accepts are scanned.
        /// </summary>
        public static void FindCondition<T>(DefaultWorker<T> inWP, Dictionary<String, strConditions> dicConditions, Func<QueryExpression, Boolean> inFilterQuery = null)
        {
            // Only non-null input parameters are inspected. Each one is handled in its own try, so
            // one bad parameter does not stop the others.
            var tmpItemsWithValue = inWP.PluginManager.Context.InputParameters.Where(w => w.Value != null);
            foreach (var tmpItem in tmpItemsWithValue)
            {
                try
                {
                    inWP.Debugger?.Information(tmpItem.Key + ":" + tmpItem.Value);
                    var tmpQ = tmpItem.Value as QueryExpression;
                    if (tmpQ == null)
                    {
                        // A FetchExpression is converted to a QueryExpression by a server request.
                        // Any other parameter type leaves tmpQ null and is skipped below.
                        if (tmpItem.Value is FetchExpression tmpFetch)
                        {
                            var tmpResponse = inWP.PluginManager.Service.Execute(new FetchXmlToQueryExpressionRequest
                            {
                                FetchXml = tmpFetch.Query
                            }) as FetchXmlToQueryExpressionResponse;

                            tmpQ = tmpResponse?.Query;
                        }
                    }

                    if (tmpQ == null)
                    {
                        inWP.Debugger?.Information("Skip: Doesnt contain Valid Query Expression");
                        continue;
                    }

                    inWP.Debugger?.Information("QE Found Conditions:" + tmpQ.Criteria.Conditions.Count());
                    // The optional predicate lets the caller skip queries. With no predicate,
                    // every query is scanned.
                    if (inFilterQuery != null && !inFilterQuery(tmpQ))
                    {
                        continue;
                    }

                    // Only the top-level Criteria is passed in. Nested filters are reached through
                    // the recursion in GoThruFilters.
                    GoThruFilters<T>(new List<FilterExpression> { tmpQ.Criteria }, inWP, dicConditions);
                }
                catch (Exception tmpException)
                {
                    // Anything thrown here, including an exception GoThruFilters rethrows under
                    // ThrowOnException, is logged and not passed on to the caller.
                    inWP.Debugger?.Error("A Strange thing happened", tmpException);
                }
            }
        }

        /// <summary>
        /// Logs the context for diagnosis, calling customDebug for each input parameter and
        /// customDebugSV for each shared variable. It returns nothing and reads no conditions.
        /// </summary>
        public static void AnalyseALVORIAName(DefaultWorker<ManagedConnection> inWP, Action<DefaultWorker<ManagedConnection>, KeyValuePair<String, Object>> customDebug, Action<DefaultWorker<ManagedConnection>, KeyValuePair<String, Object>> customDebugSV, int inDebugMaxLength = 200)
        {
            inWP.Debugger?.Information("One of our Nested");

            if (inWP.PluginManager.Context.PostEntityImages != null)
            {
                inWP.Debugger?.Information("postImages > 0 " + inWP.PluginManager.Context.PostEntityImages.Count);
            }
            else
            {
                inWP.Debugger?.Information("XXX NO postImages");
            }
            if (inWP.PluginManager.Context.PreEntityImages != null)
            {
                inWP.Debugger?.Information("preImages > 0 " + inWP.PluginManager.Context.PreEntityImages.Count);
            }
            else
            {
                inWP.Debugger?.Information("XXX NO preImages");
            }

            inWP.Debugger?.Information("outParams " + inWP.PluginManager.Context.OutputParameters.ToString());
            inWP.Debugger?.Information("outParams NO " + inWP.PluginManager.Context.OutputParameters.Count);

            try
            {
                foreach (var objOut in inWP.PluginManager.Context.OutputParameters)
                {
                    inWP.Debugger?.Information("outParam.Key: " + objOut.Key.ToString());
                    inWP.Debugger?.Information("outParam.Value: " + objOut.Value.ToString());
                    // Every output value is cast to EntityCollection. A value of another type, or
                    // a null value at the ToString above, throws and ends the whole output loop in
                    // the catch below, which also skips the lookup after it.
                    var outCollection = (EntityCollection)objOut.Value;

                    inWP.Debugger?.Information("outParam.collection.EntityName: " + outCollection.EntityName.ToString());
                    inWP.Debugger?.Information("outParam.collection.TotalRecordCount: " + outCollection.TotalRecordCount.ToString());

                    foreach (var etr in outCollection.Entities)
                    {
                        inWP.Debugger?.Information("outParam.collection: entities.LogicalName: " + etr.LogicalName);
                        foreach (var att in etr.Attributes)
                        {
                            string attX = (att.Value?.ToString() ?? string.Empty);
                            // Attribute text is cut to inDebugMaxLength characters: a
                            // 500-character value with the default of 200 logs its first 200.
                            if (attX.Length > inDebugMaxLength)
                            {
                                attX = attX.Substring(0, inDebugMaxLength);
                            }

                            inWP.Debugger?.Information("outParam.collection: entities.attribute.collection: " + att.Key + " : " + attX);
                        }
                    }
                }

                inWP.Debugger?.Information("");
                // Looks up one output parameter by a key taken from StringResources. A missing key
                // throws and is logged as Collection Does Not Exist.
                var tmpCollection = (EntityCollection)inWP.PluginManager.Context.OutputParameters[StringResources.GetString(-1797633147)];
                inWP.Debugger?.Information("Count: " + tmpCollection.Entities.Count);
                if (tmpCollection.Entities.Count > 0)
                {
                    inWP.Debugger?.Information("Found: ");
                    inWP.Debugger?.Information("  ");
                }
            }
            catch (Exception tmpException)
            {
                inWP.Debugger?.Information("Collection Does Not Exist: " + tmpException.Message);
            }

            inWP.Debugger?.Information("inParams " + inWP.PluginManager.Context.InputParameters.ToString());
            inWP.Debugger?.Information("inParams NO " + inWP.PluginManager.Context.InputParameters.Count);

            try
            {
                foreach (var tmpKeyValueFirst in inWP.PluginManager.Context.InputParameters)
                {
                    // Each parameter has its own try. A parameter whose value is null throws at
                    // ToString before customDebug runs, and the loop carries on with the next one.
                    try
                    {
                        inWP.Debugger?.Information("Key: " + tmpKeyValueFirst.Key.ToString());
                        inWP.Debugger?.Information("Value: " + tmpKeyValueFirst.Value.ToString());
                        customDebug(inWP, tmpKeyValueFirst);
                    }
                    catch (Exception tmpException)
                    {
                        inWP.Debugger?.Information("Issue with Context, maybe Multiple Entity?: " + tmpException.Message);
                    }
                }
            }
            catch (Exception tmpException)
            {
                inWP.Debugger?.Information("Another Issue with Context, maybe Multiple Entity?: " + tmpException.Message);
            }

            try
            {
                // process input sharedVariables
                foreach (var tmpKeyValueFirst in inWP.PluginManager.Context.SharedVariables)
                {
                    // Shared variables follow the same per-item pattern, with failures logged as
                    // errors.
                    try
                    {
                        inWP.Debugger?.Information("Key: " + tmpKeyValueFirst.Key.ToString());
                        inWP.Debugger?.Information("Value: " + tmpKeyValueFirst.Value.ToString());
                        customDebugSV(inWP, tmpKeyValueFirst);
                    }
                    catch (Exception tmpException)
                    {
                        inWP.Debugger?.Error(tmpException);
                    }
                }
            }
            catch (Exception tmpException)
            {
                inWP.Debugger?.Error(tmpException);
            }

            inWP.Debugger?.Information("shareVar " + inWP.PluginManager.Context.SharedVariables.ToString());
            inWP.Debugger?.Information("shareVar NO " + inWP.PluginManager.Context.SharedVariables.Count);
        }

        #endregion Public Methods
    }

    /// <summary>
    /// Holds one expected condition: op is matched against the ConditionOperator name and value
    /// against the query's string value. GoThruCondition sets found and, for NOP entries,
    /// returnXML.
    /// </summary>
    public class strConditions
    {
        public String op;
        public String value;
        public Boolean found;

        public String returnXML = String.Empty;
    }
}
