/*
 * Turns a caller-supplied delegate into a complete plugin run. The IServiceProvider constructor
 * gets a manager from the base class and runs the delegate straight away. Any failure is rethrown
 * as InvalidPluginExecutionException, and afterwards the manager's debug buffer may be copied into
 * admin_systemdebug records. The worker also implements IDebugger by forwarding each log call to
 * that same manager, so the delegate can log through the worker it is given.
 */
using Microsoft.Xrm.Sdk;
using Storage.CrmDataProvider.PerfectCoding;
using static Storage.CrmDataProvider.PerfectCoding.Debugger;
using System;
using System.Linq;

namespace Storage.CrmDataProvider.PluginBase
{
    public class DefaultWorker<TypedTag> : ExecuteHandler<PluginDefaultManager>, IDebugger
    {
        /// <summary>
        /// The worker's actual logic; ExecutePlugin hands this same instance to it, so it can use
        /// Tag, PluginManager and the logging methods.
        /// </summary>
        private Action<DefaultWorker<TypedTag>> _ExecutePluginHandler;
        private TypedTag tag;
        private IDebugger _Debugger;

        /// <summary>
        /// Only stores the delegate: it is not run here and no debug records are written, so the
        /// caller must call ExecutePlugin.
        /// </summary>
        public DefaultWorker(IOrganizationService context, Action<DefaultWorker<TypedTag>> inExecuteWorkerPlugin, string inProductName = "Plugin") : base(context, inProductName)
        {
            PluginManager?.Information("ExecutePluginHandler Is:" + ExecutePluginHandler);
            _ExecutePluginHandler = inExecuteWorkerPlugin;
        }

        public DefaultWorker(IServiceProvider context, Action<DefaultWorker<TypedTag>> inExecuteWorkerPlugin, string inProductName = "Plugin") : base(context, inProductName)
        {
            PluginManager.Information("ExecutePluginHandler Is:" + ExecutePluginHandler);
            _ExecutePluginHandler = inExecuteWorkerPlugin;
            try
            {
                // The delegate runs during construction, so creating this worker is the whole
                // plugin execution.
                ExecutePlugin();
            }
            catch (Exception e)
            {
                // The platform receives the original message, and the original exception is kept
                // as the inner exception.
                throw new InvalidPluginExecutionException(e.Message, e);
            }
            finally
            {
                // The empty catch below means a failure while saving debug output never replaces
                // the delegate's exception and never fails a run that succeeded.
                try
                {
                    PluginManager.Information("Execute Plugin Finally....");

                    // Records are written only when a debugger was assigned or the manager reports
                    // debugging enabled.
                    if (this.Debugger != null)
                    {
                        var dbg = false;
                        if (DebugToEntityEnabledFlag == PluginManager.DebugEnabledFlag)
                            dbg = true;
                        else
                        {
                            // Looks for an admin_productsetting named DebugToEntityEnabledFlag
                            // whose linked admin_setting is named ProductName, and reads its
                            // admin_value. If there is no row or the value is null, this falls
                            // back to "False". Only "True", in any letter case, turns saving on.
                            var dbgQ = new Microsoft.Xrm.Sdk.Query.QueryExpression("admin_productsetting");
                            dbgQ.AddLink("admin_setting", "admin_settingid", "admin_settingid").LinkCriteria.AddCondition("admin_name", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, this.ProductName);
                            dbgQ.Criteria.AddCondition("admin_name", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, DebugToEntityEnabledFlag);
                            dbgQ.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet("admin_value");
                            dbg = (PluginManager.Service.RetrieveMultiple(dbgQ).Entities.FirstOrDefault()?.GetAttributeValue<string>("admin_value") ?? "False").Equals("True", StringComparison.OrdinalIgnoreCase);
                        }

                        if (dbg)
                        {
                            const int maxStepLength = 100000;
                            // Prefix shared by this run's records: the debug entity name (or the
                            // product name if that is unset), the UTC tick count, then a dash
                            // before the part number.
                            var entityNameBase = (this.DebugEntityName ?? this.ProductName) + "-" + System.DateTime.UtcNow.Ticks.ToString() + "-";

                            var sdbg = PluginManager.debugBuffer?.ToString();
                            if (!string.IsNullOrWhiteSpace(sdbg))
                            {
                                var i = 1;
                                // Splits the buffer into 100,000-character parts. For 250,000
                                // characters, part prefix+1 and part prefix+2 hold 100,000 each,
                                // and part prefix+3 holds the last 50,000 and sets sdbg to null,
                                // which ends the loop.
                                while (sdbg != null)
                                {
                                    var e = new Microsoft.Xrm.Sdk.Entity("admin_systemdebug");
                                    e.Attributes.Add("admin_name", entityNameBase + i);
                                    e.Attributes.Add("admin_category", this.ProductName ?? "General");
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
                                        // On a failed create, the characters with codes 2, 3 and 5
                                        // are removed and the create is retried. If that also
                                        // throws, the record is saved with fixed text plus the
                                        // second error's message in place of this part.
                                        try
                                        {
                                            if (e.Attributes["admin_message"] != null && !string.IsNullOrWhiteSpace((string)e.Attributes["admin_message"]))
                                            {
                                                e.Attributes["admin_message"] = ((string)e.Attributes["admin_message"]).Replace(((char)2).ToString(), string.Empty).Replace(((char)3).ToString(), string.Empty).Replace(((char)5).ToString(), string.Empty);
                                                PluginManager.Service.Create(e);
                                            }
                                        }
                                        catch (Exception exx)
                                        {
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

        /// <summary>
        /// The base constructor reads this when asking the factory for a manager.
        /// </summary>
        public override bool IsConfiguration => false;

        public Action<DefaultWorker<TypedTag>> ExecutePluginHandler { get => _ExecutePluginHandler; }
        public TypedTag Tag { get => tag; set => tag = value; }
        public string DebugToEntityEnabledFlag { get; set; } = "Debug";
        public override void ExecutePlugin()
        {
            PluginManager.Information("Execute Plugin Handler::" + ExecutePluginHandler);
            ExecutePluginHandler?.Invoke(this);
        }

        /// <summary>
        /// An assigned debugger takes priority; otherwise the worker is its own debugger while
        /// debugging is enabled, and null means debugging is off.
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

        public void Parameters(params object[] prm) => Information("Parameters...");

        public void StopMemberDebugging() => Information("Stop Member Scanning...");

        public void StopMemberDebugging(string dbgFinallyMsg) => Information("Stop Debugging: " + dbgFinallyMsg);

        public void Write(DebugLine msg) => Information(msg.ToString());
    }
}
