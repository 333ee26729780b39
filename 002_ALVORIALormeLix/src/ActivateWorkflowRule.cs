/*
 * Runs on updates of alvoria_belmetix_scheduler records, but does its work only while the record's
 * status equals ACTIVE_STATUS. It advances the next execution date by the configured interval and
 * starts a workflow for each record chosen by the stored FetchXML or by an embedded data= list of
 * ids. Values come from the update target, with the pre-image as fallback. The date is shifted
 * onto the user's clock, including a daylight bias, for the interval arithmetic and shifted back
 * afterwards, then results, a debug log and a new status are written onto the target. When a fetch
 * returns more than 200 rows, the rows are instead spread across new child schedulers named with a
 * tempscheduler_ prefix, each holding up to 200 ids for a later run, and earlier such children in
 * state 1 are deleted first.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Services.Protocols;
using System.Xml;

namespace ALVORIA.LormeLix
{
    /// <summary>
    /// ActivateWorkflowRule Plugin.
    /// </summary>    
    public class ActivateWorkflowRule : Plugin
    {
        /// <summary>
        /// Option-set values of alvoria_repetitionfrequency, matched in the switch that advances
        /// the next execution date.
        /// </summary>
        private const int HOURLY_OCCURRENCE = 956670004;
        private const int DAILY_OCCURRENCE = 956670000;
        private const int WEEKLY_OCCURRENCE = 956670003;
        private const int MONTHLY_OCCURRENCE = 956670001;
        /// <summary>
        /// ACTIVE_STATUS gates each run; SCHEDULED_STATUS is written back after a run of a regular
        /// scheduler and given to every child scheduler.
        /// </summary>
        private const int ACTIVE_STATUS = 1;
        private const int SCHEDULED_STATUS = 956670000;
        /// <summary>
        /// Alias under which ExtractBusinessEntity looks up the pre-image that GetAttributeByName
        /// falls back to for attributes absent from the update.
        /// </summary>
        private const string preImageAlias = "PreImage";

        public ActivateWorkflowRule()
        {
            // Ties the handler to the Update message of alvoria_belmetix_scheduler through the
            // inherited RegisteredEvents list; no other message or entity is registered here.
            RegisteredEvents.Add(Tuple.Create("Update", "alvoria_belmetix_scheduler", (Action<LocalPluginContext>)ExecuteActivateWorkflowRule));
        }

        /// <summary>
        /// Reads the scheduler settings and, only when statuscode equals ACTIVE_STATUS, computes
        /// the next run, collects target record ids, runs the workflow on each and writes results
        /// back onto the target. Every exception leaving the method is wrapped in
        /// InvalidPluginExecutionException, and SOAP faults get their own message.
        /// </summary>
        public void ExecuteActivateWorkflowRule(LocalPluginContext localContext)
        {
            try
            {
                localContext.Trace("Begin Execute v2020.4 timestamp (" + DateTime.Now.ToLongTimeString() + ")");

                // Accumulated log text that is stored in alvoria_debugmessage at the end of a
                // successful run; Trace output is written separately.
                String debugMessage = "Begin Execute v2020.4 timestamp (" + DateTime.Now.ToLongTimeString() + ")\n";

                #region Get attributes value                
                // Null when no image is present under the PreImage alias.
                Entity preimage = ExtractBusinessEntity(localContext);                
                Entity Target_Entity = null;

                if (localContext.PluginExecutionContext.InputParameters.Contains("Target") && localContext.PluginExecutionContext.InputParameters["Target"] is Entity)
                {
                    Target_Entity = (Entity)localContext.PluginExecutionContext.InputParameters["Target"];
                    // Rejects any Target whose logical name differs from the scheduler entity.
                    if (Target_Entity.LogicalName != "alvoria_belmetix_scheduler")
                    {
                        throw new InvalidPluginExecutionException("wrong target entity: " + Target_Entity.LogicalName);
                    }
                }

                // Each value comes from the update when it carries the attribute and otherwise
                // from the pre-image, so a partial update still sees the stored schedule.
                // alvoria_executionamount is converted through its string form, so any value whose
                // text parses as an integer is accepted.
                var dNextExecutionDate = (DateTime)GetAttributeByName("alvoria_nextexecutiondate", Target_Entity, preimage);
                var iRepetitionFrequency = ((OptionSetValue)GetAttributeByName("alvoria_repetitionfrequency", Target_Entity, preimage)).Value;
                var iExecutionAmount = Convert.ToInt32(GetAttributeByName("alvoria_executionamount", Target_Entity, preimage).ToString());
                var iStatusCode = ((OptionSetValue)GetAttributeByName("statuscode", Target_Entity, preimage)).Value;
                // offsetMinutes is the number of minutes added to UTC to reach the user's clock,
                // offsetMinutes_dst is the size of the daylight shift, and userDaylight records
                // whether the starting date falls in daylight time.
                int offsetMinutes = 0;
                int offsetMinutes_dst = 0;
                TimeZoneInfo usertimezone = null;
                bool userDaylight = false;
                #endregion

                // Everything below runs only for ACTIVE_STATUS. A successful run of a regular
                // scheduler sets SCHEDULED_STATUS, so the next run needs another update that sets
                // the status back to ACTIVE_STATUS.
                if (iStatusCode == ACTIVE_STATUS)
                {
                    debugMessage += "Input Parameters: " + dNextExecutionDate.ToString("yyyy.MM.dd hh.mm") + ", " + iRepetitionFrequency + ", " + iExecutionAmount + ", " + iStatusCode + "\n";
                    #region Add TimeZone
                    try
                    {
                        // Time zone settings of the user the plugin runs as, taken from the UserId
                        // of the execution context.
                        Entity useroptions = localContext.OrganizationService.Retrieve("usersettings", localContext.PluginExecutionContext.UserId, new ColumnSet("timezonecode", "timezonebias", "timezonedaylightbias"));
                        localContext.Trace("usersettings(timezonecode|timezonebias|timezonedaylightbias): " + useroptions["timezonecode"] + "|" + useroptions["timezonebias"] + "|" + useroptions["timezonedaylightbias"] + "\n");
                        debugMessage += "usersettings(timezonecode|timezonebias|timezonedaylightbias): " + useroptions["timezonecode"] + "|" + useroptions["timezonebias"] + "|" + useroptions["timezonedaylightbias"] + "\n";
                        // The bias is UTC minus local time in minutes, so the offset to the user's
                        // clock is its negation.
                        offsetMinutes = -useroptions.GetAttributeValue<int>("timezonebias");
                        // Math.Abs means the daylight shift is only ever added to the offset,
                        // whatever sign the stored bias has.
                        offsetMinutes_dst = Math.Abs(useroptions.GetAttributeValue<int>("timezonedaylightbias"));

                        // Looks up the time zone definition by the user's timezonecode to get its
                        // display name and standard name.
                        QueryExpression query_tzdef = new QueryExpression("timezonedefinition");
                        query_tzdef.ColumnSet = new ColumnSet("userinterfacename", "timezonecode", "standardname");
                        query_tzdef.Criteria = new FilterExpression();
                        query_tzdef.Criteria.AddCondition(new ConditionExpression("timezonecode", ConditionOperator.Equal, useroptions["timezonecode"]));

                        EntityCollection tzd = localContext.OrganizationService.RetrieveMultiple(query_tzdef);
                        if (tzd.Entities.Count > 0)
                        {
                            // With a zero bias the offset is taken from the display name instead.
                            // Its first word, for example (GMT+05:30), becomes +05:30 and gives
                            // 5*60+30 = 330 minutes, while (GMT-03:30) becomes -03:30 and gives
                            // -3*60-30 = -210. A first word that reduces to an empty string leaves
                            // the offset at 0.
                            if (useroptions.GetAttributeValue<int>("timezonebias") == 0)
                            {
                                string gmtOffset = "";
                                localContext.Trace("userinterfacename: " + tzd.Entities[0].GetAttributeValue<string>("userinterfacename"));
                                debugMessage += "userinterfacename: " + tzd.Entities[0].GetAttributeValue<string>("userinterfacename") + "\n";
                                gmtOffset = tzd.Entities[0].GetAttributeValue<string>("userinterfacename").Split(' ')[0];
                                gmtOffset = gmtOffset.Replace("(GMT", "").Replace(")", "");
                                if (gmtOffset != "")
                                {
                                    if (gmtOffset.StartsWith("+")) // East/Ost
                                    {
                                        offsetMinutes = (Convert.ToInt32(gmtOffset.Split(':')[0]) * 60) + Convert.ToInt32(gmtOffset.Split(':')[1]);
                                    }
                                    else // West/West
                                    {
                                        // The minutes are negated separately because the sign sits
                                        // only on the hour part.
                                        offsetMinutes = (Convert.ToInt32(gmtOffset.Split(':')[0]) * 60) + (-Convert.ToInt32(gmtOffset.Split(':')[1]));
                                    }
                                }
                            }
                            try
                            {
                                // standardname is used as a system time zone id. An unknown id
                                // throws, and the exception is rethrown, which ends the run.
                                usertimezone = TimeZoneInfo.FindSystemTimeZoneById(tzd.Entities[0].GetAttributeValue<string>("standardname"));
                                // Daylight state is judged at the starting date. If that date is
                                // in daylight time, the shift is added, so an offset of 60 plus a
                                // shift of 60 gives 120.
                                userDaylight = usertimezone.IsDaylightSavingTime(dNextExecutionDate);
                                if(userDaylight )
                                {
                                    offsetMinutes += offsetMinutes_dst;
                                }
                                localContext.Trace("offsetMinutes:" + offsetMinutes + " | IsDaylightSavingTime:" + usertimezone.IsDaylightSavingTime(dNextExecutionDate) + "\n");
                                debugMessage += "offsetMinutes:" + offsetMinutes + " | IsDaylightSavingTime:" + usertimezone.IsDaylightSavingTime(dNextExecutionDate) + "\n";
                            }
                            catch (Exception ex)
                            {
                                localContext.Trace("error from TimeZoneInfo: " + ex.ToString());
                                debugMessage += "error from TimeZoneInfo: " + ex.ToString();
                                throw ex;
                            }
                        }
                        else
                        {
                            // Without a matching definition the bias-based offset still applies,
                            // but userDaylight stays false and usertimezone stays null.
                            localContext.Trace("no timezonedefinition found");
                            debugMessage += "no timezonedefinition found";
                        }
                        // From here the date expresses the user's local clock, so the day and
                        // month arithmetic below keeps the local time of day.
                        dNextExecutionDate = dNextExecutionDate.AddMinutes(offsetMinutes);
                    }
                    catch (Exception ex)
                    {
                        localContext.Trace("error in add time from timezone: " + ex.Message);
                        debugMessage += "error in add time from timezone: " + ex.Message + "\n";
                        // Any failure in the time zone step ends the run; the exception reaches
                        // the outer handlers and is wrapped there.
                        throw ex;
                    }
                    #endregion

                    #region Calculate NextExecution Date   

                    localContext.Trace("Begin calculate next Execution Date. timestamp (" + DateTime.Now.ToLongTimeString() + ")");
                    debugMessage += "Begin calculate next Execution Date from: " + dNextExecutionDate.ToString("yyyy.MM.dd hh.mm") + "\n";

                    // Schedulers whose name starts with tempscheduler_ keep their date; only
                    // regular schedulers are advanced.
                    if (!((string)GetAttributeByName("alvoria_name", Target_Entity, preimage)).StartsWith("tempscheduler_"))
                    {
                        // Adds alvoria_executionamount units of the chosen interval, so a weekly
                        // value with amount 2 adds 14 days. A frequency value not listed leaves
                        // the date unchanged.
                        switch (iRepetitionFrequency)
                        {
                            case MONTHLY_OCCURRENCE:
                                dNextExecutionDate = dNextExecutionDate.AddMonths(iExecutionAmount);
                                break;
                            case DAILY_OCCURRENCE:
                                dNextExecutionDate = dNextExecutionDate.AddDays(iExecutionAmount);
                                break;
                            case WEEKLY_OCCURRENCE:
                                dNextExecutionDate = dNextExecutionDate.AddDays(iExecutionAmount * 7);
                                break;
                            case HOURLY_OCCURRENCE:
                                dNextExecutionDate = dNextExecutionDate.AddHours(iExecutionAmount);
                                break;
                        }
                        debugMessage += "next execution date: " + dNextExecutionDate.ToString("yyyy.MM.dd hh.mm") + "\n";
                        //subtract timeOffset                        
                        if (offsetMinutes != 0)
                        {
                            // If the daylight state differs between the old and new dates, the
                            // offset is corrected before converting back. With a bias offset of 60
                            // and a shift of 60, a start in daylight time used 120; a new date
                            // outside daylight time drops the offset back to 60, so the local time
                            // of day is kept. The reverse case adds the shift.
                            if(userDaylight && !usertimezone.IsDaylightSavingTime(dNextExecutionDate))
                            {
                                offsetMinutes -= offsetMinutes_dst;
                            } else if(!userDaylight && usertimezone.IsDaylightSavingTime(dNextExecutionDate))
                            {
                                offsetMinutes += offsetMinutes_dst;
                            }
                            localContext.Trace("offsetMinutes:" + offsetMinutes + " | IsDaylightSavingTime:" + usertimezone.IsDaylightSavingTime(dNextExecutionDate) + "\n");
                            debugMessage += "offsetMinutes:" + offsetMinutes + " | IsDaylightSavingTime:" + usertimezone.IsDaylightSavingTime(dNextExecutionDate) + "\n";
                            // Converts the advanced local time back to UTC by removing the offset.
                            dNextExecutionDate = dNextExecutionDate.AddMinutes(-offsetMinutes);
                        }
                        debugMessage += "next execution date (utc): " + dNextExecutionDate.ToString("yyyy.MM.dd hh.mm") + "\n";
                        // Places the advanced date on the target entity alongside the other values
                        // set below.
                        Target_Entity.Attributes["alvoria_nextexecutiondate"] = dNextExecutionDate;                        
                    }
                    localContext.Trace("End calculate next Execution Date. timestamp (" + DateTime.Now.ToLongTimeString() + ")");
                    debugMessage += "End calculate next Execution Date\n";
                    #endregion

                    try
                    {
                        #region Fetch and Workflow execution
                        localContext.Trace("Begin execute Fetch and Workflows. timestamp (" + DateTime.Now.ToLongTimeString() + ")");
                        debugMessage += "Begin execute Fetch and Workflows\n";
                        // Cleared before the fetch so that an earlier error text is replaced; the
                        // catch below fills it again on failure.
                        Target_Entity["alvoria_message"] = "";
                        List<Guid> recordIds = new List<Guid>();
                        // Page size for paged fetches: 1000, unless the fetch declares a count of
                        // at most 1000.
                        int fetchCount = 1000;
                        // Stored page number, where null or 0 becomes page 1; child schedulers
                        // store their chunk index here.
                        int fetchPage = Convert.ToInt16(GetAttributeByName("alvoria_pagenumber", Target_Entity, preimage));
                        if (fetchPage == 0)
                        {
                            fetchPage = 1;
                        }
                        string pagingCookie = null;
                        #region FetchXmlString                        
                        String sFetchXml = (string)GetAttributeByName("alvoria_fetch", Target_Entity, preimage);
                        String sFetchXml2 = (string)GetAttributeByName("alvoria_fetch2", Target_Entity, preimage);
                        // A data= value is a pipe-separated id list, as written onto child
                        // schedulers below; entries that don't parse as GUIDs are skipped.
                        if (sFetchXml.StartsWith("data="))
                        {
                            string[] sa = sFetchXml.Substring(5).Split('|');
                            foreach (string s in sa)
                            {
                                Guid g = Guid.Empty;
                                if (Guid.TryParse(s, out g))
                                {
                                    recordIds.Add(g);
                                }
                            }
                            // Sets statecode 1 and statuscode 2, the state that
                            // DeleteTempSchedulers filters on.
                            Target_Entity["statecode"] = new OptionSetValue(1);
                            Target_Entity["statuscode"] = new OptionSetValue(2);
                        }
                        else
                        {
                            #region load xml document
                            XmlDocument xmlfile = new XmlDocument();
                            localContext.Trace("XmlDocument.LoadXml\n");
                            debugMessage += "XmlDocument.LoadXml\n";
                            xmlfile.LoadXml(sFetchXml);
                            // Only a fetch with exactly one entity element is executed; otherwise
                            // no ids are collected and no workflow runs.
                            XmlNodeList objNodeList = (xmlfile.GetElementsByTagName("entity"));
                            if (objNodeList.Count == 1)
                            {
                                var target_EntityName = objNodeList.Item(0).Attributes["name"].Value;
                                localContext.Trace("CreateXml + target_EntityName(" + target_EntityName + ")");
                                debugMessage += "CreateXml + target_EntityName(" + target_EntityName + ")\n";

                                var fetchXmlDoc = xmlfile.GetElementsByTagName("fetch");
                                // Paging attributes are added only when the fetch has no top or a
                                // top above 1000; a top of 1000 or less is sent unchanged. top and
                                // count are parsed as short, so values outside that range throw.
                                if (fetchXmlDoc.Item(0).Attributes["top"] == null || short.Parse(fetchXmlDoc.Item(0).Attributes["top"].Value) > 1000)
                                {
                                    if (fetchXmlDoc.Item(0).Attributes["count"] != null && short.Parse(fetchXmlDoc.Item(0).Attributes["count"].Value) <= 1000)
                                    {
                                        fetchCount = short.Parse(fetchXmlDoc.Item(0).Attributes["count"].Value);
                                    }

                                    // pagingCookie is still null here, so only the page and count
                                    // attributes are set for this first request.
                                    sFetchXml = Helper.CreateXml(sFetchXml, pagingCookie, fetchPage, fetchCount);
                                }

                                RetrieveMultipleRequest multipleRequest = new RetrieveMultipleRequest()
                                {
                                    Query = new FetchExpression(sFetchXml)
                                };
                                localContext.Trace("execute fetch timestamp (" + DateTime.Now.ToLongTimeString() + ")ms" + DateTime.Now.Millisecond);
                                EntityCollection multipleResponse = ((RetrieveMultipleResponse)localContext.OrganizationService.Execute(multipleRequest)).EntityCollection;
                                localContext.Trace("fetch results: " + multipleResponse.Entities.Count + " timestamp (" + DateTime.Now.ToLongTimeString() + ")ms" + DateTime.Now.Millisecond);
                                debugMessage += "fetch results: " + multipleResponse.Entities.Count + "\n";
                                // More than 200 rows on the first page switches to splitting the
                                // rows into child schedulers. With a page size of 200 or less this
                                // branch can't be reached, because the first page holds at most
                                // that many rows.
                                if (multipleResponse.Entities.Count > 200)
                                {
                                    // Removes earlier child schedulers in state 1 before new ones
                                    // are created.
                                    DeleteTempSchedulers(localContext);
                                    #region get all records from fetch
                                    int page = 1;
                                    List<Entity> records = new List<Entity>();
                                    records.AddRange(multipleResponse.Entities);
                                    // Follows the paging cookie until the server reports no more
                                    // records, numbering further requests from page 2 and passing
                                    // count 0.
                                    while (multipleResponse.MoreRecords)
                                    {
                                        page++;
                                        multipleResponse = ((RetrieveMultipleResponse)localContext.OrganizationService.Execute(new RetrieveMultipleRequest() { Query = new FetchExpression(Helper.CreateXml(sFetchXml, multipleResponse.PagingCookie, page, 0)) })).EntityCollection;
                                        records.AddRange(multipleResponse.Entities);
                                    }
                                    #endregion get all records from fetch

                                    #region create temp scheduler with 200 records
                                    int tempSchedulerCount = 0;
                                    // Chunking example: 450 rows give chunks of 200, 200 and 50,
                                    // so three child schedulers. 400 rows give exactly two,
                                    // because the second chunk takes the else branch (200+200 is
                                    // not less than 400) and ends the loop.
                                    int recordsPerTempScheduler = 200;
                                    int takeRange = 0;
                                    bool flagCreateSchedulers = true;

                                    while (flagCreateSchedulers)
                                    {
                                        tempSchedulerCount++;
                                        List<string> data = new List<string>();
                                        if (takeRange + recordsPerTempScheduler < records.Count)
                                        {
                                            records.GetRange(takeRange, recordsPerTempScheduler).ForEach(e => { data.Add(e.Id.ToString()); });
                                            takeRange += recordsPerTempScheduler;
                                        }
                                        else
                                        {
                                            records.GetRange(takeRange, records.Count - takeRange).ForEach(e => { data.Add(e.Id.ToString()); });
                                            flagCreateSchedulers = false;
                                        }
                                        localContext.Trace("data count: " + data.Count);
                                        debugMessage += "data count: " + data.Count + "\n";
                                        #region create child scheduler
                                        Entity e_ChildScheduler = new Entity("alvoria_belmetix_scheduler");
                                        // Child names carry the tempscheduler_ prefix, a running
                                        // index and the parent name. The prefix makes children
                                        // skip date advancing and the status reset, and it matches
                                        // DeleteTempSchedulers' filter.
                                        e_ChildScheduler.Attributes["alvoria_name"] = "tempscheduler_" + tempSchedulerCount + "_" + GetAttributeByName("alvoria_name", Target_Entity, preimage);
                                        e_ChildScheduler.Attributes["alvoria_workflowid"] = (EntityReference)GetAttributeByName("alvoria_workflowid", Target_Entity, preimage);
                                        e_ChildScheduler.Attributes["alvoria_fetch"] = "data=" + string.Join("|", data);
                                        e_ChildScheduler.Attributes["statuscode"] = new OptionSetValue(SCHEDULED_STATUS);
                                        e_ChildScheduler.Attributes["alvoria_repetitionfrequency"] = (OptionSetValue)GetAttributeByName("alvoria_repetitionfrequency", Target_Entity, preimage);
                                        // Each child gets SCHEDULED_STATUS, the parent's
                                        // frequency, an execution amount of 2 and its chunk index
                                        // as page number.
                                        e_ChildScheduler.Attributes["alvoria_executionamount"] = 2;
                                        e_ChildScheduler.Attributes["alvoria_pagenumber"] = tempSchedulerCount;
                                        // Start times are staggered from the pre-image's next
                                        // execution date, not from the recalculated one: child 1
                                        // at +3 minutes, child 2 at +4, and so on.
                                        e_ChildScheduler.Attributes["alvoria_nextexecutiondate"] = preimage.GetAttributeValue<DateTime>("alvoria_nextexecutiondate").AddMinutes(tempSchedulerCount + 2);
                                        localContext.OrganizationService.Create(e_ChildScheduler);
                                        localContext.Trace("Scheduler (" + e_ChildScheduler.Attributes["alvoria_name"] + ") was created");
                                        debugMessage += "Scheduler (" + e_ChildScheduler.Attributes["alvoria_name"] + ") was created\n";
                                        #endregion create child scheduler
                                    }
                                    #endregion create temp scheduler with 200 records
                                }
                                else
                                {
                                    // At 200 rows or fewer the ids are run directly. In the split
                                    // branch recordIds stays empty, so the parent starts no
                                    // workflows itself.
                                    foreach (Entity t in multipleResponse.Entities)
                                    {
                                        recordIds.Add(t.Id);
                                    }
                                }
                            }
                            #endregion load xml document
                        }
                        #endregion FetchXmlString

                        Guid workflowId = ((EntityReference)GetAttributeByName("alvoria_workflowid", Target_Entity, preimage)).Id;
                        localContext.Trace("workflowId: " + workflowId + " timestamp (" + DateTime.Now.ToLongTimeString() + ")");
                        debugMessage += "workflowId: " + workflowId + "\n";
                        // Runs the workflow once per collected id; the returned count sums the
                        // result entries of all responses.
                        int responseCount = ExecuteWorkflow(recordIds, workflowId, localContext);
                        localContext.Trace("response count: " + responseCount);
                        debugMessage += "response count: " + responseCount + "\n";
                        localContext.Trace("End execute Fetch and Workflows. timestamp (" + DateTime.Now.ToLongTimeString() + ")");
                        debugMessage += "End execute Fetch and Workflows\n";
                        #endregion Fetch and Workflow execution
                    }
                    catch (Exception e_workflows)
                    {
                        localContext.Trace("ERROR execute fetch and workflows: " + e_workflows.Message);
                        debugMessage += "ERROR execute fetch and workflows\n";
                        // The error details are put on the target before the exception is rethrown
                        // and then wrapped by the outer handler.
                        Target_Entity.Attributes["alvoria_message"] = "ERROR execute fetch and workflows\n" + DateTime.Now + "\nMessage: " + e_workflows.Message + "\nScource: " + e_workflows.Source + "\nInner Exception: " + e_workflows.InnerException + "\nStack Trace: " + e_workflows.StackTrace;
                        throw e_workflows;
                    }
                    #region Update Scheduler
                    localContext.Trace("Beguin update Scheduler timestamp (" + DateTime.Now.ToLongTimeString() + ")");
                    debugMessage = debugMessage + "Update Scheduler";
                    // The debug log is stored only on this successful path.
                    Target_Entity.Attributes["alvoria_debugmessage"] = debugMessage;
                    // Regular schedulers return to SCHEDULED_STATUS; temp schedulers keep the
                    // state set in the data= branch.
                    if (!((string)GetAttributeByName("alvoria_name", Target_Entity, preimage)).StartsWith("tempscheduler_"))
                    {
                        Target_Entity.Attributes["statuscode"] = new OptionSetValue(SCHEDULED_STATUS);
                    }
                    localContext.Trace("End update Scheduler timestamp (" + DateTime.Now.ToLongTimeString() + ")");
                    #endregion Update Scheduler

                }
                localContext.Trace("End Execute");
            }
            catch (SoapException oEx)
            {
                // SoapException is caught first so that it gets its own message; both handlers
                // keep the original exception as the inner exception.
                throw new InvalidPluginExecutionException("ALVORIA.LormeLix.Plugin soap exception", oEx);
            }
            catch (Exception oEx)
            {
                throw new InvalidPluginExecutionException("ALVORIA.LormeLix.Plugin exception", oEx);
            }
        }

        /// <summary>
		/// Extract PreImage
		/// </summary>
		/// <param name="localContext">Local Context</param>
        private Entity ExtractBusinessEntity(LocalPluginContext localContext)
        {
            // A null context is reported as a plugin failure that wraps an ArgumentNullException.
            if (localContext == null)
            {
                throw new InvalidPluginExecutionException("ALVORIA.LormeLix.Plugin failed", new ArgumentNullException("localContext"));
            }
            IPluginExecutionContext context = localContext.PluginExecutionContext;
            // Returns null when there are no pre-images or none under the PreImage alias.
            return context.PreEntityImages != null && context.PreEntityImages.Contains(preImageAlias) ? context.PreEntityImages[preImageAlias] : null;
        }

        /// <summary>
        /// Prefers the value in the update target and otherwise uses the pre-image; returns null
        /// when neither contains the attribute.
        /// </summary>
        private object GetAttributeByName(string logicalname, Entity target, Entity preimage)
        {
            if (target.Contains(logicalname))
            {
                return target[logicalname];
            }
            else
            {
                return preimage.Contains(logicalname) ? preimage[logicalname] : null;
            }
        }

        /// <summary>
        /// Returns 0 without sending any request when workflowId is empty, and skips empty ids in
        /// the list with a trace. flagTrace turns on per-request timing traces; it defaults to
        /// false, which is how the caller uses it.
        /// </summary>
        private int ExecuteWorkflow(List<Guid> recordIds, Guid workflowId, LocalPluginContext localContext, bool flagTrace = false)
        {
            int responseCount = 0;
            if (workflowId != Guid.Empty)
            {
                foreach (Guid recordId in recordIds)
                {
                    if (recordId != Guid.Empty)
                    {
                        #region execute and response workflows
                        ExecuteWorkflowRequest executeRequest = new ExecuteWorkflowRequest()
                        {
                            WorkflowId = workflowId,
                            EntityId = recordId
                        };
                        if (flagTrace)
                        {
                            localContext.Trace("execute ExecuteWorkflowRequest timestamp (" + DateTime.Now.ToLongTimeString() + ")ms" + DateTime.Now.Millisecond);
                        }

                        ExecuteWorkflowResponse executeResponse = (ExecuteWorkflowResponse)localContext.OrganizationService.Execute(executeRequest);
                        if (flagTrace)
                        {
                            localContext.Trace("response ExecuteWorkflowRequest timestamp (" + DateTime.Now.ToLongTimeString() + ")ms" + DateTime.Now.Millisecond);
                        }

                        // Adds the number of result parameters of each response, not the number of
                        // workflows started.
                        if (executeResponse.Results.Count > 0)
                        {
                            responseCount += executeResponse.Results.Count;
                        }
                        #endregion execute and response workflows
                    }
                    else
                    {
                        localContext.Trace("no id attribute in fetchxml found");
                    }

                }
                localContext.Trace("response count: " + responseCount + " timestamp (" + DateTime.Now.ToLongTimeString() + ")");
            }
            return responseCount;
        }

        /// <summary>
        /// Deletes every scheduler in statecode 1 whose name starts with tempscheduler_, the state
        /// the data= branch sets. The query retrieves no columns because only ids are needed, and
        /// failures are traced and swallowed so the parent run continues.
        /// </summary>
        private void DeleteTempSchedulers(LocalPluginContext localContext)
        {
            try
            {
                QueryExpression tempSchedulerQuery = new QueryExpression("alvoria_belmetix_scheduler");
                tempSchedulerQuery.ColumnSet = new ColumnSet(false);
                tempSchedulerQuery.Criteria = new FilterExpression();
                tempSchedulerQuery.Criteria.Conditions.Add(new ConditionExpression("statecode", ConditionOperator.Equal, 1));
                tempSchedulerQuery.Criteria.FilterOperator = LogicalOperator.And;
                tempSchedulerQuery.Criteria.Conditions.Add(new ConditionExpression("alvoria_name", ConditionOperator.Like, "tempscheduler_%"));
                EntityCollection tempSchedulers = localContext.OrganizationService.RetrieveMultiple(tempSchedulerQuery);
                if (tempSchedulers.Entities.Count > 0)
                {
                    foreach (Entity tempScheduler in tempSchedulers.Entities)
                    {
                        localContext.OrganizationService.Delete(tempScheduler.LogicalName, tempScheduler.Id);
                    }
                }
            }
            catch (Exception e)
            {
                localContext.Trace("ERROR by delete inactive temp schedulers: " + e.ToString());
            }
        }
    }
}
