/*
 * Reads and writes configuration values kept as df4ts_mainsettings rows, each tied through
 * df4ts_mainproductid to a df4ts_mainproduct row. GetSettingFromCRM queries the organization
 * service on every call, and its split overload joins one long value back together from several
 * rows. GetValue and GetBoolValue read only the Mainsettings list handed to the constructor, while
 * UpdateSettingsKey writes to the service and then copies the change into that same list. Fetch
 * passes raw FetchXML through to the service. MainProductSettingsId should be set before
 * UpdateSettingsKey creates a row, because new rows link to it. The methods that call the service
 * log through a per-request debugger only while debugging is active.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider.PerfectCoding;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Storage.Plugins.CrmDataProvider.LineItemCount
{
    public class CRMCommunicator
    {
        /// <summary>
        /// GetSettingInternal returns the default when this is null, but UpdateSettingsKey and
        /// Fetch call it directly and land in their catch blocks.
        /// </summary>
        private IOrganizationService service;
        /// <summary>
        /// Settings list supplied by the caller. The reference itself is stored, so rows that
        /// UpdateSettingsKey adds or changes are visible to anyone else holding the same list.
        /// </summary>
        private List<Mainsettings> MainSettings;
        private IServiceProvider ServiceProvider;

        /// <summary>
        /// Used by each logging method to enter the per-request debugger through
        /// Debugger.PluginDebugger.
        /// </summary>
        private Guid requestId;
        /// <summary>
        /// Product row that newly created settings are linked to. It stays Guid.Empty until the
        /// property is set.
        /// </summary>
        private Guid mainProductSettingsId = Guid.Empty;

        public CRMCommunicator(IOrganizationService inIService,
                               Guid inRequestID,
                               List<Mainsettings> inMainSettings,
                               IServiceProvider inServiceProvider)
        {
            this.service = inIService;
            requestId = inRequestID;
            this.MainSettings = inMainSettings;
            this.ServiceProvider = inServiceProvider;
        }

      
       
      
        #region Extrahjälp precisera sökning
        public Guid MainProductSettingsId
        {
            get { return mainProductSettingsId; }
            set
            {
                mainProductSettingsId = value;
            }
        }
        #endregion

        /// <summary>
        /// Single lookup with no split-value handling. The default product argument limits matches
        /// to settings whose linked product name matches RecordCounter.
        /// </summary>
        public string GetSettingFromCRM(string settingName, string defaultReturnValue, string product = "RecordCounter")
        {
            return GetSettingInternal(settingName, defaultReturnValue, product);
        }

        /// <summary>
        /// Lookup that can rebuild a value too long for one row. When searchForSplitValues is set
        /// and the plain name gives null, empty or the default, it reads name+"1". The first four
        /// characters of that value are a decimal count N, and the rest is the first chunk. It then
        /// appends name_1 to name_N in order. Example: Key1 = "0002abc", Key_1 = "de", Key_2 = "f"
        /// gives "abcdef". A header that is shorter than four characters or not numeric throws and
        /// ends in the catch.
        /// </summary>
        [MethodName("GetSetting")]
        public string GetSettingFromCRM(string settingName, string defaultReturnValue, bool searchForSplitValues, string product = "RecordCounter")
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive) debugger = Debugger.PluginDebugger(requestId).MethodEnter(MethodBase.GetCurrentMethod()); ; 
            string InnerTrace = string.Empty;

            int i;
            string returnkey;
            returnkey = null;
            try
            {
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Got request to retrieve setting = " + settingName);

                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Get first value");
                string TempReturnkey;
                TempReturnkey = GetSettingInternal(settingName, defaultReturnValue,product);
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Searched for first value");
                if (searchForSplitValues)
                {
                    // A stored value equal to the default counts as missing here, so it also
                    // starts the split search.
                    if (TempReturnkey == null || TempReturnkey == String.Empty || TempReturnkey == defaultReturnValue)
                    {
                        if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Search for split value");
                        TempReturnkey = GetSettingInternal(settingName + "1", defaultReturnValue, product);
                        if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Get big single value");
                        // If name+"1" is also absent, the default returned by that read is passed
                        // back unchanged.
                        if (TempReturnkey != defaultReturnValue)
                        {
                            string moreReturnKey;
                            // Example: a header of "0012" leads to 12 extra reads, Key_1 through
                            // Key_12.
                            int NoOfExtraSettings = Convert.ToInt32(TempReturnkey.Substring(0, 4));
                            TempReturnkey = TempReturnkey.Substring(4);
                            if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("More values: " + NoOfExtraSettings);
                            for (i = 1; i <= NoOfExtraSettings; i++)
                            {
                                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Get more value");
                                moreReturnKey = GetSettingInternal(settingName + "_" + Convert.ToString(i), defaultReturnValue, product);
                                if (Debugger.DebuggingIsActive && debugger != null)
                                {
                                    debugger.Information("Got again value, i = " + i + " length of return key is = ");
                                    debugger.Information(moreReturnKey);
                                }
                                // A missing part fails the read (catch below) rather than
                                // giving a joined value that lacks a chunk.
                                if (moreReturnKey != defaultReturnValue)
                                {
                                    TempReturnkey = TempReturnkey + moreReturnKey;
                                }
                                else throw new Exception("Part " + i + " of split setting " + settingName + " is missing");
                                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("More value got");
                            }
                            if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("All more values got");
                        }
                        returnkey = TempReturnkey;
                    }
                }
                returnkey = TempReturnkey;
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Search for more values done");
                return returnkey;
            }
            catch (Exception e)
            {
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Error(e);
                Exception cur = e.InnerException;

                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    while (cur != null)
                    {
                        debugger.InnerError(cur);
                        cur = cur.InnerException;
                    }

                    debugger.LastException = e;
                }
                // When the global ThrowOnException flag is set, the error propagates. Otherwise
                // the caller receives null rather than defaultReturnValue, so null signals a
                // failed read.
                if (Debugger.ThrowOnException) throw e;

                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    if (returnkey != null)
                    { InnerTrace = " Fle current setting is returned!"; }
                    else
                    {
                        InnerTrace = " Error was NOT catched and crashed!";
                    }
                }
                return null;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugger != null) debugger.StopMemberDebugging(InnerTrace);
            }
        }

        /// <summary>
        /// Runs one RetrieveMultiple against df4ts_mainsettings and returns the first row's
        /// df4ts_value. It returns defaultValue when the service is null, when nothing matches,
        /// when the value attribute is absent or when a call fails. Errors are logged, not passed
        /// on.
        /// </summary>
        [MethodName("GetSettingInternal")]
        private string GetSettingInternal(string name, string defaultValue, string product)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive) debugger = Debugger.PluginDebugger(requestId).MethodEnter(MethodBase.GetCurrentMethod());
            #region Hämta ett setting

            #region new linked query
            try
            {
                Microsoft.Xrm.Sdk.Query.QueryExpression querylinkedSetting;
                Microsoft.Xrm.Sdk.Query.LinkEntity linkedSetting;
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Retrieve setting from CRM");
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Setting = " + name + ", default value = " + defaultValue);
                if (this.service == null) return defaultValue;

                Microsoft.Xrm.Sdk.Query.ConditionExpression conditionSetting = new Microsoft.Xrm.Sdk.Query.ConditionExpression();
                conditionSetting.AttributeName = "df4ts_name";
                // Like is used for the name, so any % or _ character inside name is read as a LIKE
                // pattern character rather than taken literally.
                conditionSetting.Operator = Microsoft.Xrm.Sdk.Query.ConditionOperator.Like;
                conditionSetting.Values.Add(name);
                Microsoft.Xrm.Sdk.Query.ConditionExpression conditionProduct = new ConditionExpression();
                conditionProduct.AttributeName = "df4ts_name";
                conditionProduct.Operator = ConditionOperator.Like;
                conditionProduct.Values.Add(product);
                Microsoft.Xrm.Sdk.Query.ConditionExpression conditionActive = new ConditionExpression();
                conditionActive.AttributeName = "statuscode";
                // statuscode is numeric; 1 is the status reason "Active".
                conditionActive.Operator = ConditionOperator.Equal;
                conditionActive.Values.Add(1);

                Microsoft.Xrm.Sdk.Query.FilterExpression filter = new Microsoft.Xrm.Sdk.Query.FilterExpression();
                filter.Conditions.Add(conditionSetting);
                filter.FilterOperator = LogicalOperator.And;


                // These conditions sit on the link, so both the product name match and the
                // statuscode of 1 apply to the df4ts_mainproduct row, not to the setting row.
                Microsoft.Xrm.Sdk.Query.FilterExpression filterLink = new Microsoft.Xrm.Sdk.Query.FilterExpression();
                filterLink.Conditions.Add(conditionProduct);
                filterLink.Conditions.Add(conditionActive);

                querylinkedSetting = new Microsoft.Xrm.Sdk.Query.QueryExpression();
                querylinkedSetting.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet("df4ts_name", "df4ts_value");
                querylinkedSetting.Criteria = filter;
                querylinkedSetting.EntityName = "df4ts_mainsettings";

                linkedSetting = new Microsoft.Xrm.Sdk.Query.LinkEntity();
                // The inner join drops settings whose product lookup is empty or points at a
                // product that fails the link filter.
                linkedSetting.JoinOperator = Microsoft.Xrm.Sdk.Query.JoinOperator.Inner;
                linkedSetting.LinkCriteria = filterLink;
                linkedSetting.LinkFromAttributeName = "df4ts_mainproductid";
                linkedSetting.LinkFromEntityName = "df4ts_mainsettings";
                linkedSetting.LinkToAttributeName = "df4ts_mainproductid";
                linkedSetting.LinkToEntityName = "df4ts_mainproduct";
                querylinkedSetting.LinkEntities.Add(linkedSetting);

                Microsoft.Xrm.Sdk.Messages.RetrieveMultipleRequest request = new Microsoft.Xrm.Sdk.Messages.RetrieveMultipleRequest();
                request.Query = querylinkedSetting;
                Microsoft.Xrm.Sdk.Messages.RetrieveMultipleResponse response = (Microsoft.Xrm.Sdk.Messages.RetrieveMultipleResponse)this.service.Execute(request);
                
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Look in CRM Query result for mainsetting got count = " + response.EntityCollection.Entities.Count.ToString());


                // No matching row, so fall back to the default.
                if (response.EntityCollection.Entities.Count == 0)
                {
                    if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("No result, return default");
                    return defaultValue;
                }

                try
                {
                    // Only the first row is used, and the query sets no ordering, so when several
                    // rows match, which one is chosen is not fixed. The indexer throws when
                    // df4ts_value is missing from the row, as it is for an empty value, and the
                    // empty catch below turns that into the default.
                    string returnValue = response.EntityCollection.Entities[0]["df4ts_value"].ToString();
                    if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Value = " + returnValue);
                    return returnValue;
                }
                catch
                {
                }
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("No value, return default");
                return defaultValue;
            }
            catch (Exception e)
            {
                // Any service or query error is logged and replaced by defaultValue, so a caller
                // cannot tell a failure from a missing setting.
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Error(e);
                Exception cur = e.InnerException;

                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    while (cur != null)
                    {
                        debugger.InnerError(cur);
                        cur = cur.InnerException;
                    }
                }
                if (debugger != null) debugger.LastException = e;
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Exception occurred, return default");
                return defaultValue;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugger != null) debugger.StopMemberDebugging(null);
            }

            #endregion

            #endregion
        }

        /// <param name="name">The name of item to retrieve</param>
        /// <param name="defaultValue">The return value if not exis or null</param>
        public string GetValue(string name, string defaultValue)
        {
            // Case-insensitive lookup in the cached list only, with no CRM call. The first entry
            // whose name matches wins, and null entries or null names are skipped. ToLower uses
            // the current culture.
            if (MainSettings == null || name == null) return defaultValue;
            name = name.ToLower();
            foreach (Mainsettings item in MainSettings)
            {
                if (item != null && item.name != null && item.name.ToLower() == name) return item.value;
            }
            return defaultValue;
        }
        public bool GetBoolValue(string name, bool defaultValue)
        {
            if (MainSettings == null || name == null) return defaultValue;
            name = name.ToLower();
            foreach (Mainsettings item in MainSettings)
            {
                if (item != null && item.name != null && item.name.ToLower() == name)
                {
                    // Convert.ToBoolean accepts "true" or "false" in any case, with surrounding
                    // spaces allowed. Any other text throws FormatException, which this method
                    // does not catch.
                    if (item.value != null) return Convert.ToBoolean(item.value);
                    else return defaultValue;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Writes one setting by name and keeps the cached list in step. Returns true when the
        /// service call succeeds, and false on invalid input or any error.
        /// </summary>
        [MethodName("UpdateSettingsKey")]
        public bool UpdateSettingsKey(string setName, string value)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive) debugger = Debugger.PluginDebugger(requestId).MethodEnter(MethodBase.GetCurrentMethod());
            string InnerTrace = string.Empty;
            bool returnValue = false;

            try
            {
                // A null or empty name, or a null value, is refused before any service call. An
                // empty string value is allowed.
                if (string.IsNullOrEmpty(setName) || value == null)
                {
                    returnValue = false;
                }
                else
                {
                    Mainsettings curSetting = null;

                    // Find the correct setting
                    for (int i = 0; i < MainSettings.Count; i++)
                    {
                        // Case-insensitive match against the cache. A null MainSettings list, or
                        // an entry with a null name, throws here, and the catch returns false.
                        if (setName.ToLower() == MainSettings[i].name.ToLower())
                        {
                            curSetting = MainSettings[i];
                            break;
                        }
                    }

                    // If the setting does not yet exist, create it.

                    if (curSetting == null)
                    {
                        Entity updateEntity = new Entity("df4ts_mainsettings");
                        #region Mainsetting
                        updateEntity.Attributes.Add("df4ts_name", setName);
                        updateEntity.Attributes.Add("df4ts_value", value);
                        // Links to MainProductSettingsId, which is Guid.Empty unless it was set
                        // beforehand.
                        updateEntity.Attributes.Add("df4ts_mainproductid", new EntityReference("df4ts_mainproduct", MainProductSettingsId));

                        #endregion
                        // The new row joins the cached list, so a second call updates it.
                        MainSettings.Add(new Mainsettings { name = setName, value = value, Id = this.service.Create(updateEntity) });
                        returnValue = true;
                    }
                    else
                    {
                        // Only df4ts_value is sent, addressed by the cached Id. The cache is
                        // changed after Update returns, so a failed update leaves the cache as it
                        // was.
                        Entity updateEntity = new Entity();
                        updateEntity.Id = curSetting.Id;
                        updateEntity.LogicalName = "df4ts_mainsettings";
                        updateEntity.Attributes.Add(new KeyValuePair<string, object>("df4ts_value", value));
                  
                        this.service.Update(updateEntity);
                        curSetting.value = value;
                        returnValue = true;
                    }
                }

                if (Debugger.DebuggingIsActive && debugger != null) InnerTrace = "Return value: " + returnValue.ToString();
                return returnValue;
            }
            catch (Exception e)
            {
                // Every failure becomes false. Details reach only the debugger, and only while
                // debugging is active.
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Error(e);
                Exception cur = e.InnerException;

                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    while (cur != null)
                    {
                        debugger.InnerError(cur);
                        cur = cur.InnerException;
                    }

                    debugger.LastException = e;
                }

                if (Debugger.DebuggingIsActive && debugger != null) InnerTrace = "Exception occurred!";
                return false;
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugger != null) debugger.StopMemberDebugging(InnerTrace);
            }
        }
        /// <summary>
        /// Runs a FetchXML query and returns the raw result XML string. A null response or an empty
        /// result gives null.
        /// </summary>
        [MethodName("Fetch")]
        public string Fetch(string fetch,bool throwError = false)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive) debugger = Debugger.PluginDebugger(requestId).MethodEnter(MethodBase.GetCurrentMethod());
            string InnerTrace = string.Empty;
            string result = null;
            try
            {
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Fetch: " + fetch);
                Microsoft.Crm.Sdk.Messages.ExecuteFetchRequest fetchRequest = new Microsoft.Crm.Sdk.Messages.ExecuteFetchRequest();
                fetchRequest.FetchXml = fetch;
                Microsoft.Crm.Sdk.Messages.ExecuteFetchResponse fetchResponse;
                 fetchResponse = (Microsoft.Crm.Sdk.Messages.ExecuteFetchResponse)this.service.Execute(fetchRequest);

                if (fetchResponse != null && !string.IsNullOrEmpty(fetchResponse.FetchXmlResult)) 
                {
                    result = fetchResponse.FetchXmlResult;
                    if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Fetch result: " + result);
                }
                else
                {
                    result = null;
                    if (Debugger.DebuggingIsActive && debugger != null) debugger.Information("Fetch result empty");
                }
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    if (result != null) InnerTrace = "Return value NOT null";
                    else InnerTrace = "Return value null";
                }
                return result;
            }
            catch (Exception e)
            {
                if (Debugger.DebuggingIsActive && debugger != null) debugger.Error(e);
                
                Exception cur = e.InnerException;

                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    while (cur != null)
                    {
                        debugger.InnerError(cur);
                        cur = cur.InnerException;
                    }

                    debugger.LastException = e;
                }

                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    if (result != null) InnerTrace = " Fle current setting is returned!";
                    else InnerTrace = " Error was NOT catched and crashed!";
                }
                // throwError rethrows with a bare throw, which keeps the original stack. Otherwise
                // a failure returns null, the same as an empty result, so callers cannot tell the
                // two apart.
                if (throwError)
                { throw; }
                else
                { return null; }
            }
            finally
            {
                if (Debugger.DebuggingIsActive && debugger != null) debugger.StopMemberDebugging(InnerTrace);
            }
        }
    }
    /// <summary>
    /// Cache entry for one df4ts_mainsettings row. Id holds the CRM row id that UpdateSettingsKey
    /// uses to address its update.
    /// </summary>
    public class Mainsettings
    {
        public string name = string.Empty;
        public string value = string.Empty;
        public Guid Id = Guid.Empty;
    }
}
