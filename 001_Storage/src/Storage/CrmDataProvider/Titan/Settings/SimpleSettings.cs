/*
 * Reads and writes per-product configuration kept in two Dynamics 365 / Dataverse tables: one
 * settings record per product, found by the product's display name and the type "server", and
 * value rows linked to it that hold name/value pairs. An instance loads one settings record and
 * caches its value rows in memory, keyed by lower-cased name. A static registry, keyed by
 * organisation and then product, lets callers share those instances. The static helpers instead
 * query the server directly, often joining settings to values, convert text to the requested type
 * with TypeDescriptor and fall back to a caller's default. Tenant id and subscription numbers get
 * time-limited caches stored on the connection object, and most methods wrap their work in the
 * same resolve-debugger, log, record-exception, stop-debugging pattern.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider.PerfectCoding;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Storage.CrmDataProvider.Titan.Settings
{
    [System.Serializable]
    public partial class SimpleSettings
    {
        private eProduct product;
        private eProductType productType;
        /// <summary>
        /// Maps a lower-cased setting name to the value entity read from the server, or to a
        /// placeholder entity with an empty Id that only carries a default. PopulateSettingsData
        /// replaces the whole dictionary, and GetValue, SetValue and DeleteValue change entries in
        /// place.
        /// </summary>
        private Dictionary<string, Entity> settingsCache = new Dictionary<string, Entity>();
        /// <summary>
        /// The product's settings record. It stays null when InitOrCreateSettings neither finds nor
        /// creates one. RetrieveOrCreate, GetInstance and the cache readers test it to decide
        /// whether an instance is usable.
        /// </summary>
        private Entity settingsEntity;
        /// <summary>
        /// Debugger taken from the connection at construction; every instance method prefers it
        /// over the member that the global user debugger hands out.
        /// </summary>
        private PerfectCoding.IDebugger _localCachedDebugger;
        private SimpleSettings()
        {
        }
        /// <summary>
        /// Passes false for createIfNotExist; whether a settings record is written is decided
        /// inside InitOrCreateSettings from the connection's product type.
        /// </summary>
        internal SimpleSettings(eProduct product, ManagedConnection ManagedConnection) : this(product, ManagedConnection, false)
        { }
        /// <summary>
        /// Stores the connection, sets the product, then loads the product's settings record and
        /// its value cache, creating the record on a server connection when none exists. Errors are
        /// logged and, unless Debugger.ThrowOnException is set, swallowed, so a caller can receive
        /// an instance whose settingsEntity is still null.
        /// </summary>
        [MethodName("SettingsEntity")]
        internal SimpleSettings(eProduct product, ManagedConnection ManagedConnection, bool createIfNotExist = true)
            : this()
        {
            // Must run first: the debugger resolved on the next lines, and in every instance
            // method, is read from this field.
            _localCachedDebugger = ManagedConnection.localDebugger;

            PerfectCoding.IDebugger debugMember = null;
            // A debugger is only resolved while debugging is active; otherwise debugMember stays
            // null and each log call and the LastException assignment below are skipped.
            if (Debugger.DebuggingIsActive) debugMember = _localCachedDebugger ?? Debugger.UserDebugger.InBetweenGetDebugMember(_methodName);

            try
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str.domainList);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._003);

                // ParsedConnection and Product have to be set before InitOrCreateSettings runs,
                // because it reads both to build its query and to choose whether to create a
                // record.
                this.ParseConnection(ManagedConnection);
                //set the requested product
                Product = product;

                this.InitOrCreateSettings(false, createIfNotExist);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._002);
            }
            catch (System.Exception ex)
            {
                // The error and then every nested InnerException are logged, outermost first, by
                // walking the InnerException chain until it ends.
                if (Debugger.DebuggingIsActive && debugMember != null)
                {
                    debugMember.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        debugMember.InnerError(exInner);
                    }
                }
                if (debugMember != null) debugMember.LastException = ex;
                // With ThrowOnException the exception leaves the constructor and no instance is
                // returned; otherwise construction completes with whatever state was reached
                // before the failure.
                if (Debugger.ThrowOnException) throw ex;
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(StringResources.GetString(-1797598374));
            }
            finally
            {
                // Runs on every exit path, including the rethrow, so a debugging session opened
                // above is closed.
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.StopMemberDebugging();
            }
        }

        /// <summary>
        /// Guards reads and writes of _singlesettings inside GetInstance.
        /// </summary>
        private static object _singlesettingslock = new object();
        /// <summary>
        /// Registry of shared instances: lower-cased organisation name, then product, to the
        /// SimpleSettings that GetInstance built for that pair.
        /// </summary>
        private static Dictionary<string, Dictionary<eProduct, SimpleSettings>> _singlesettings = new Dictionary<string, Dictionary<eProduct, SimpleSettings>>();
        /// <summary>
        /// Set from the settings record's createdon column when that read succeeds; left at its
        /// default when the read throws.
        /// </summary>
        public DateTime CreationTime { get; set; }

        public eProduct Product { get { return this.product; } set { this.product = value; } }

        public ManagedConnection ParsedConnection
        {
            get;
            private set;
        }

        private void ParseConnection(ManagedConnection ManagedConnection) 
        {
            this.ParsedConnection = ManagedConnection;
        }

        /// <summary>
        /// Finds the settings record whose name is the product's display name and whose type is
        /// server, keeps the first match and fills the cache from its value rows. When none exists
        /// on a non-client connection it creates one and calls itself once with iteration set, so
        /// the new record is read back through the same path. The iteration flag prevents a second
        /// creation: on the repeat pass an empty result simply returns.
        /// </summary>
        [MethodName("InitOrCreateSettings")]
        private void InitOrCreateSettings(bool iteration,bool createIfSettingsAreNotAvailable)
        {
            PerfectCoding.IDebugger debugMember = null;
            if (Debugger.DebuggingIsActive) debugMember = _localCachedDebugger ?? Debugger.UserDebugger.InBetweenGetDebugMember(_methodName);

            try
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str.domainList);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._001);

                var settingsQuery = new QueryExpression(entityName_settings);

                // The enum cast maps by underlying numeric value, so the stored name is the text
                // of the eProductDisplayName member with the same number as the eProduct value.
                settingsQuery.Criteria.AddCondition(field_name, ConditionOperator.Equal, ((eProductDisplayName)Product).ToString());
                // Every query and write in this file uses the server product type, even when the
                // connection itself is a client.
                settingsQuery.Criteria.AddCondition(field_producttype, ConditionOperator.Equal, eProductType.server.ToString());

                settingsQuery.ColumnSet = new ColumnSet(new string[] { field_id, field_name, field_producttype, field_createdon });

                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._004);
                var settingsResult = ParsedConnection.CrmCommunicator.RetrieveMultiple(settingsQuery);
                // No matching settings record: depending on the pass and the connection, the
                // method either stops here or creates the record.
                if (settingsResult.Entities.Count == 0)
                {
                    // On the repeat pass an empty result means the record just created could not
                    // be read back. The method stops, and settingsEntity stays null.
                    if (iteration == true)
                        return;
                    if (this.ParsedConnection.ProductType == eProductType.client) //Client doesn't create product records! Only server! Also, iteration != true
                    {
                        if (debugMember != null) debugMember.Information(str.processresult);
                        return;
                    }


                    //here iteration is false only!
                    var settingsEntity = new Entity(entityName_settings);
                    // This local settingsEntity hides the field, so the field is not assigned
                    // here; the recursive call below re-queries the server and sets it.
                    settingsEntity.Attributes.Add(field_name, ((eProductDisplayName)Product).ToString());
                    settingsEntity.Attributes.Add(field_producttype, eProductType.server.ToString());

                    // The id returned by Create is not kept; the record is found again by its name
                    // and type on the repeat pass.
                    ParsedConnection.CrmCommunicator.Create(settingsEntity);

                    // Cleared before the repeat pass, which builds a fresh cache through
                    // PopulateSettingsData.
                    this.settingsCache = new Dictionary<string, Entity>();

                    try
                    {
                        // The local entity was given only the name and product type, so this
                        // lookup throws and the empty catch absorbs it. The repeat pass sets
                        // CreationTime from the record it reads back.
                        CreationTime = (DateTime)settingsEntity.Attributes[field_createdon];
                    }
                    catch { }

                    InitOrCreateSettings(true, true); //запускаем рекурсию, которая, с первого же раза (из-за того, что создали запись в блоке выше) заполнит settings
                }
                else
                {
                    // With several matches, the first row the server returns is used; the query
                    // sets no ordering.
                    settingsEntity = settingsResult[0];

                    try
                    {
                        // createdon is requested in the column set above; a missing or
                        // non-DateTime value is ignored and CreationTime keeps its previous value.
                        CreationTime = (DateTime)settingsEntity.Attributes[field_createdon];
                    }
                    catch { }

                    //create setings cach
                    PopulateSettingsData();
                }
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._002);
            }
            catch (System.Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugMember != null)
                {
                    debugMember.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        debugMember.InnerError(exInner);
                    }
                }
                if (debugMember != null) debugMember.LastException = ex;
                // A rethrow here also passes through the constructor's catch, which logs the same
                // exception a second time.
                if (Debugger.ThrowOnException) throw ex;
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(StringResources.GetString(-1797598374));
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.StopMemberDebugging();
            }
        }

        /// <summary>
        /// String overload; it behaves exactly like the generic method with T = string.
        /// </summary>
        public static string RetrieveSingleSettingsKeyGlobal(string inSettingsName, ManagedConnection inCrmConnection, string inDefault)
        {
            return RetrieveSingleSettingsKeyGlobal<string>(inSettingsName, inCrmConnection, inDefault);
        }
        /// <summary>
        /// Looks the setting up under every server-typed settings record, whatever the product. The
        /// join yields one row per settings record that has a value of this name, and the first
        /// value that converts to T and differs from inDefault wins. If every row equals the
        /// default or fails to convert, or the query throws, inDefault is returned. Example: with
        /// default "0" and rows "0" then "7", the first row is skipped and "7" is returned.
        /// </summary>
        public static T RetrieveSingleSettingsKeyGlobal<T>(string inSettingsName, ManagedConnection inCrmConnection, T inDefault)
        {
            PerfectCoding.IDebugger debugMember = null;
            if (Debugger.DebuggingIsActive) debugMember = inCrmConnection.localDebugger ?? Debugger.UserDebugger.InBetweenGetDebugMember(_methodName);

            try
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str.domainList);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._005 + inSettingsName);

                var settingsQuery = new QueryExpression(entityName_settings);
                // There is no product-name condition, so the records of all products take part.
                settingsQuery.Criteria.AddCondition(field_producttype, ConditionOperator.Equal, eProductType.server.ToString());

                settingsQuery.ColumnSet = new ColumnSet(new string[] { field_id, field_name, field_producttype });

                // Inner join from the settings id to each value row's settings lookup; settings
                // records without a matching value row drop out of the result.
                var linkEntityValue = new LinkEntity(entityName_settings, entityName_settingsvalue, field_id, field_settings, JoinOperator.Inner);
                // The alias makes the joined columns come back under keys prefixed "values.", for
                // example "values.alvoria_value", wrapped in AliasedValue.
                linkEntityValue.EntityAlias = "values";
                linkEntityValue.Columns = new ColumnSet(new string[] { field_settingsname, field_name, field_value });
                // The name filter sits on the join itself, so only value rows with this name are
                // joined in.
                linkEntityValue.LinkCriteria.AddCondition(field_name, ConditionOperator.Equal, inSettingsName);
                settingsQuery.LinkEntities.Add(linkEntityValue);

                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._004);
                var settingsResult = inCrmConnection.CrmCommunicator.RetrieveMultiple(settingsQuery);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._006 + settingsResult.Entities.Count);

                foreach (var entity in settingsResult.Entities)
                {
                    // Rows without the joined value column are skipped. The literal key has to
                    // stay in step with the alias "values" and the value column's name.
                    if (entity.Contains("values.alvoria_value"))
                    {
                        object settingsValue = entity["values.alvoria_value"];
                        // Joined columns arrive wrapped in AliasedValue and are unwrapped to the
                        // stored value before use.
                        if (settingsValue is AliasedValue)
                        {
                            settingsValue = ((AliasedValue)settingsValue).Value;
                        }

                        if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._007 + settingsValue + str._008 + inDefault);

                        //result is string
                        if (typeof(T) == typeof(string))
                        {
                            object r = settingsValue.ToString();
                            // r is a string, so Equals compares text; a null inDefault never
                            // matches, and the first row is then returned.
                            if (r.Equals(inDefault))
                                continue;
                            return (T)r;
                        }

                        try
                        {
                            if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._009 + typeof(T));
                            // The TypeDescriptor converter for T parses the text form, for example
                            // "true" to a bool or "42" to an int. Malformed or unsupported text
                            // throws, is logged by the catch below, and the loop moves on to the
                            // next row.
                            var tempResult = (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(settingsValue.ToString());
                            if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._007 + tempResult + str._008 + inDefault);
                            // A converted value equal to inDefault is treated like a missing
                            // value, and the loop continues.
                            if (!tempResult.Equals(inDefault))
                                return tempResult;
                        }
                        catch (Exception ex)
                        {
                            if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Error(str._00a, ex);
                        }
                    }
                }

                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00b);
                return inDefault;
            }
            catch (System.Exception ex)
            {
                // Unlike the instance methods there is no rethrow; after logging, control reaches
                // the return of inDefault at the end of the method.
                if (Debugger.DebuggingIsActive && debugMember != null)
                {
                    debugMember.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        debugMember.InnerError(exInner);
                    }
                }
                if (debugMember != null) debugMember.LastException = ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.StopMemberDebugging();
            }

            // Reached only after an exception, because the try block returns on every other path.
            if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00b);
            return inDefault;
        }
        /// <summary>
        /// Uses the same query and the same selection rules as
        /// RetrieveSingleSettingsKeyGlobal&lt;T&gt;, but runs the query through the caller's
        /// dataReader and logs to the supplied debugger. Every log call still requires
        /// Debugger.DebuggingIsActive as well as a non-null debugger.
        /// </summary>
        public static T RetrieveSingleSettingsKeyGlobalDelegated<T>(string inSettingsName, Func<QueryBase, EntityCollection> dataReader, T inDefault, PerfectCoding.IDebugger debug)
        {
            try
            {
                if (Debugger.DebuggingIsActive && debug != null) debug.Information(str.domainList);
                if (Debugger.DebuggingIsActive && debug != null) debug.Information(str._001);

                var settingsQuery = new QueryExpression(entityName_settings);
                settingsQuery.Criteria.AddCondition(field_producttype, ConditionOperator.Equal, eProductType.server.ToString());

                settingsQuery.ColumnSet = new ColumnSet(new string[] { field_id, field_name, field_producttype });

                var linkEntityValue = new LinkEntity(entityName_settings, entityName_settingsvalue, field_id, field_settings, JoinOperator.Inner);
                linkEntityValue.EntityAlias = "values";
                linkEntityValue.Columns = new ColumnSet(new string[] { field_settingsname, field_name, field_value });
                linkEntityValue.LinkCriteria.AddCondition(field_name, ConditionOperator.Equal, inSettingsName);
                settingsQuery.LinkEntities.Add(linkEntityValue);

                if (Debugger.DebuggingIsActive && debug != null) debug.Information(str._004);
                // dataReader decides how the query is executed and against which service; the
                // method only reads the Entities of what it returns.
                var settingsResult = dataReader.Invoke(settingsQuery);
                if (Debugger.DebuggingIsActive && debug != null) debug.Information(str._006 + settingsResult.Entities.Count);

                foreach (var entity in settingsResult.Entities)
                {
                    if (entity.Contains("values.alvoria_value"))
                    {
                        object settingsValue = entity["values.alvoria_value"];
                        if (settingsValue is AliasedValue)
                        {
                            settingsValue = ((AliasedValue)settingsValue).Value;
                        }

                        if (Debugger.DebuggingIsActive && debug != null) debug.Information(str._007 + settingsValue + str._008 + inDefault);

                        //result is string
                        if (typeof(T) == typeof(string))
                        {
                            object r = settingsValue.ToString();
                            if (r.Equals(inDefault))
                                continue;
                            return (T)r;
                        }

                        try
                        {
                            if (Debugger.DebuggingIsActive && debug != null) debug.Information(str._009 + typeof(T));
                            var tempResult = (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(settingsValue.ToString());
                            if (Debugger.DebuggingIsActive && debug != null) debug.Information(str._007 + tempResult + str._008 + inDefault);
                            if (!tempResult.Equals(inDefault))
                                return tempResult;
                        }
                        catch (Exception ex)
                        {
                            if (Debugger.DebuggingIsActive && debug != null) debug.Error(str._00a, ex);
                        }
                    }
                }

                if (Debugger.DebuggingIsActive && debug != null) debug.Information(str._00b);
                return inDefault;
            }
            catch (System.Exception ex)
            {
                if (Debugger.DebuggingIsActive && debug != null)
                {
                    debug.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        debug.InnerError(exInner);
                    }
                }
                // debug belongs to the caller, so the caller's LastException is overwritten with
                // this exception.
                if (debug != null) debug.LastException = ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debug != null) debug.StopMemberDebugging();
            }

            if (Debugger.DebuggingIsActive && debug != null) debug.Information(str._00b);
            return inDefault;
        }

        /// <summary>
        /// String overload; an omitted default is null.
        /// </summary>
        public static string RetrieveSingleSettingsKey(eProduct inProduct, string inSettingsName, ManagedConnection inCrmConnection, string inDefault = null)
        {
            return RetrieveSingleSettingsKey<string>(inProduct, inSettingsName, inCrmConnection, inDefault);
        }
        /// <summary>
        /// Reads several values of one product's settings record in a single query and returns them
        /// keyed by the requested name, each converted to the Type given for that name. Names
        /// without a value row, and values that fail to convert, are left out rather than
        /// defaulted. Because result is created before the try, entries collected before an
        /// exception are still returned.
        /// </summary>
        public static Dictionary<string, object> RetrieveSettingsKeys(eProduct inProduct, Dictionary<string, Type> inSettingsNames, ManagedConnection inCrmConnection)
        {
            PerfectCoding.IDebugger debugMember = null;
            if (Debugger.DebuggingIsActive) debugMember = inCrmConnection.localDebugger ?? Debugger.UserDebugger.InBetweenGetDebugMember(_methodName);

            var result = new Dictionary<string, object>();
            try
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str.domainList);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._001);

                var settingsQuery = new QueryExpression(entityName_settings);
                settingsQuery.Criteria.AddCondition(field_name, ConditionOperator.Equal, ((eProductDisplayName)inProduct).ToString());
                settingsQuery.Criteria.AddCondition(field_producttype, ConditionOperator.Equal, eProductType.server.ToString());

                settingsQuery.ColumnSet = new ColumnSet(new string[] { field_id, field_name, field_producttype });

                var linkEntityValue = new LinkEntity(entityName_settings, entityName_settingsvalue, field_id, field_settings, JoinOperator.Inner);
                linkEntityValue.EntityAlias = "values";
                linkEntityValue.Columns = new ColumnSet(new string[] { field_settingsname, field_name, field_value });
                // ConditionOperator.In takes an object array, hence the cast of each key; a value
                // row matches when its name is any of the requested names.
                linkEntityValue.LinkCriteria.AddCondition(field_name, ConditionOperator.In, inSettingsNames.Keys.Select(x => (object)x).ToArray());
                settingsQuery.LinkEntities.Add(linkEntityValue);

                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._004);
                var settingsResult = inCrmConnection.CrmCommunicator.RetrieveMultiple(settingsQuery);

                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00c);
                foreach (var entity in settingsResult.Entities)
                {
                    if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00d + settingsResult.Entities.Count);

                    if (entity.Contains("values.alvoria_value"))
                    {
                        object settingsValue = entity["values.alvoria_value"];
                        // The setting's name also arrives through the alias and is used below to
                        // pick the requested Type for this row.
                        object settingsName = entity["values.alvoria_name"];

                        if (settingsValue is AliasedValue)
                        {
                            settingsValue = ((AliasedValue)settingsValue).Value;
                        }
                        if (settingsName is AliasedValue)
                        {
                            settingsName = ((AliasedValue)settingsName).Value;
                        }

                        // First needs a requested key that equals the returned name ordinally;
                        // when none does it throws, and the outer catch ends the loop with the
                        // entries gathered so far.
                        var type = inSettingsNames.First(x => x.Key == (string)settingsName);

                        //result is string
                        if (type.Value == typeof(string))
                        {
                            // Add throws on a name seen before. In this branch that reaches the
                            // outer catch and ends the loop, while in the conversion branch the
                            // empty catch only skips the duplicate.
                            result.Add(type.Key, settingsValue.ToString());
                        }
                        else
                        {
                            try
                            {
                                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00e);
                                // A failed conversion is dropped silently, so that name is missing
                                // from the returned dictionary.
                                result.Add(type.Key, System.ComponentModel.TypeDescriptor.GetConverter(type.Value).ConvertFromString(settingsValue.ToString()));
                            }
                            catch { }
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugMember != null)
                {
                    debugMember.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        debugMember.InnerError(exInner);
                    }
                }
                if (debugMember != null) debugMember.LastException = ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.StopMemberDebugging();
            }

            return result;
        }

        /// <summary>
        /// Product-specific lookup: joins the product's server settings record to its value rows
        /// with this name and uses only the first row returned. Unlike the global variant, a value
        /// equal to inDefault is returned as it is, and a failed conversion returns inDefault
        /// without trying other rows. Query errors are logged and also yield inDefault.
        /// </summary>
        public static T RetrieveSingleSettingsKey<T>(eProduct inProduct, string inSettingsName, ManagedConnection inCrmConnection, T inDefault = default(T))
        {
            PerfectCoding.IDebugger debugMember = null;
            if (Debugger.DebuggingIsActive) debugMember = inCrmConnection.localDebugger ?? Debugger.UserDebugger.InBetweenGetDebugMember(_methodName);
            try
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str.domainList);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._001);

                var settingsQuery = new QueryExpression(entityName_settings);

                settingsQuery.Criteria.AddCondition(field_name, ConditionOperator.Equal, ((eProductDisplayName)inProduct).ToString());
                settingsQuery.Criteria.AddCondition(field_producttype, ConditionOperator.Equal, eProductType.server.ToString());

                settingsQuery.ColumnSet = new ColumnSet(new string[] { field_id, field_name, field_producttype });

                var linkEntityValue = new LinkEntity(entityName_settings, entityName_settingsvalue, field_id, field_settings, JoinOperator.Inner);
                linkEntityValue.EntityAlias = "values";
                linkEntityValue.Columns = new ColumnSet(new string[] { field_settingsname, field_name, field_value });
                linkEntityValue.LinkCriteria.AddCondition(field_name, ConditionOperator.Equal, inSettingsName);
                settingsQuery.LinkEntities.Add(linkEntityValue);


                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._004);
                var settingsResult = inCrmConnection.CrmCommunicator.RetrieveMultiple(settingsQuery);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00c);

                if (settingsResult.Entities.Count > 0)
                {
                    if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00d + settingsResult.Entities.Count);
                    var query = settingsResult[0];
                    // The first row alone decides the result: if it lacks the value column,
                    // inDefault is returned even when a later row has one.
                    if (query.Contains("values.alvoria_value"))
                    {
                        var settingsValue = query["values.alvoria_value"];

                        if (settingsValue is AliasedValue)
                        {
                            settingsValue = ((AliasedValue)settingsValue).Value;
                        }

                        if (typeof(T) == typeof(string))
                        {
                            // The cast goes through object because C# cannot convert a string
                            // directly to an open type parameter.
                            return (T)(object)settingsValue.ToString();
                        }

                        try
                        {
                            if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00e);
                            // Example: with T = int, a stored "15" returns 15, while "15 min"
                            // makes the converter throw and inDefault is returned.
                            return (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(settingsValue.ToString());
                        }
                        catch
                        {
                            return inDefault;
                        }
                    }
                    else
                    {
                        return inDefault;
                    }
                }
                else
                {
                    return inDefault;
                }
            }
            catch (System.Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugMember != null)
                {
                    debugMember.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        debugMember.InnerError(exInner);
                    }
                }
                if (debugMember != null) debugMember.LastException = ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.StopMemberDebugging();
            }

            return inDefault;
        }

        /// <summary>
        /// Builds a fresh instance on every call and queries the server. The result is not
        /// registered, and it is returned even when no settings record was found.
        /// </summary>
        public static SimpleSettings Retrieve(eProduct inProduct, ManagedConnection inCrmConnection)
        {
            return new SimpleSettings(inProduct, inCrmConnection, false);
        }
        /// <summary>
        /// Builds a fresh, unregistered instance and returns null when it ended up without a
        /// settings record, for example on a client connection where none existed.
        /// </summary>
        public static SimpleSettings RetrieveOrCreate(eProduct inProduct, ManagedConnection inCrmConnection)
        {
            var result = new SimpleSettings(inProduct, inCrmConnection, true);
            if (result == null || result.settingsEntity == null)
                return null;
            return result;
        }

        /// <summary>
        /// Uses the registered instance only when one already exists for this organisation and
        /// product; it never builds one. Without it, the value is read straight from the server by
        /// RetrieveSingleSettingsKey. With it, a cache hit answers directly and a miss falls back
        /// to GetValue, which also caches what it finds.
        /// </summary>
        public static string RetrieveSingleSettingsKeyFromCacheorLoad(eProduct inProduct, string inSettingsName, ManagedConnection inCrmConnection, string inDefault = null)
        {
            var instanceSettings = GetInstance(inProduct, inCrmConnection, false);

            if (instanceSettings == null || instanceSettings.settingsEntity == null)
                return RetrieveSingleSettingsKey(inProduct, inSettingsName, inCrmConnection, inDefault);

            return instanceSettings.GetCachedValue(inSettingsName, inDefault);
        }

        /// <summary>
        /// Нужно, чтобы сохранить  в кэшэ!!! keyname=DefaultValue
        /// </summary>
        public static string RetrieveSingleSettingsKeyFromCacheorLoad_New(eProduct inProduct, string inSettingsName, ManagedConnection inCrmConnection, string inDefault = null)
        {
            try
            {
                // Builds and registers the instance on first use, so later calls for this
                // organisation and product are answered from memory.
                var instanceSettings = GetInstance(inProduct, inCrmConnection, true);
                if (instanceSettings == null || instanceSettings.settingsEntity == null)
                    return RetrieveSingleSettingsKey(inProduct, inSettingsName, inCrmConnection, inDefault);

                // updateInCache also writes a value found on the server into the registered
                // instance's cache, which here is this same instance.
                string result = instanceSettings.GetCachedValue(inSettingsName, inDefault, true); 

                // When the server had no value row, a placeholder entity with an empty logical
                // name and no Id is cached holding inDefault, so later calls for this key return
                // the default without querying. SetValue and DeleteValue pass such entries over
                // because their Id is empty. Example: a missing key "Timeout" with default "30"
                // caches "timeout" mapped to "30".
                if (!instanceSettings.settingsCache.ContainsKey(inSettingsName.ToLower()))
                {
                    var newValue = new Entity(string.Empty);
                    newValue.Attributes.Add(field_value, inDefault);
                    instanceSettings.settingsCache.Add(inSettingsName.ToLower(), newValue);
                }

                return result;
            }
            catch (Exception)
            {
                // Any failure in this method, including one raised while looking up or caching the
                // key, yields inDefault.
                return inDefault;
            }
        }

        /// <summary>
        /// Returns an already registered instance only; it neither builds one nor queries the
        /// server.
        /// </summary>
        public static SimpleSettings RetrieveFromCache(eProduct inProduct, ManagedConnection inCrmConnection)
        {
            var instanceSettings = GetInstance(inProduct, inCrmConnection, false);
            if (instanceSettings == null || instanceSettings.settingsEntity == null)
                return null;
            return instanceSettings;
        }
        /// <summary>
        /// Builds and registers the instance on first use. It returns null when the product has no
        /// settings record; nothing is registered then, and the next call tries again.
        /// </summary>
        public static SimpleSettings RetrieveOrCreateFromCache(eProduct inProduct, ManagedConnection inCrmConnection)
        {
            var result = GetInstance(inProduct, inCrmConnection, true);
            return result;
        }

        /// <summary>
        /// Two-level lookup in the static registry under the lock. On a miss with
        /// createIfSettingsAreNotAvailable set, it builds an instance outside the lock and
        /// registers it only if a settings record was loaded. Two callers that miss together can
        /// each build an instance, and the indexer assignment keeps the last. Any exception, for
        /// instance a connection without an organisation name, returns null.
        /// </summary>
        private static SimpleSettings GetInstance(eProduct product, ManagedConnection ManagedConnection, bool createIfSettingsAreNotAvailable)
        {
            try
            {
                // Organisation names are lower-cased, so connections that differ only in the case
                // of the name share the same instances.
                string sOrganizationName = ManagedConnection.InitParameters.OrganisationName.ToLower();
                Dictionary<eProduct, SimpleSettings> dictSettings = null;
                lock (_singlesettingslock)
                {
                    // The per-organisation dictionary is created inside the lock on first use, so
                    // every later caller sees the same dictionary.
                    if (!_singlesettings.TryGetValue(sOrganizationName, out dictSettings))
                        _singlesettings.Add(sOrganizationName, dictSettings = new Dictionary<eProduct, SimpleSettings>());
                    if (dictSettings.ContainsKey(product))
                        return dictSettings[product];
                }
                if (createIfSettingsAreNotAvailable)
                {
                    // Built without holding the lock because construction queries the server, and
                    // possibly writes to it.
                    var instanceSettings = new SimpleSettings(product, ManagedConnection, false);
                    if (instanceSettings.settingsEntity == null)
                        return null;
                    lock (_singlesettingslock) dictSettings[product] = instanceSettings;
                }
                else
                {
                    return null;
                }

                return dictSettings[product];
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Loads every value row linked to settingsEntity and rebuilds settingsCache from them,
        /// keyed by lower-cased name. Names that differ only in case collapse into one entry: the
        /// first row is kept unless its value is blank and a later row's is not. Example: rows
        /// "Mode" = "" then "mode" = "fast" leave "mode" mapped to the "fast" row. settingsEntity
        /// must already be set, because its Id is read to build the filter.
        /// </summary>
        [MethodName("ReadSettingsData")]
        private void PopulateSettingsData()
        {
            PerfectCoding.IDebugger debugMember = null;
            if (Debugger.DebuggingIsActive) debugMember = _localCachedDebugger ?? Debugger.UserDebugger.InBetweenGetDebugMember(_methodName);

            try
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str.domainList);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00f);

                var settingsValuesQuery = new QueryExpression(entityName_settingsvalue);
                // Restricts the query to value rows whose settings lookup points at this
                // instance's record.
                settingsValuesQuery.Criteria.AddCondition(field_settings, ConditionOperator.Equal, settingsEntity.Id);
            
                settingsValuesQuery.ColumnSet = new ColumnSet(new string[] { field_name,field_value });

                var valuesResult = ParsedConnection.CrmCommunicator.RetrieveMultiple(settingsValuesQuery);
                // A new dictionary replaces the old one, so every earlier entry, including cached
                // default placeholders, is dropped.
                settingsCache = new Dictionary<string, Entity>();
                foreach (var value in valuesResult.Entities)
                {
                    try
                    {
                        // Rows without a name column cannot be keyed and are skipped.
                        if (value.Attributes.Contains(field_name))
                        {
                            if (!settingsCache.ContainsKey(value.Attributes[field_name].ToString().ToLower()))
                            {
                                settingsCache.Add(value.Attributes[field_name].ToString().ToLower(), value);
                            }
                            else
                            {
                                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._010);
                                try
                                {
                                    object attributevalue = null;
                                    if (value.Attributes.TryGetValue(field_value, out attributevalue))
                                    {
                                        // A blank or missing incoming value never displaces the
                                        // entry already cached.
                                        if (!string.IsNullOrWhiteSpace((attributevalue??string.Empty).ToString()))
                                        {
                                            if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._011 + attributevalue);
                                            object cachedvalue = null;
                                            settingsCache[value.Attributes[field_name].ToString().ToLower()].Attributes.TryGetValue(field_value, out cachedvalue);
                                            // Only a blank cached value is replaced; of two
                                            // non-blank duplicates the first one stays.
                                            if (string.IsNullOrWhiteSpace((cachedvalue??string.Empty).ToString()))
                                            {
                                                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._012);
                                                settingsCache[value.Attributes[field_name].ToString().ToLower()] = value;
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }

                    }
                    catch
                    { }
                }
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._002);
            }
            catch (System.Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugMember != null)
                {
                    debugMember.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        debugMember.InnerError(exInner);
                    }
                }
                if (debugMember != null) debugMember.LastException = ex;
                if (Debugger.ThrowOnException) throw ex;
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(StringResources.GetString(-1797598374));
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.StopMemberDebugging();
            }
        }

        /// <summary>
        /// Answers from settingsCache when the key is present with a value attribute, returning
        /// null when that value is null; inDefault is ignored on such a hit. Otherwise it falls
        /// through to GetValue, which queries the server and caches the result. Keys are
        /// lower-cased, so "Key" and "KEY" share one entry.
        /// </summary>
        public string GetCachedValue(string inKey, string inDefault = null, bool updateInCache=false)
        {
            if (settingsCache.ContainsKey(inKey.ToLower()) && settingsCache[inKey.ToLower()].Attributes.ContainsKey(field_value))
            {
                return settingsCache[inKey.ToLower()].Attributes[field_value]?.ToString();
            }
            return GetValue(inKey, inDefault, updateInCache: updateInCache);
        }

        /// <summary>
        /// Queries the server on every call with a non-empty key, looking for the value row with
        /// this name under settingsEntity. When found, it updates or adds the cache entry and
        /// returns the value as text; when not found, it returns inDefault and leaves the cache
        /// alone. An empty or null key returns an empty string, not inDefault. Errors are logged
        /// and stored as the global LastException, then inDefault is returned.
        /// </summary>
        public string GetValue(string inKey, string inDefault = null, bool updateInCache=false)
        {
            PerfectCoding.IDebugger debugMember = null;
            if (Debugger.DebuggingIsActive) debugMember = _localCachedDebugger ?? Debugger.UserDebugger.InBetweenGetDebugMember(_methodName);

            try
            {
                if (String.IsNullOrEmpty(inKey))
                {
                    if (debugMember!=null) debugMember.Information(str._013);
                    return string.Empty;
                }

                var settingsValuesQuery = new QueryExpression(entityName_settingsvalue);
                settingsValuesQuery.Criteria.AddCondition(field_settings, ConditionOperator.Equal, settingsEntity.Id);
                // The server is asked for inKey as given, while the cache entry uses its
                // lower-cased form.
                settingsValuesQuery.Criteria.AddCondition(field_name, ConditionOperator.Equal, inKey);

                settingsValuesQuery.ColumnSet = new ColumnSet(new string[] { field_name, field_value });

                var valuesResult = ParsedConnection.CrmCommunicator.RetrieveMultiple(settingsValuesQuery);

                if (valuesResult.Entities.Count > 0)
                {
                    string sOrganizationName = ParsedConnection.InitParameters.OrganisationName.ToLower();

                    //we need to pass key reference from one SimpleSetting to another as they are created per product so to make the cache shared
                    if (updateInCache && _singlesettings.ContainsKey(sOrganizationName)
                        && _singlesettings[sOrganizationName].ContainsKey(this.Product))
                    {
                        // The registered instance may be this object or another one built for the
                        // same organisation and product. When it is this object, the step below
                        // touches the same dictionary again and only reassigns the value.
                        if(_singlesettings[sOrganizationName][this.Product].settingsCache.ContainsKey(inKey.ToLower()))
                            _singlesettings[sOrganizationName][this.Product].settingsCache[inKey.ToLower()].Attributes[field_value] = valuesResult.Entities[0].Attributes[field_value];
                        else
                            _singlesettings[sOrganizationName][this.Product].settingsCache.Add(inKey.ToLower(), valuesResult.Entities[0]);
                    }


                    // An existing entry keeps its entity, including its Id, and only the value
                    // attribute is replaced; a cached default placeholder therefore keeps its
                    // empty Id.
                    if (settingsCache.ContainsKey(inKey.ToLower()))
                        settingsCache[inKey.ToLower()].Attributes[field_value] = valuesResult.Entities[0].Attributes[field_value];
                    else
                        settingsCache.Add(inKey.ToLower(), valuesResult.Entities[0]);
                    // A found row without the value column makes this indexer throw; the catch
                    // below then returns inDefault.
                    return valuesResult.Entities[0].Attributes[field_value].ToString();
                }

                else
                    return inDefault;
            }
            catch (System.Web.Services.Protocols.SoapException sex)
            {
                // SOAP faults are logged with their detail XML, while other exceptions are logged
                // with their stack trace.
                if (debugMember!=null) debugMember.Information(str._014 + sex.Message + str._015 + sex.Detail.OuterXml);
                // The exception is stored on the global user debugger, not on debugMember, and
                // this happens even when debugging is off.
                PerfectCoding.Debugger.UserDebugger.LastException = sex;
            }
            catch (System.Exception ex)
            {
                if (debugMember != null) debugMember.Information(str._014 + ex.Message + str._015 + ex.StackTrace);
                PerfectCoding.Debugger.UserDebugger.LastException = ex;
            }
            return inDefault;
        }
        /// <summary>
        /// Writes inValue to the value row named inKey under settingsEntity. An existing row, taken
        /// from the cache when its Id is real or else from a query, is updated, and the method
        /// returns true. Otherwise a new row is created, associated with the settings record and
        /// reloaded through GetValue, and the method returns false; false therefore means
        /// "created", not "failed". An empty key returns true without writing, and exceptions are
        /// not caught here.
        /// </summary>
        public bool SetValue(string inKey, string inValue, bool updateInCache = false)
        {
            PerfectCoding.IDebugger debugMember = null;
            if (Debugger.DebuggingIsActive) debugMember = _localCachedDebugger ?? Debugger.UserDebugger.InBetweenGetDebugMember(_methodName);

            if (String.IsNullOrEmpty(inKey))
            {
                if (debugMember != null) debugMember.Information(str._016);
                return true;
            }

            Entity value = null;
            string sOrganizationName = ParsedConnection.InitParameters.OrganisationName.ToLower();

            // A cached entity is updated directly. It must carry the logical name and id of a real
            // value record for Update to target it, so a cached default without an id is skipped.
            if (settingsCache.ContainsKey(inKey.ToLower()) && settingsCache[inKey.ToLower()].Id != Guid.Empty)
                value = settingsCache[inKey.ToLower()];

            if (value == null)
            {
                var settingsValuesQuery = new QueryExpression(entityName_settingsvalue);
                settingsValuesQuery.Criteria.AddCondition(field_settings, ConditionOperator.Equal, settingsEntity.Id);
                settingsValuesQuery.Criteria.AddCondition(field_name, ConditionOperator.Equal, inKey);
                settingsValuesQuery.ColumnSet = new ColumnSet(new string[] { field_name, field_value });
                var valuesResult = ParsedConnection.CrmCommunicator.RetrieveMultiple(settingsValuesQuery);
                if (valuesResult.Entities.Count > 0)
                {
                    // A row found by query is updated below without being put into the cache.
                    value = valuesResult.Entities[0];
                }
            }

            if (value != null)
            {
                // When value is the cached entity, this assignment also updates the cache, because
                // the same object is stored there.
                value[field_value] = inValue;
                ParsedConnection.CrmCommunicator.Update(value);
                return true;
            }
            else
            {
                var settingsEntityValue = new Entity(entityName_settingsvalue);
                settingsEntityValue.Attributes.Add(field_name, inKey);
                settingsEntityValue.Attributes.Add(field_value, inValue);
                // This flag column is set only on rows created here; Upsert creates its rows
                // without it.
                settingsEntityValue.Attributes.Add(field_runonserver, true);
                if (debugMember != null) debugMember.Information(str._017);
                var id = ParsedConnection.CrmCommunicator.Create(settingsEntityValue);

                // The new row is linked to the settings record through the named relationship,
                // with the value row on the referencing side. The call goes through the base
                // provider cast to IOrganizationService, so that provider has to implement that
                // interface or the cast throws.
                EntityReferenceCollection related = new EntityReferenceCollection();
                related.Add(new EntityReference(settingsEntity.LogicalName, settingsEntity.Id));
                Relationship relationship = new Relationship("alvoria_settings_settingsvalues_order");
                relationship.PrimaryEntityRole = EntityRole.Referencing;
                ((Microsoft.Xrm.Sdk.IOrganizationService)ParsedConnection.CrmCommunicator.GetBaseProvider()).Associate(entityName_settingsvalue, id, relationship, related);

                // Reloads the new row so it enters settingsCache with its real Id, and also enters
                // the registered instance's cache when updateInCache is set.
                GetValue(inKey, updateInCache: updateInCache);
                return false;
            }
        }

        /// <summary>
        /// Deletes the value row named inKey, located the same way SetValue locates it, then
        /// removes the key from this instance's cache and from the registered instance's cache.
        /// Returns true when a row was deleted or the key was empty, and false when no row was
        /// found; a cached placeholder for the key then stays in place.
        /// </summary>
        public bool DeleteValue(string inKey, bool updateInCache=false)
        {
            PerfectCoding.IDebugger debugMember = null;
            if (Debugger.DebuggingIsActive) debugMember = _localCachedDebugger ?? Debugger.UserDebugger.InBetweenGetDebugMember(_methodName);

            if (String.IsNullOrEmpty(inKey))
            {
                if (debugMember != null) debugMember.Information(str._016);
                return true;
            }

            Entity value = null;

            string sOrganizationName = ParsedConnection.InitParameters.OrganisationName.ToLower();

            if (settingsCache.ContainsKey(inKey.ToLower()) && settingsCache[inKey.ToLower()].Id != Guid.Empty)
                value = settingsCache[inKey.ToLower()];

            if (value == null)
            {
                var settingsValuesQuery = new QueryExpression(entityName_settingsvalue);
                settingsValuesQuery.Criteria.AddCondition(field_settings, ConditionOperator.Equal, settingsEntity.Id);
                settingsValuesQuery.Criteria.AddCondition(field_name, ConditionOperator.Equal, inKey);

                settingsValuesQuery.ColumnSet = new ColumnSet(new string[] { field_name, field_value });

                var valuesResult = ParsedConnection.CrmCommunicator.RetrieveMultiple(settingsValuesQuery);
                if (valuesResult.Entities.Count > 0)
                {
                    value = valuesResult.Entities[0];
                }
            }

            if (value != null)
            {
                // The logical name comes from the entity itself, which is either a queried row or
                // a cached row with a real Id.
                ParsedConnection.CrmCommunicator.Delete(value.LogicalName.ToLower(), value.Id);
                
                //remove from cache
                if (settingsCache.ContainsKey(inKey.ToLower()))
                {
                    settingsCache.Remove(inKey.ToLower());
                }
                // The registered instance's cache is cleaned here whether or not updateInCache is
                // set.
                if (_singlesettings.ContainsKey(sOrganizationName) &&
                    _singlesettings[sOrganizationName].ContainsKey(this.Product) &&
                    _singlesettings[sOrganizationName][this.Product].settingsCache.ContainsKey(inKey.ToLower()))
                {
                    _singlesettings[sOrganizationName][this.Product].settingsCache.Remove(inKey.ToLower());
                }

                return true;
            }
            else return false;
        }

        #region Different RetrieveSingleSetting New Versions!

        /// <summary>
        /// Uses the connection's own product; any failure yields an empty dictionary.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, T> GetAttributes<T>(ManagedConnection inMC, params string[] inAttributeName)
        {
            try
            {
                return GetAttributes<T>(inMC, inMC.Product, inAttributeName);
            }
            catch { }
            return new System.Collections.Generic.Dictionary<string, T>();
        }
        /// <summary>
        /// Reads the named columns straight from the product's settings record, not from value
        /// rows, and converts each one to T. Only the first matching record is used, and a column
        /// missing on it is simply absent from the result.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, T> GetAttributes<T>(ManagedConnection inMC, eProduct inProduct, params string[] inAttributeName)
        {
            var result = new System.Collections.Generic.Dictionary<string, T>();
            try
            {
                var request = new QueryExpression(alvoria_setting.EntityLogicalName);
                var filter = request.Criteria.AddFilter(LogicalOperator.And);
                request.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(inAttributeName);

                filter.AddCondition(alvoria_setting.Fields.alvoria_name, ConditionOperator.Equal, ((eProductDisplayName)inProduct).ToString());
                filter.AddCondition(alvoria_setting.Fields.alvoria_productType, ConditionOperator.Equal, eProductType.server.ToString());

                var entities = inMC.CrmCommunicator.RetrieveMultiple(request);
                if (entities.Entities.Count> 0)
                {
                    // Only attributes whose key is among the requested names, compared without
                    // case, are copied into the result.
                    foreach (var x in entities.Entities[0].Attributes.Where(x => inAttributeName.Contains(x.Key, StringComparer.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            if (typeof(T) == typeof(string))
                            {
                                // For string the stored object is cast directly; a column holding
                                // a non-string value makes the cast throw, and the per-item catch
                                // leaves it out.
                                result.Add(x.Key, (T)x.Value);
                            }
                            else
                            {
                                try
                                {
                                    // Example with T = int: "12" gives 12, while "twelve" fails to
                                    // convert and adds default(T), which is 0.
                                    result.Add(x.Key, (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(x.Value.ToString()));
                                }
                                catch { result.Add(x.Key, default(T)); }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Uses the connection's own product.
        /// </summary>
        public static string GetGraphTenantIdFromCRM(ManagedConnection inMC, int CacheTimeMinutes = 15)
        {
            return GetGraphTenantIdFromCRM(inMC, inMC.Product, CacheTimeMinutes);
        }
        /// <summary>
        /// Returns the GraphTenantId setting of the product, cached on the connection under the
        /// connection's own lock for CacheTimeMinutes. The cache is per connection, not per
        /// product, so a call for another product inside the window returns the value already
        /// cached. Example: after a load at 10:00 with 15 minutes, calls up to 10:15 use the cache,
        /// and the first call after that reloads.
        /// </summary>
        public static string GetGraphTenantIdFromCRM(ManagedConnection inMC, eProduct inProduct, int CacheTimeMinutes = 15)
        {
            lock (inMC._tenantIdCacheLock)
            {
                if (inMC._tenantIdCacheTimeStamp.AddMinutes(CacheTimeMinutes) < DateTime.UtcNow)
                    inMC._tenantIdCache = null;

                // A blank cached value is reloaded on every call, so a missing setting is queried
                // again each time.
                if (string.IsNullOrWhiteSpace(inMC._tenantIdCache))
                {
                    inMC._tenantIdCache = RetrieveSingleSettingsKey(inProduct, eSettings.GraphTenantId.ToString(), inMC, string.Empty);
                    // The timestamp changes only when a reload happens, so expiry counts from the
                    // last load, not from the last call.
                    inMC._tenantIdCacheTimeStamp = DateTime.UtcNow;
                }
                return inMC._tenantIdCache;
            }
        }
        /// <summary>
        /// Returns null when the product has no entry in the dictionary returned by
        /// GetSubscriptionNumbers.
        /// </summary>
        public static int? GetSubscriptionNumberNullable(ManagedConnection inMC, eProduct inProduct, int CacheTimeMinutes = 15)
        {
            var all = GetSubscriptionNumbers(inMC, CacheTimeMinutes, inProduct);
            int subscriptionNumber = -1;
            if (all.TryGetValue(inProduct, out subscriptionNumber))
            {
                return subscriptionNumber;
            }

            return null;
        }
        /// <summary>
        /// Returns -1 when the product has no entry in the dictionary returned by
        /// GetSubscriptionNumbers.
        /// </summary>
        public static int GetSubscriptionNumber(ManagedConnection inMC, eProduct inProduct, int CacheTimeMinutes = 15)
        {
            var all = GetSubscriptionNumbers(inMC, CacheTimeMinutes, inProduct);
            int subscriptionNumber = -1;
            if (all.TryGetValue(inProduct, out subscriptionNumber))
            {
                return subscriptionNumber;
            }

            return -1;
        }
        /// <summary>
        /// Maps each product to the integer stored in the TenantID column of its settings record,
        /// cached on the connection for CacheTimeMinutes. inProducts is only read when the cache
        /// has expired: inside the window the cached dictionary is returned as it is, so a product
        /// not loaded at the last reload stays missing until the next one. The dictionary returned
        /// is the cached object itself.
        /// </summary>
        public static Dictionary<eProduct, int> GetSubscriptionNumbers(ManagedConnection inMC, int CacheTimeMinutes = 15, params eProduct[] inProducts)
        {
            lock (inMC._subscriptionNumbersCacheLock)
            {
                if (inMC._subscriptionNumbersCacheTimeStamp.AddMinutes(CacheTimeMinutes) < DateTime.UtcNow)
                {
                    inMC._subscriptionNumbersCache = null;

                    var productTypes = new System.Collections.Generic.List<eProduct>(inProducts);
                    // With no products given, the connection's own product is loaded.
                    if (productTypes.Count == 0)
                        productTypes.Add(inMC.Product);

                    // The two products tested here are loaded together: asking for either one adds
                    // the other.
                    if (productTypes.Contains(eProduct.AutoMerge) || productTypes.Contains(eProduct.DocumentsCorePack))
                    {
                        if (!productTypes.Contains(eProduct.AutoMerge))
                            productTypes.Add(eProduct.AutoMerge);
                        if (!productTypes.Contains(eProduct.DocumentsCorePack))
                            productTypes.Add(eProduct.DocumentsCorePack);
                    }

                    if (inMC._subscriptionNumbersCache == null)
                    {
                        inMC._subscriptionNumbersCache = new System.Collections.Generic.Dictionary<eProduct, int>();

                        var request = new QueryExpression(alvoria_setting.EntityLogicalName);
                        var filter = request.Criteria.AddFilter(LogicalOperator.And);
                        request.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(alvoria_setting.Fields.alvoria_TenantID, alvoria_setting.Fields.alvoria_name);

                        // Each product is mapped to its display name, the text stored in the
                        // settings record's name column.
                        filter.AddCondition(alvoria_setting.Fields.alvoria_name, ConditionOperator.In, productTypes.Select(x => ((eProductDisplayName)x).ToString()).ToArray());
                        filter.AddCondition(alvoria_setting.Fields.alvoria_productType, ConditionOperator.Equal, eProductType.server.ToString());

                        // If this query throws, the exception leaves the method with the cache
                        // emptied and the timestamp unchanged, so the next call tries the reload
                        // again.
                        var entities = inMC.CrmCommunicator.RetrieveMultiple(request);
                        foreach (var item in entities.Entities)
                        {
                            try
                            {
                                // The stored name is parsed back into eProductDisplayName and cast
                                // by numeric value to eProduct; a name that is not in that enum
                                // throws, and the record is skipped.
                                eProduct productName = (eProduct)(eProductDisplayName)System.Enum.Parse(typeof(eProductDisplayName), item.Attributes[alvoria_setting.Fields.alvoria_name].ToString());
                                if (!item.Attributes.ContainsKey(alvoria_setting.Fields.alvoria_TenantID))
                                    continue;
                                // Example: a TenantID of "1024" gives 1024, while non-numeric text
                                // throws and leaves the product out. A second record for the same
                                // product makes Add throw, so the first record's number is kept.
                                int subscriptionNumber = (int)System.ComponentModel.TypeDescriptor.GetConverter(typeof(int)).ConvertFromString(item.Attributes[alvoria_setting.Fields.alvoria_TenantID].ToString());
                                inMC._subscriptionNumbersCache.Add(productName, subscriptionNumber);
                            }
                            catch { }
                        }

                        inMC._subscriptionNumbersCacheTimeStamp = DateTime.UtcNow;
                    }
                }

                return inMC._subscriptionNumbersCache;
            }
        }

        /// <summary>
        /// Uses the connection's own product; any failure returns inDefaultValue.
        /// </summary>
        public static T GetAttribute<T>(ManagedConnection inMC, string inAttributeName, T inDefaultValue = default(T))
        {
            try
            {
                return GetAttribute<T>(inMC, inMC.Product, inAttributeName, inDefaultValue);
            }
            catch { }
            return inDefaultValue;
        }
        /// <summary>
        /// Reads one column from the product's settings record and converts it to T. It returns
        /// inDefaultValue when there is no record, the column is absent, conversion fails or the
        /// query throws.
        /// </summary>
        public static T GetAttribute<T>(ManagedConnection inMC, eProduct inProduct, string inAttributeName, T inDefaultValue = default(T))
        {
            EntityCollection settingsResult;
            QueryExpression settingsQuery;

            try
            {
                settingsQuery = new QueryExpression(str.alvoria_setting);
                var filter = settingsQuery.Criteria.AddFilter(LogicalOperator.And);

                settingsQuery.ColumnSet = new ColumnSet(new string[] { inAttributeName });
                filter.AddCondition(alvoria_setting.Fields.alvoria_name, ConditionOperator.Equal, ((eProductDisplayName)inProduct).ToString());
                filter.AddCondition(alvoria_setting.Fields.alvoria_productType, ConditionOperator.Equal, eProductType.server.ToString());

                settingsResult = inMC.CrmCommunicator.RetrieveMultiple(settingsQuery);
                if (settingsResult.Entities.Count > 0 && settingsResult.Entities[0].Contains(inAttributeName))
                {
                    try
                    {
                        if (typeof(T) == typeof(string))
                        {
                            // For string the raw value's text form is returned; an int column
                            // holding 5, for example, gives "5".
                            return (T)(object)settingsResult.Entities[0].Attributes[inAttributeName].ToString();
                        }
                        else
                            return (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(settingsResult.Entities[0].Attributes[inAttributeName].ToString());
                    }
                    catch
                    {
                        return inDefaultValue;
                    }
                }
            }
            catch { }
            return inDefaultValue;
        }

        #endregion

        /// <summary>
        /// Inserts the value into ALVORIA Setting Value system table
        /// </summary>

        public static bool Upsert(eProduct inProduct, string inSettingsName, ManagedConnection inCrmConnection, string inValue)
        {
            // The original value is read by the full overload and then discarded.
            string OriginalValueAway;
            return Upsert(inProduct, inSettingsName, inCrmConnection, inValue, out OriginalValueAway);
        }
        /// <summary>
        /// The method returns true when the value was updated or created, and false after a caught
        /// exception. OriginalValue is null unless an existing value was found.
        /// </summary>
        public static bool Upsert(eProduct inProduct, string inSettingsName, ManagedConnection inCrmConnection, string inValue, out string OriginalValue)
        {
            PerfectCoding.IDebugger debugMember = null;
            if (Debugger.DebuggingIsActive)
                debugMember = inCrmConnection.localDebugger ?? Debugger.UserDebugger.InBetweenGetDebugMember(_methodName);

            // Assigned before the try so the out parameter is set on every path, including the one
            // through the catch.
            OriginalValue = null;

            try
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str.domainList);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._001);

                // Queries from the value side: value rows named inSettingsName, joined to a
                // settings record of this product and the server type. No SimpleSettings instance
                // or cache takes part.
                var settingsQuery = new QueryExpression(entityName_settingsvalue);

                settingsQuery.ColumnSet = new ColumnSet(new string[] { field_settingsname, field_name, field_value });
                settingsQuery.Criteria.AddCondition(field_name, ConditionOperator.Equal, inSettingsName);

                // The join runs from the value row's settings lookup to the settings id, the
                // reverse direction of the joins in the read methods.
                var linkEntityValue = new LinkEntity(entityName_settingsvalue, entityName_settings, field_settings, field_id, JoinOperator.Inner);
                linkEntityValue.LinkCriteria.AddCondition(field_name, ConditionOperator.Equal, ((eProductDisplayName)inProduct).ToString());
                linkEntityValue.LinkCriteria.AddCondition(field_producttype, ConditionOperator.Equal, eProductType.server.ToString());
                settingsQuery.LinkEntities.Add(linkEntityValue);

                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._004);
                var settingsResult = inCrmConnection.CrmCommunicator.RetrieveMultiple(settingsQuery);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00c);
                if (settingsResult.Entities.Count > 0)
                {
                    if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00d + settingsResult.Entities.Count + str._018);
                    try
                    {
                        // A null stored value is reported as an empty string, which tells it apart
                        // from the null meaning that no row was found.
                        OriginalValue = (settingsResult[0][field_value])?.ToString() ?? string.Empty;
                    }
                    catch { }
                    settingsResult[0][field_value] = inValue;
                    // Only the first matching row is updated. Cached SimpleSettings instances are
                    // not told and keep the old value until they reload.
                    inCrmConnection.CrmCommunicator.Update(settingsResult[0]);

                    if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._019);

                    return true;
                }
                else
                {
                    if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._01a);

                    // RetrieveSingleSetting returns an empty Guid when the product has no settings
                    // record; the new row then carries a reference to that empty id.
                    var settingGuid = SimpleSettings.RetrieveSingleSetting(inProduct, inCrmConnection);
                    var settingValue = new Entity(entityName_settingsvalue);
                    settingValue[field_name] = inSettingsName;
                    settingValue[field_value] = inValue;
                    // Unlike SetValue, the link to the settings record is set as a lookup
                    // attribute on create rather than through Associate.
                    settingValue[field_settings] = new EntityReference(entityName_settings, settingGuid);

                    if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(StringResources.GetString(-1797638660));
                    inCrmConnection.CrmCommunicator.Create(settingValue);

                    if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._01c);

                    return true;
                }

            }
            catch (System.Exception ex)
            {
                // The exception is recorded globally as well as on the debugger, and false is
                // returned; nothing is rethrown.
                Debugger.SetLastException(ex);
                if (Debugger.DebuggingIsActive && debugMember != null)
                {
                    debugMember.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        debugMember.InnerError(exInner);
                    }
                }
                if (debugMember != null) debugMember.LastException = ex;
                return false;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.StopMemberDebugging();
            }
        }

        /// <summary>
        /// Retrieves a single setting guid by product
        /// </summary>
        public static System.Guid RetrieveSingleSetting(eProduct inProduct, ManagedConnection inCrmConnection)
        {
            PerfectCoding.IDebugger debugMember = null;

            if (Debugger.DebuggingIsActive)
                debugMember = inCrmConnection.localDebugger ?? Debugger.UserDebugger.InBetweenGetDebugMember(_methodName);

            try
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str.domainList);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._001);

                // Returns the id of the product's first server settings record. A missing record
                // or missing id column raises an exception that is caught and logged, so callers
                // get Guid.Empty instead of an exception.
                var SettingsQuery = new QueryExpression(entityName_settings);
                SettingsQuery.Criteria.AddCondition(field_name, ConditionOperator.Equal, ((eProductDisplayName)inProduct).ToString());
                SettingsQuery.Criteria.AddCondition(field_producttype, ConditionOperator.Equal, eProductType.server.ToString());

                SettingsQuery.ColumnSet = new ColumnSet(new string[] { field_id, field_name, field_producttype });
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._004);
                var settingsResult = inCrmConnection.CrmCommunicator.RetrieveMultiple(SettingsQuery);
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00c);

                if (settingsResult.Entities.Count > 0)
                {
                    if (Debugger.DebuggingIsActive && debugMember != null) debugMember.Information(str._00d + settingsResult.Entities.Count);
                    if (settingsResult[0].Contains(field_id))
                        return Guid.Parse(settingsResult[0][field_id].ToString());
                    else
                        throw new Exception(str._01b + inProduct.ToString() + str._01d);
                }
                else
                {
                    throw new Exception(str._01b + inProduct.ToString() + str._01d);
                }
            }
            catch (System.Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugMember != null)
                {
                    debugMember.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        debugMember.InnerError(exInner);
                    }
                }
                if (debugMember != null) debugMember.LastException = ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugMember != null) debugMember.StopMemberDebugging();
            }

            // Reached only from the catch; new Guid() equals Guid.Empty.
            return new Guid();
        }

        /// <summary>
        /// Wraps the fixed debugger in a provider so both entry points share one implementation.
        /// </summary>
        internal static T RetrieveWithDebugger<T>(eProduct inProduct, string inSettingsName, Func<QueryBase, EntityCollection> dataReader, T inDefault, PerfectCoding.IDebugger debug)
        {
            return RetrieveWithDebuggerProvider<T>(inProduct, inSettingsName, dataReader, inDefault, () => debug);
        }
        /// <summary>
        /// Uses the same query and the same result rules as RetrieveSingleSettingsKey&lt;T&gt;, but
        /// executes the query through dataReader. The debugger is fetched from debuggerProvider at
        /// each log point, so it may change or be null from one call to the next; a null debugger
        /// skips that log line. Log calls on the main path do not test Debugger.DebuggingIsActive,
        /// while those in the catch and finally do.
        /// </summary>
        internal static T RetrieveWithDebuggerProvider<T>(eProduct inProduct, string inSettingsName, Func<QueryBase, EntityCollection> dataReader, T inDefault, Func<PerfectCoding.IDebugger> debuggerProvider)
        {
            try
            {
                if (debuggerProvider != null) debuggerProvider.Invoke()?.Information(str.domainList);
                if (debuggerProvider != null) debuggerProvider.Invoke()?.Information(str._001);

                var settingsQuery = new QueryExpression(entityName_settings);
                settingsQuery.Criteria.AddCondition(field_name, ConditionOperator.Equal, ((eProductDisplayName)inProduct).ToString());
                settingsQuery.Criteria.AddCondition(field_producttype, ConditionOperator.Equal, eProductType.server.ToString());

                settingsQuery.ColumnSet = new ColumnSet(new string[] { field_id, field_name, field_producttype });

                var linkEntityValue = new LinkEntity(entityName_settings, entityName_settingsvalue, field_id, field_settings, JoinOperator.Inner);
                linkEntityValue.EntityAlias = "values";
                linkEntityValue.Columns = new ColumnSet(new string[] { field_settingsname, field_name, field_value });
                linkEntityValue.LinkCriteria.AddCondition(field_name, ConditionOperator.Equal, inSettingsName);
                settingsQuery.LinkEntities.Add(linkEntityValue);

                if (debuggerProvider != null) debuggerProvider.Invoke()?.Information(str._004);
                // A null dataReader throws here, and the catch below leads to the return of
                // inDefault.
                var settingsResult = dataReader.Invoke(settingsQuery);
                if (debuggerProvider != null) debuggerProvider.Invoke()?.Information(str._00c);

                if (settingsResult.Entities.Count > 0)
                {
                    if (debuggerProvider != null) debuggerProvider.Invoke()?.Information(str._00d + settingsResult.Entities.Count);
                    var query = settingsResult[0];
                    if (query.Contains("values.alvoria_value"))
                    {
                        var settingsValue = query["values.alvoria_value"];

                        if (settingsValue is AliasedValue)
                        {
                            settingsValue = ((AliasedValue)settingsValue).Value;
                        }

                        //result is string
                        if (typeof(T) == typeof(string))
                        {
                            // The cast goes through object for the same reason as in
                            // RetrieveSingleSettingsKey<T>.
                            return (T)(object)settingsValue.ToString();
                        }

                        try
                        {
                            if (debuggerProvider != null) debuggerProvider.Invoke()?.Information(str._00e);
                            return (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(settingsValue.ToString());
                        }
                        catch
                        {
                            return inDefault;
                        }
                    }
                    else
                    {
                        return inDefault;
                    }
                }
                else
                {
                    return inDefault;
                }
            }
            catch (System.Exception ex)
            {
                if (Debugger.DebuggingIsActive && debuggerProvider != null)
                {
                    debuggerProvider.Invoke()?.Error(ex);
                    for (var exInner = ex.InnerException; exInner != null; exInner = exInner.InnerException)
                    {
                        debuggerProvider.Invoke()?.InnerError(exInner);
                    }
                }
                // The provider is invoked once for the null test and once more for the assignment,
                // so the exception lands on whatever debugger the second call returns.
                if ((debuggerProvider != null ? debuggerProvider.Invoke() : null) != null)
                    debuggerProvider.Invoke().LastException = ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debuggerProvider != null) debuggerProvider.Invoke()?.StopMemberDebugging();
            }

            return inDefault;
        }

    }

}
