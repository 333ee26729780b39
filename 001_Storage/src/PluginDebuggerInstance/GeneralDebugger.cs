/*
 * Collects plugin debug messages in memory and stores them as records of the
 * alvoria_alvoria_debuglog entity through an IOrganizationService. PluginInstanceDebugger decides
 * once, at construction, whether debugging is on. It appends pipe-separated entries to a
 * StringBuilder and hands that to GeneralDebugging.WriteLogtoEntity whenever the next entry would
 * push it past 100000 characters, and WriteLogsToEntity flushes what remains, so anything still
 * buffered is not stored until it is called. MethodeDebugger stamps a function name onto each call
 * before forwarding it. GeneralDebugging serializes its writes and setting reads with one static
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace PluginDebuggerInstance {

    #region GeneralDebugging

    public static class GeneralDebugging {

        static object padlock = new object();

        /// <summary>
        /// Writes the buffer as one record per 100000-character chunk, then empties the caller's
        /// StringBuilder; an empty buffer creates no record, and if Create throws the buffer is not
        /// cleared. Record names encode the flush number and chunk index: with counter 0 the chunks
        /// are named inPluginName, then inPluginName Lfno: 0, 1 and so on, while with counter 2
        /// they are inPluginName Lfno: 2, then inPluginName Lfno: 2, 1.
        /// </summary>
        public static void WriteLogtoEntity(IOrganizationService inservice, StringBuilder inDebugmessage, string inProductname, Guid inrequestID, string inticks, int inlogfilecounter, string inPluginName, bool inBusinessogicTriggered, string nameSuffix = "") {
            lock (padlock) //ensure that single events are queued in sequence
            {
                Entity loglist;
                int id = 0;
                // 0x186A0 is 100000. The same number is hard-coded in addEntry, so both must change
                // together.
                int CharMaximum = 0x186A0; // = 100000; do not set this above 100,000 as there is an issue in displaying logstrings longer than that, messing up the overall order in the log-list
                int logindex;
                inPluginName += nameSuffix;
                // Example: a 250000-character buffer gives chunks starting at 0, 100000 and
                // 200000, the last one 50000 characters long.
                for (logindex = 0; logindex < inDebugmessage.Length; logindex += CharMaximum) {
                    loglist = new Entity("alvoria_alvoria_debuglog");
                    if (inlogfilecounter == 0) {
                        if (id == 0) {
                            loglist.Attributes.Add("alvoria_name", inPluginName);
                        }
                        else {
                            loglist.Attributes.Add("alvoria_name", inPluginName + " Lfno: " + inlogfilecounter.ToString() + ", " + id.ToString());
                        }
                    }
                    else if (id == 0) {
                        loglist.Attributes.Add("alvoria_name", inPluginName + " Lfno: " + inlogfilecounter.ToString());
                    }
                    else {
                        loglist.Attributes.Add("alvoria_name", inPluginName + " Lfno: " + inlogfilecounter.ToString() + ", " + id.ToString());
                    }

                    loglist.Attributes.Add("alvoria_msg_ticks", inticks);
                    loglist.Attributes.Add("alvoria_triggeredbybusinesslogic", inBusinessogicTriggered);
                    loglist.Attributes.Add("alvoria_productname", inProductname);
                    loglist.Attributes.Add("alvoria_requesttrace", inrequestID.ToString());

                    if (inDebugmessage.Length > logindex + CharMaximum) { //CharMaximum is an intended reducing the maximum logentry length to a value that allows to log the "stack trace" to the "alvoria_debuglog" entity / table.
                        loglist.Attributes.Add("alvoria_msg", inDebugmessage.ToString(logindex, CharMaximum));
                    }
                    else {
                        loglist.Attributes.Add("alvoria_msg", inDebugmessage.ToString(logindex, inDebugmessage.Length - logindex));
                    }

                    inservice.Create(loglist);
                    id++;
                }
                inDebugmessage.Clear();
            }
        }

        public static bool ReadLogStatus(IOrganizationService inService, List<string> tracingList = null) {
            // Reads the setting named Debugemail for the product CRM4InsuranceTM.
            return ReadLogStatus(inService, "CRM4InsuranceTM", "Debugemail", tracingList);
        }

        /// <summary>
        /// Returns true only when the first engineering record named settingsName, linked through
        /// alvoria_alvoria_engineeringsetting_engineering to a record whose alvoria_name equals
        /// productName, has an alvoria_value of ja in any letter case. No match gives false, but
        /// any exception, including a missing alvoria_value that makes ToLower fail, gives true, so
        /// debugging is switched on whenever the setting cannot be read.
        /// </summary>
        public static bool ReadLogStatus(IOrganizationService inService, string productName, string settingsName, List<string> tracingList = null) {
            lock (padlock) //ensure that single events are queued in sequence
            {
                if (tracingList != null) {
                    tracingList.Add("Read Log Status" + Environment.NewLine);
                }
                bool isDebugEnabled = false;
                try {
                    var query = new QueryExpression("alvoria_alvoria_engineering");
                    LinkEntity link = query.AddLink("alvoria_alvoria_engineeringsetting_engineering", "alvoria_alvoria_engineeringid", "alvoria_alvoria_engineeringid");
                    link.LinkCriteria.AddCondition("alvoria_name", ConditionOperator.Equal, productName);
                    query.Criteria.AddCondition("alvoria_name", ConditionOperator.Equal, settingsName);

                    query.ColumnSet = new ColumnSet("alvoria_value");

                    if (tracingList != null) {
                        tracingList.Add("Debugger ReadLogStatus - Query created." + Environment.NewLine);
                    }

                    EntityCollection eventList = inService.RetrieveMultiple(query);

                    if (tracingList != null) {
                        tracingList.Add("Debugger ReadLogStatus - Query executed." + Environment.NewLine);
                    }
                    // The query has no sort order, so with several matches the value read is from
                    // whichever record the service returns first.
                    if (eventList.Entities.Count > 0) {
                        if (eventList.Entities.First().GetAttributeValue<string>("alvoria_value").ToLower() == "ja") {
                            isDebugEnabled = true;
                        }
                    }
                }
                catch (Exception e) {
                    if (tracingList != null) {
                        tracingList.Add("Debugger: failed reading Log status" + Environment.NewLine);
                        tracingList.Add(e.Message);
                    }

                    return true;
                }

                return isDebugEnabled;
            }
        }
    }
    #endregion GeneralDebugging

    /// <summary>
    /// Forwards each call to its PluginInstanceDebugger with a fixed function name. Neither class
    /// tests IsEnabled before buffering, so an entry is buffered whether or not debugging is on
    /// unless the caller checks IsEnabled; isDebuggingEnabled is a copy taken at construction and
    /// can be changed on this object alone.
    /// </summary>
    public class MethodeDebugger {
        private PluginInstanceDebugger debugger;

        public bool isDebuggingEnabled;

        private string functionName;

        public MethodeDebugger(string inFunctionName, PluginInstanceDebugger inPluginDebuggerInstance) {
            functionName = inFunctionName;
            debugger = inPluginDebuggerInstance;
            isDebuggingEnabled = inPluginDebuggerInstance.IsEnabled;
        }

        public bool IsEnabled { get { return isDebuggingEnabled; } }

        public void Information(string inMessage) {
            debugger.Information(inMessage, functionName);
        }

        public void Error(Exception exception) {
            debugger.Error(exception, null, functionName);
        }

        public void Error(Exception exception, string errorMessage) {
            debugger.Error(exception, errorMessage, functionName);
        }

        public void WriteLogsToEntity() {
            debugger.WriteLogsToEntity();
        }
    }

    public class PluginInstanceDebugger {
        private enum MessageType {
            Information = 1,
            Warning = 2,
            Error = 3
        }

        private StringBuilder debugMessage;

        private IOrganizationService service;

        private string productname;

        private string uniqueTimeStamp;

        private string pluginName;

        private bool pluginTriggerd;

        private string debugSettingName;

        private bool debugIsEnabled;

        private Guid requestId = Guid.Empty;

        /// <summary>
        /// Numbers the overflow flushes of this instance and goes into record names; addEntry
        /// advances it after each flush, WriteLogsToEntity does not.
        /// </summary>
        private int logfilecounter = -1;

        private string methodName = string.Empty;

        /// <summary>
        /// With inDebugIsOn set, the setting is not queried. Otherwise a blank setting name reads
        /// the default product and setting names, ignoring inProductname, and a given name is
        /// looked up under inProductname; a failed read enables debugging.
        /// </summary>
        public PluginInstanceDebugger(IOrganizationService inservice, string inProductname, string inPluginName, Guid inrequestId, string inDebugSettingName = null, bool inDebugIsOn = false) {
            service = inservice;
            productname = inProductname;
            pluginName = inPluginName;
            requestId = inrequestId;
            debugSettingName = inDebugSettingName;
            debugMessage = new StringBuilder();
            // Ticks are left-padded with zeros to 20 digits so the stamps sort as text in numeric
            // order; for example, ticks 12345 become fifteen zeros followed by 12345.
            uniqueTimeStamp = DateTime.Now.Ticks.ToString().PadLeft(20).Replace(' ', '0');
            logfilecounter = 0;
            if (inDebugIsOn) {
                debugIsEnabled = true;
            }
            else {
                if (string.IsNullOrWhiteSpace(inDebugSettingName)) {
                    debugIsEnabled = GeneralDebugging.ReadLogStatus(inservice);
                }
                else {
                    debugIsEnabled = GeneralDebugging.ReadLogStatus(inservice, inProductname, inDebugSettingName);
                }
            }
        }

        public bool IsEnabled { get { return debugIsEnabled; } }

        public MethodeDebugger CreateMethodeDebugger(string inFunctionName) {
            return new MethodeDebugger(inFunctionName, this);
        }

        public void Information(string inMessage, string inFunctionName) {
            if (!string.IsNullOrWhiteSpace(inMessage)) {
                addEntry(inMessage, MessageType.Information, inFunctionName);
            }
        }

        public void Error(Exception exception, string inFunctionName) {
            Error(exception, null, inFunctionName);
        }

        /// <summary>
        /// Logs errorMessage, then Message, Source and StackTrace of the exception and of each
        /// inner exception, each as its own entry. The outermost level is prefixed with * and inner
        /// levels with -, and the walk stops after 10 levels, so deeper inner exceptions are left
        /// out.
        /// </summary>
        public void Error(Exception exception, string errorMessage, string inFunctionName) {
            if (exception == null && string.IsNullOrWhiteSpace(errorMessage)) {
                return;
            }
            if (!string.IsNullOrWhiteSpace(errorMessage)) {
                addEntry(errorMessage, MessageType.Error, inFunctionName);
            }
            if (exception != null) {
                string spc = "*";

                int counter = 0;
                while (exception != null) {
                    if (counter >= 10) {
                        return;
                    }
                    if (!(exception.Message == null)) {
                        addEntry("Exception Message: " + spc + exception.Message, MessageType.Error, inFunctionName);
                    }
                    if (!(exception.Source == null)) {
                        addEntry("Exception Source: " + spc + exception.Source, MessageType.Error, inFunctionName);
                    }
                    if (!(exception.StackTrace == null)) {
                        addEntry("Exception StackTrace: " + spc + exception.StackTrace, MessageType.Error, inFunctionName);
                    }
                    exception = exception.InnerException;
                    spc = "-";
                    counter++;
                }
            }
        }

        /// <summary>
        /// Each entry is one line: timestamp, message type, method name, message and request id
        /// separated by |, followed by four more |. The buffer is flushed before appending when its
        /// length plus the entry plus 10 exceeds 100000, so the entry starts the next buffer; for
        /// example, 99950 buffered plus a 45-character entry gives 100005 and triggers a flush. A
        /// single entry larger than that is still appended whole and split later by
        /// WriteLogtoEntity.
        /// </summary>
        private void addEntry(string msg, MessageType msgType, string methodName) {
            try {
                string entry = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                entry += "|";
                entry += msgType.ToString();
                entry += "|";
                entry += methodName;
                entry += "|";
                entry += msg;
                entry += "|";
                entry += requestId;
                entry += "|";
                entry += "|";
                entry += "|";
                entry += "|";
                if (debugMessage.Length + entry.Length + 10 > 100000) {
                    GeneralDebugging.WriteLogtoEntity(service, debugMessage, productname, requestId, uniqueTimeStamp, logfilecounter, pluginName, pluginTriggerd);
                    logfilecounter++;
                }

                debugMessage.AppendLine(entry);
            }

            // ensure that logging exceptions by themself has no impact on business logic
            catch (Exception e) {
                try {
                    // On failure the pending buffer is discarded and replaced by the exception
                    // details and only the length of the message that failed, which are written
                    // out at once; a failure while doing that is swallowed as well.
                    debugMessage.Clear();
                    debugMessage.AppendLine("Exception during logging occured:\r\n");

                    if (e != null) {
                        if (e.Message != null) {
                            debugMessage.AppendLine("Exception Message: " + e.Message);
                        }

                        if (e.StackTrace != null) {
                            debugMessage.AppendLine("Stack Trace: " + e.StackTrace);
                        }

                        if (e.InnerException != null && e.InnerException.Message != null) {
                            debugMessage.AppendLine("Inner Message: " + e.InnerException.Message);
                        }
                    }

                    debugMessage.AppendLine("Logging of the following message has failed: " + msg.Length.ToString());
                    GeneralDebugging.WriteLogtoEntity(service, debugMessage, productname, requestId, uniqueTimeStamp, logfilecounter, pluginName, pluginTriggerd);
                    logfilecounter++;
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Writes whatever is buffered under the current logfilecounter and clears the buffer;
        /// entries added afterwards reuse the same counter on the next call.
        /// </summary>
        public void WriteLogsToEntity() {
            GeneralDebugging.WriteLogtoEntity(service, debugMessage, productname, requestId, uniqueTimeStamp, logfilecounter, pluginName, pluginTriggerd);
        }
    }
}
