/*
 * Base for plugin handlers: it keeps the product name, obtains a typed manager from
 * ContextManagement for the given service, and exposes it to subclasses. The IServiceProvider
 * constructor also rejects executions deeper than MaxDepthFilter, turning all setup errors into
 * InvalidPluginExecutionException.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace Storage.CrmDataProvider.PluginBase
{
    public abstract class ExecuteHandler<T> where T : PluginManagement
    {
        private string _productName;
        private string _debugEntityName;
        private T pluginManager;

        public abstract bool IsConfiguration { get; }
        public abstract void ExecutePlugin();
        /// <summary>
        /// Defaults to int.MaxValue, so the depth check never fires unless this is lowered or
        /// MaxDepthFilter is overridden.
        /// </summary>
        private int _MaxDepthFilter = int.MaxValue;

        /// <summary>
        /// This path runs no depth check and has no error wrapping.
        /// </summary>
        public ExecuteHandler(IOrganizationService serviceProvider, string inProductName = "Plugin")
        {
            SetProductName(inProductName);
            pluginManager = ContextManagement.PluginManagementFactory<T>(serviceProvider, this.ProductName, IsConfiguration);
        }

        public ExecuteHandler(IServiceProvider serviceProvider, string inProductName = "Plugin")
        {
            try
            {
                var tr = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                SetProductName(inProductName);
                pluginManager = ContextManagement.PluginManagementFactory<T>(serviceProvider, this.ProductName, IsConfiguration);
                PluginManager.Information("Context Management Created is: " + pluginManager?.GetType().FullName);
                PluginManager.Information("Plugin Name: " + this.GetType().FullName);

                PluginManager.Information("Filter Base On EntityName and Message Name, Plugin Execution Depth:", "Plugin Execution Depth:" + PluginManager.Context.Depth + " is greater than Max Depth " + MaxDepthFilter);
                // The check runs inside the base constructor, so only an override of
                // MaxDepthFilter applies here; SetMaxDepthFilter called later in a subclass
                // constructor comes too late. For example, with a limit of 1, a call at depth 2 is
                // rejected.
                if (PluginManager.Context.Depth > MaxDepthFilter)
                    throw new InvalidPluginExecutionException("Filter Base On EntityName and Message Name, Plugin Execution Depth:" + MaxDepthFilter);
            }
            catch (InvalidPluginExecutionException) { throw; }
            catch (Exception exc)
            {
                // Logging is guarded because the manager itself may be what failed; the error is
                // then always wrapped.
                try { PluginManager.Error("Error In Execute Plugin handler...", exc); } catch { }                
                throw new InvalidPluginExecutionException("Filter Base On EntityName and Message Name, Plugin Execution Depth:", exc);
            }
        }
        public virtual int MaxDepthFilter
        {
            get => _MaxDepthFilter;
        }
        internal virtual void SetMaxDepthFilter(int value) => _MaxDepthFilter = value;
        public string ProductName { get => _productName; }
        private void SetProductName(string productName)
        {
            _productName = productName;
        }
        public string DebugEntityName { get => _debugEntityName; set => _debugEntityName = value; }
        public T PluginManager { get => pluginManager; }
    }
}
