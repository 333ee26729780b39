/*
 * Runs a caller-supplied delegate as a custom workflow activity step. The CodeActivityContext
 * constructor builds the manager through the workflow base class and invokes the delegate at once
 * through ExecuteWorkflow. It then wraps any error in InvalidPluginExecutionException. When
 * debugging is on, it saves the manager's debug buffer in parts as admin_systemdebug records. All
 * IDebugger calls go to the same manager that the delegate reaches through PluginManager.
 */
using Microsoft.Xrm.Sdk;
using Storage.CrmDataProvider.PerfectCoding;
using static Storage.CrmDataProvider.PerfectCoding.Debugger;
using System;
using System.Activities;
using System.Linq;

namespace Storage.CrmDataProvider.PluginBase
{
    public class DefaultWorkflowWorker<TypedTag> : ExecuteWorkflowHandler<WorkFlowDefaultManager>, IDebugger
    {
        /// <summary>
        /// Receives this worker as its argument when ExecuteWorkflow runs it.
        /// </summary>
        private Action<DefaultWorkflowWorker<TypedTag>> _ExecutePluginHandler;
        private TypedTag tag;
        private IDebugger _Debugger;

        public DefaultWorkflowWorker(CodeActivityContext context, Action<DefaultWorkflowWorker<TypedTag>> inExecuteWorkerPlugin, string inProductName = "Plugin") : base(context, inProductName)
        {
            // Logged before the assignment below.
            PluginManager.Information("ExecutePluginHandler Is:" + ExecutePluginHandler);
            _ExecutePluginHandler = inExecuteWorkerPlugin;
            try
            {
                // There is no separate run call: constructing the worker executes the workflow
                // step.
                ExecuteWorkflow();
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception, so its stack trace is not
                // lost.
                throw new InvalidPluginExecutionException(e.Message, e);
            }
            finally
            {
                // Errors anywhere in debug saving are swallowed by the empty catch, so they cannot
                // change the step's outcome.
                try
                {
                    PluginManager.Information("Execute Plugin Finally....");

                    if (this.Debugger != null)
                    {
                        var dbg = false;
                        // A flag matching the manager's DebugEnabledFlag enables saving without a
                        // query; otherwise the linked product setting decides.
                        if (DebugToEntityEnabledFlag == PluginManager.DebugEnabledFlag)
                            dbg = true;
                        else
                        {
                            var dbgQ = new Microsoft.Xrm.Sdk.Query.QueryExpression("admin_productsetting");
                            dbgQ.AddLink("admin_setting", "admin_settingid", "admin_settingid").LinkCriteria.AddCondition("admin_name", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, this.ProductName);
                            dbgQ.Criteria.AddCondition("admin_name", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, DebugToEntityEnabledFlag);
                            dbgQ.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet("admin_value");
                            // A missing row counts as "False"; any value other than "True"
                            // (ignoring case) keeps saving off.
                            dbg = (PluginManager.Service.RetrieveMultiple(dbgQ).Entities.FirstOrDefault()?.GetAttributeValue<string>("admin_value") ?? "False").Equals("True", StringComparison.OrdinalIgnoreCase);
                        }

                        if (dbg)
                        {
                            const int maxStepLength = 100000;
                            // The tick count gives every part of one run the same name prefix.
                            var entityNameBase = (this.DebugEntityName ?? this.ProductName) + "-" + System.DateTime.UtcNow.Ticks.ToString() + "-";

                            var sdbg = PluginManager.debugBuffer?.ToString();
                            // A blank buffer produces no records.
                            if (!string.IsNullOrWhiteSpace(sdbg))
                            {
                                var i = 1;
                                while (sdbg != null)
                                {
                                    var e = new Microsoft.Xrm.Sdk.Entity("admin_systemdebug");
                                    e.Attributes.Add("admin_name", entityNameBase + i);
                                    e.Attributes.Add("admin_category", this.ProductName ?? "General");
                                    // A remainder of exactly 100,000 characters still fits in one
                                    // part and ends the loop; anything longer is cut, and the part
                                    // number advances.
                                    if (sdbg.Length <= maxStepLength)
                                    {
                                        e.Attributes.Add("admin_message", sdbg);
                                        sdbg = null;
                                    }
                                    else
                                    {
                                        e.Attributes.Add("admin_message", sdbg.Substring(0, maxStepLength));
                                        sdbg = sdbg.Substring(maxStepLength);
                                        i++;
                                    }
                                    try
                                    {
                                        PluginManager.Service.Create(e);
                                    }
                                    catch (Exception)
                                    {
                                        try
                                        {
                                            // A null or blank part skips the retry, so no record
                                            // is created for it.
                                            if (e.Attributes["admin_message"] != null && !string.IsNullOrWhiteSpace((string)e.Attributes["admin_message"]))
                                            {
                                                e.Attributes["admin_message"] = ((string)e.Attributes["admin_message"]).Replace(((char)2).ToString(), string.Empty).Replace(((char)3).ToString(), string.Empty).Replace(((char)5).ToString(), string.Empty);
                                                PluginManager.Service.Create(e);
                                            }
                                        }
                                        catch (Exception exx)
                                        {
                                            // Last attempt: the part's text is replaced by a fixed
                                            // message with the retry's error, so a record still
                                            // marks that part.
                                            e.Attributes["admin_message"] = "Invalid Character Removed..." + exx?.Message;
                                            PluginManager.Service.Create(e);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }//Finale
        }

        public override bool IsConfiguration => false;

        public Action<DefaultWorkflowWorker<TypedTag>> ExecutePluginHandler { get => _ExecutePluginHandler; }
        public TypedTag Tag { get => tag; set => tag = value; }
        /// <summary>
        /// Because the finally block runs inside the constructor, it sees the initial "Debug"
        /// value; assigning this afterwards has no effect there.
        /// </summary>
        public string DebugToEntityEnabledFlag { get; set; } = "Debug";
        public override void ExecuteWorkflow()
        {
            PluginManager.Information("Execute Plugin Handler::" + ExecutePluginHandler);
            // A null delegate leaves only the log line.
            ExecutePluginHandler?.Invoke(this);
        }

        /// <summary>
        /// An assigned debugger wins; otherwise the worker returns itself only while the manager
        /// has debugging enabled.
        /// </summary>
        public IDebugger Debugger { get => _Debugger != null ? _Debugger : (((IDebugger)this).Active ? this : null); set => _Debugger = value; }

        bool IDebugger.Active => PluginManager.DebugIsEnabled;
        public Exception LastException { get; set; }
        public event WriteLogLine OnWriteLogLine;
        public event WriteLogLineExtension OnWriteLogLineExtension;
        public event WriteLogLineSource OnWriteLogLineSource;

        public void Error(Exception ex) => PluginManager.Error(ex.GetType().ToString(), ex);
        public void Error(string errorMessage) => PluginManager.Error(errorMessage, null);
        public void Error(string Information, Exception ex) => PluginManager.Error(Information, ex);

        public void Information(string msg) => PluginManager.Information(msg);
        public void InnerError(Exception ex) => Error(ex);

        /// <summary>
        /// Logs a fixed line without the argument values.
        /// </summary>
        public void Parameters(params object[] prm) => Information("Parameters...");

        public void StopMemberDebugging() => Information("Stop Member Scanning...");

        public void StopMemberDebugging(string dbgFinallyMsg) => Information("Stop Debugging: " + dbgFinallyMsg);

        public void Write(DebugLine msg) => Information(msg.ToString());
    }
}
