/*
 * Runs when an alvoria_userrolerestricted record triggers the plugin, loading settings from
 * alvoria_globalmeasurements rows tied to the alvoria_PLATFORMDB solution and then issuing HTTP
 * GET calls built from those settings and the target's attributes. When UseNewPushRequestOn is
 * set, it calls that endpoint with the relative video URL and entity name appended, plus an
 * optional second call carrying the document id. Otherwise, or in print-only mode, it calls each
 * '~'-separated address from AzureServiceName. A WebException on a first call triggers one retry,
 * and every exception that escapes is rewrapped as an InvalidPluginExecutionException.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.PerfectCoding;
using Storage.CrmDataProvider.PluginBase;
using Storage.CrmDataProvider.Titan;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Storage.Plugins
{
    public class AutoMergeAzurePlugin : IPlugin
    {

        public class OrgData
        {
            public DateTime LastExecuted;
            public double ExecutionDelay;
            public bool DebugEnabled;
            public string AzureServiceName;
            public string UseNewPushRequest;
            public bool UseNewPushRequestPrintOnly;
        }

        private OrgData GetOrgData(Guid inOranisationId, IOrganizationService inServiceProxy)
        {
            // ExecutionDelay defaults to 2 seconds and the flags default to false when no matching
            // row supplies them. LastExecuted keeps the DateTime default because no row sets it.
            var lastExecuted = new DateTime();
            var executionDelay = 2d;
            var debugActive = false;
            var azureServiceName = string.Empty;
            var newUseNewPushRequest = string.Empty;
            var newUseNewPushRequestPrintOnly = false;

            // A row matches if it has any of the five setting names (OR). The inner link then
            // keeps only rows whose solution has the unique name alvoria_PLATFORMDB.
            var filterGlobalSetting = new FilterExpression(LogicalOperator.Or);
            filterGlobalSetting.AddCondition(new ConditionExpression("alvoria_name", ConditionOperator.Equal, "DebugFlagAzureMerge"));
            filterGlobalSetting.AddCondition(new ConditionExpression("alvoria_name", ConditionOperator.Equal, "ExecutionDelayAzureMerge"));

            filterGlobalSetting.AddCondition("alvoria_name", ConditionOperator.Equal, "AzureServiceName");
            filterGlobalSetting.AddCondition("alvoria_name", ConditionOperator.Equal, "UseNewPushRequestOn");
            filterGlobalSetting.AddCondition("alvoria_name", ConditionOperator.Equal, "UseNewPushRequestPrintOnly");

            var queryGlobalSetting = new QueryExpression("alvoria_globalmeasurements");
            queryGlobalSetting.Criteria.AddFilter(filterGlobalSetting);
            queryGlobalSetting.ColumnSet = new ColumnSet("alvoria_name", "alvoria_num");
            var linkGlobalSetting = new LinkEntity("alvoria_globalmeasurements", "solution", "solutionid", "solutionid", JoinOperator.Inner);
            var filterLinkGlobalSetting = linkGlobalSetting.LinkCriteria.AddFilter(LogicalOperator.And);
            filterLinkGlobalSetting.AddCondition("uniquename", ConditionOperator.Equal, "alvoria_PLATFORMDB");
            queryGlobalSetting.LinkEntities.Add(linkGlobalSetting);

            var collGlobalSetting = inServiceProxy.RetrieveMultiple(queryGlobalSetting);

            if (collGlobalSetting != null && collGlobalSetting.Entities != null && collGlobalSetting.Entities.Count > 0)
            {
                foreach (Entity record in collGlobalSetting.Entities)
                {
                    // Rows missing either attribute are skipped. Names are compared lower-cased,
                    // so stored casing does not matter, and when names repeat, the last row
                    // returned wins for the single-value settings.
                    if (record.Contains("alvoria_name") && record.Contains("alvoria_num"))
                    {
                        try
                        {
                            var settingName = record["alvoria_name"].ToString().ToLower();
                            switch (settingName)
                            {
                                case "executiondelayazuremerge":
                                    {
                                        // Converts through ToString, so a numeric or a text
                                        // alvoria_num both work, parsed with the current culture's
                                        // number format.
                                        executionDelay = Convert.ToDouble(record["alvoria_num"].ToString());
                                        break;
                                    }
                                case "debugflagazuremerge":
                                    {
                                        debugActive = Convert.ToBoolean(record["alvoria_num"].ToString());
                                        break;
                                    }
                                case "azureservicename":
                                    {
                                        // Every AzureServiceName row is appended with a trailing
                                        // '~', and a row with a null value becomes "null". Rows a
                                        // and b give "a~b~", which ExecutePlugin later splits and
                                        // filters.
                                        azureServiceName += record.GetAttributeValue<string>("alvoria_num")?.ToString() ?? "null";
                                        azureServiceName += "~";
                                        break;
                                    }
                                case "usenewpushrequeston":
                                    {
                                        newUseNewPushRequest = record.GetAttributeValue<string>("alvoria_num")?.ToString() ?? string.Empty;
                                        break;
                                    }
                                case "usenewpushrequestprintonly":
                                    {
                                        newUseNewPushRequestPrintOnly = Convert.ToBoolean(record.GetAttributeValue<string>("alvoria_num")?.ToString() ?? "false");
                                        break;
                                    }

                            }
                        }
                        catch { } // ignore errors
                    }
                }
            }

            return new OrgData() {
                DebugEnabled = debugActive,
                ExecutionDelay = executionDelay,
                LastExecuted = lastExecuted,
                AzureServiceName = azureServiceName,
                UseNewPushRequest = newUseNewPushRequest,
                UseNewPushRequestPrintOnly = newUseNewPushRequestPrintOnly
            };

        }


        /// <summary>
        /// Returns true only when both strings parse as absolute URIs and agree on scheme, host,
        /// port and user info, ignoring case; path and query may differ. Appending a relative path
        /// keeps the result true, while a suffix that changes what parses as the host or user info
        /// makes it false.
        /// </summary>
        private static bool StaysOnEndpoint(string inBaseUrl, string inFullUrl)
        {
            Uri baseUri;
            Uri fullUri;
            if (!Uri.TryCreate(inBaseUrl, UriKind.Absolute, out baseUri) || !Uri.TryCreate(inFullUrl, UriKind.Absolute, out fullUri))
                return false;
            return Uri.Compare(baseUri, fullUri, UriComponents.SchemeAndServer | UriComponents.UserInfo, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Passes ExecutePlugin to DefaultWorker as its callback, together with the
        /// alvoria_globalmeasurements entity name.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Execute the logic
            new DefaultWorker<ManagedConnection>(serviceProvider, ExecutePlugin, "alvoria_globalmeasurements");
        }


        public void ExecutePlugin(DefaultWorker<ManagedConnection> inWP)
        {

            inWP.DebugEntityName = "alvoria_userrolerestricted";

            inWP.Debugger?.Information("A");
            inWP.Debugger?.Information("Time Started - " + DateTime.UtcNow.Ticks.ToString());


            // The connection wraps the plugin context and service, is stored on the worker's Tag,
            // and shares the worker's debugger.
            var proxyExtractor = new ManagedConnection(Storage.CrmDataProvider.Titan.Settings.eProduct.Undefined, Storage.CrmDataProvider.Titan.Settings.eProductType.server);
            proxyExtractor.Init(
            inWP.PluginManager.Context, inWP.PluginManager.Service);
            inWP.Tag = proxyExtractor;
            proxyExtractor.localDebugger = inWP.Debugger;
            var callUrl = string.Empty;
            var pushReply = string.Empty;
            WebClient pushClient;
            string documentReply;
            WebClient documentClient;
            string retryReply;
            WebClient retryClient;
            byte[] documentReplyData;
            byte[] retryReplyData;
            string otherService;
            WebClient serviceClient;
            var sb = default(StringBuilder);
            var guidRoleId = Guid.Empty;
            byte[] pushReplyData;
            byte[] serviceReplyData;

            try
            {

                // Settings are queried again on every run, so changes to the rows take effect on
                // the next trigger.
                var orgData = GetOrgData(inWP.PluginManager.Context.OrganizationId, inWP.PluginManager.Service);

                var latestExecutionTime = DateTime.Now;
                // Skips the run when LastExecuted plus ExecutionDelay seconds is later than now.
                // With the default LastExecuted from GetOrgData and a 2-second delay, that sum
                // lies far in the past, so processing continues.
                if (orgData.LastExecuted.AddSeconds(orgData.ExecutionDelay) > latestExecutionTime)
                {
                    return;
                }

                var targetEntity = inWP.PluginManager.InputParameter<Entity>("Target");

                string videoUrl = string.Empty;
                string _entityName = string.Empty;
                string _entityId = string.Empty;
                // The plugin must be registered on alvoria_userrolerestricted; any other entity
                // throws, and the outer catch rewraps that exception.
                if (targetEntity.LogicalName != "alvoria_userrolerestricted")
                {
                    throw (new Exception("Entry on incorrect entity - " + targetEntity.LogicalName));
                }

                try
                {
                    inWP.Debugger?.Information("connecting to sftp server - " + proxyExtractor.OrganisationName);

                    inWP.Debugger?.Information("option value - " + (((targetEntity.Attributes["alvoria_reasonforupdate"]) as OptionSetValue).Value).ToString());
                    // Only option value 757010002 sets _entityName, which later becomes the URL
                    // suffix and allows the push in print-only mode. The change-user-role
                    // reference then supplies _entityId, and if it is missing only the document
                    // call is skipped.
                    if ("757010002" == (((targetEntity.Attributes["alvoria_reasonforupdate"]) as OptionSetValue).Value).ToString())
                    {
                        _entityName = "alvoria_userrole";
                        try
                        {
                            _entityId = (((targetEntity.Attributes["alvoria_changeuserroleid"]) as EntityReference).Id).ToString();
                            inWP.Debugger?.Information($@"trying to document EntityName = ""alvoria_userrole"" with EntityId ={_entityId}");
                        }
                        catch (Exception)
                        {
                            inWP.Debugger?.Information($@"Skipped documenting EntityName and EntityId");
                        }
                    }
                    // A missing attribute throws KeyNotFoundException and a null value throws on
                    // the cast. Both are caught below, so videoUrl and the entity fields keep
                    // whatever was set before the failure.
                    videoUrl = (targetEntity.Attributes["alvoria_relativevideourl"]).ToString();
                    inWP.Debugger?.Information("Relative Video Url is - " + ((targetEntity.Attributes["alvoria_relativevideourl"]).ToString()));
                    // "notdisplayed" and "null" both mean there is no video path, so nothing is
                    // inserted between the endpoint and the entity name.
                    if (videoUrl == "notdisplayed")
                    {
                        videoUrl = string.Empty;
                    }
                    if (videoUrl == "null")
                    {
                        videoUrl = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    inWP.Debugger?.Error("Unable to read target attributes", ex);
                }

                var triggerVal = targetEntity.GetAttributeValue<string>("alvoria_name") ?? string.Empty;
                // A trigger name containing "schedulerprocessing", in any casing, ends the run
                // before any web call.
                if (triggerVal.ToLower().Contains("schedulerprocessing"))
                    return;

                orgData.LastExecuted = latestExecutionTime;

                try
                {
                    DateTime rightNow = DateTime.Now;
                    inWP.Debugger?.Information("Calling URL - ");
                    try
                    {
                        callUrl = orgData.UseNewPushRequest;
                        var callUrlPrintOnly = orgData.UseNewPushRequestPrintOnly;

                        var sendPushRequest = orgData.AzureServiceName;


                        // originalSend decides whether the AzureServiceName addresses are called.
                        // It is true when UseNewPushRequestOn is empty, false when it is set and
                        // print-only is off, and true again when print-only is on, so print-only
                        // runs both paths.
                        var originalSend = true;
                        if (!(string.IsNullOrEmpty(callUrl)))
                        {
                            if (!(string.IsNullOrEmpty(callUrl)) && !(callUrlPrintOnly)) { 
                                originalSend = false; 
                            }
                            if (!(string.IsNullOrEmpty(callUrl)))
                            {
                                // Print-only without an entity name logs and skips the new push.
                                // With print-only off, the push runs even when _entityName is
                                // empty.
                                if (callUrlPrintOnly && string.IsNullOrEmpty(_entityName)){ 
                                    inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - PrintOnly Flag selected, but no Target URL to push video to - exiting this processing..."); 
                                } else { 
                                    inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Starting to building call request - " + callUrl); 
                                    try
                                    {
                                        var endpointUrl = callUrl;
                                        // Plain concatenation with no separator: endpoint E,
                                        // videoUrl "/v/1" and entity name "alvoria_userrole" give
                                        // E + "/v/1alvoria_userrole". The resulting exception is
                                        // not a WebException, so it bypasses the retry below.
                                        callUrl = callUrl + videoUrl + _entityName;
                                        if (!StaysOnEndpoint(endpointUrl, callUrl))
                                        {
                                            throw new InvalidPluginExecutionException("Relative video url does not resolve to the configured endpoint - " + callUrl);
                                        }
                                        inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Starting to building call request - " + callUrl);
                                        pushClient = new KeepAliveWebClient();
                                        try
                                        {
                                            inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Just set WebClient");
                                            // DownloadData sends a GET and buffers the whole
                                            // reply; only the first 250 characters are logged.
                                            pushReplyData = pushClient.DownloadData(callUrl);
                                            pushReply = System.Text.Encoding.UTF8.GetString(pushReplyData);
                                            inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Call tp URL Finished.  URL  - " + callUrl + " Reply  - " + (pushReply.Substring(0, (pushReply.Length > 250) ? 250 : pushReply.Length)));
                                        }
                                        finally
                                        {
                                            if (pushClient != null)
                                                pushClient.Dispose();
                                        }
                                        // The document call reuses the full push URL and adds
                                        // "&docid=" plus the id. The '&' only forms a query
                                        // parameter when callUrl already contains '?'.
                                        if (!string.IsNullOrEmpty(_entityId))
                                        {
                                            callUrl = callUrl + "&docid=" + _entityId;
                                            inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Starting to building document call request - " + callUrl);
                                            documentClient = new KeepAliveWebClient();
                                            try
                                            {
                                                inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Just set WebClient");
                                                documentReplyData = documentClient.DownloadData(callUrl);
                                                documentReply = System.Text.Encoding.UTF8.GetString(documentReplyData);
                                                inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Call tp URL Finished.  URL  - " + callUrl + " Reply  - " + (documentReply.Substring(0, (documentReply.Length > 250) ? 250 : documentReply.Length)));
                                            }
                                            finally
                                            {
                                                if (documentClient != null)
                                                    documentClient.Dispose();
                                            }
                                        }
                                    }
                                    catch (WebException we)
                                    {
                                        inWP.Debugger?.Information($@"About to call WebException - {we.Message}");
                                        retryClient = new KeepAliveWebClient();
                                        try
                                        {
                                            retryReplyData = retryClient.DownloadData(callUrl);
                                            retryReply = System.Text.Encoding.UTF8.GetString(retryReplyData);
                                            inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Retry call to URL Finished.  URL  - " + callUrl + " Reply  - " + (retryReply.Substring(0, (retryReply.Length > 250) ? 250 : retryReply.Length)));
                                        }
                                        finally
                                        {
                                            if (retryClient != null)
                                                retryClient.Dispose();
                                        }
                                    }
               
                                    inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Ending Push Call " + callUrl);
                                }
                            }
                        }

                        // Runs only when addresses are configured and originalSend is true.
                        if (!(string.IsNullOrEmpty(sendPushRequest)) && (originalSend))
                        {
                            otherService = sendPushRequest;

                            inWP.Debugger?.Information($@"Starting to parse other service - {otherService}");
                            if (otherService.ToLower() == "null")
                            {
                                return;
                            }
                            // RemoveEmptyEntries drops the trailing '~' that GetOrgData adds, and
                            // entries equal to "null" are skipped below.
                            var serviceAddresses = otherService.Split(new[] { "~" }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var addressEntry in serviceAddresses)
                            {
                                inWP.Debugger?.Information("Starting to push out to other service - " + addressEntry.ToString());

                                if (addressEntry.ToLower() != "null")
                                {
                                    var callingUrl = addressEntry.ToString();
                                    Uri url = null;
                                    try
                                    {
                                        url = new Uri(addressEntry);
                                        // Any address not on port 88 is redirected to plain http
                                        // on the same host, port 7112, with "/Hub" prefixed to the
                                        // path. For example, host h, port 443, path "/api?x=1"
                                        // becomes http on h:7112 with path "/Hub/api?x=1", and an
                                        // address that fails to parse keeps its raw text.
                                        if (url.Port != 88)
                                        {
                                            callingUrl = ($@"http://{url.Host}:7112/Hub{url.PathAndQuery}");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - URI Exception - " + ex.Message);
                                    }

                                    inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Starting to push out to other service - callingUrl is - " + callingUrl);

                                    try
                                    {
                                        serviceClient = new KeepAliveWebClient();
                                        try
                                        {
                                            serviceReplyData = serviceClient.DownloadData(callingUrl);
                                            var serviceReply = System.Text.Encoding.UTF8.GetString(serviceReplyData);
                                            inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Call tp URL Finished.  URL  - " + addressEntry + " Reply  - " + (serviceReply.Substring(0, (serviceReply.Length > 250) ? 250 : serviceReply.Length)));
                                        }
                                        finally
                                        {
                                            serviceClient.Dispose();
                                        }
                                    }
                                    catch (WebException ex)
                                    {
                                        inWP.Debugger?.Information("About to call WebException - " + ex.Message);
                                        using (var clientWE = new KeepAliveWebClient())
                                        {
                                            var pushDataWE = clientWE.DownloadData(addressEntry);
                                            var replyWE = System.Text.Encoding.UTF8.GetString(pushDataWE);
                                            inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Call tp URL Finished.  URL  - " + addressEntry + " Reply  - " + (replyWE.Substring(0, (replyWE.Length > 250) ? 250 : replyWE.Length)));
                                        }
                                    }

                                    inWP.Debugger?.Information((DateTime.Now.ToString("O")) + " - Ending Push Call " + addressEntry);
                                }
                            }
                        }
                        inWP.Debugger?.Information(" - Printing Status   " + (DateTime.Now.ToString("O")));

                        // Reached only after every call has returned. A trigger name containing
                        // "userrolelassr" ends the run with an exception whose message carries the
                        // start and finish times, and the outer catch wraps it again.
                        if (triggerVal.ToLower().Contains("userrolelassr"))
                        {
                            throw new InvalidPluginExecutionException("Message sent in " + rightNow.ToString("O") + " - Finished at - " + DateTime.Now.ToString("O"));
                        }
                    }
                    catch (System.Net.WebException wex)
                    {
                        inWP.Debugger?.Error("Woaaah webbbb", wex);
                        try
                        {
                            var resp = string.Empty;
                            if (wex.Response != null)
                            {
                                try
                                {
                                    using (var strm = new StreamReader(wex.Response.GetResponseStream()))
                                    {
                                        if (!strm.EndOfStream)
                                        {
                                            resp = strm.ReadToEnd();
                                        }
                                    }
                                    wex.Response.Close();
                                }
                                catch
                                {
                                }
                            }
                            if (wex.Status == System.Net.WebExceptionStatus.Timeout)
                            {
                                // This and the message below pass the catch below, which
                                // gives the generic message only for other failures.
                                throw new InvalidPluginExecutionException("Dataload failed. Please contact your administrator.", wex);
                            }
                            // The message carries both the web error text and the response body
                            // read above, which may be empty.
                            throw new InvalidPluginExecutionException(
                                String.Format(CultureInfo.InvariantCulture, "Web error : '{0}' Exception detail : '{1}'", wex.Message, resp), wex);
                        }
                        catch (Exception e) when (!(e is InvalidPluginExecutionException))
                        {
                            throw new InvalidPluginExecutionException(
                                        "Dataload failed. Please contact your administrator.", wex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs and rethrows every exception, including the
                    // InvalidPluginExecutionExceptions raised above, so the outer catch always
                    // produces the final exception.
                    inWP.Debugger?.Error("Main Error", ex);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // The fallback message is used only if building the detailed one throws.
                var strMessage = "Unable to send Azure Message";
                try
                {
                    // guidRoleId and sb keep their initial values in this method, so they print as
                    // Guid.Empty and an empty string beside the full exception text.
                    strMessage = ("Exception - " + ex.ToString() + "RoleId - " + guidRoleId + "Call URL - " + (sb != null ? sb.ToString() : string.Empty));
                }
                catch
                {

                }

                // Wraps again even when ex is already an InvalidPluginExecutionException, so the
                // inner message ends up nested inside this one's text.
                throw new InvalidPluginExecutionException(strMessage, ex);
            }

        }
    }
}
