using Microsoft.Xrm.Sdk;
using System;
using System.Activities;

namespace Storage.CrmDataProvider.PluginBase
{

    /// <summary>
    /// Classe Base para Execuções de Workflow Assíncronos no CRM
    /// </summary>
    public abstract class ExecuteWorkflowHandler<T> where T: WorkflowManagement
    {
        /// <summary>
        /// Set only from the constructor argument; defaults to "Plugin" when the caller passes
        /// nothing.
        /// </summary>
        private string _productName;
        private string _debugEntityName;

        /// <summary>
        /// Indica se a execução está vindo em modo de configuração.
        /// Em caso positivo, todas as rotinas de verificação de configurações serão puladas
        /// </summary>
        public abstract bool IsConfiguration { get; }


        /// <summary>
        /// Função a ser executada no NOVO contexto
        /// </summary>
        public abstract void ExecuteWorkflow();
        /// <summary>
        /// int.MaxValue, so by default no depth is ever rejected; override MaxDepthFilter to set a
        /// real limit.
        /// </summary>
        private readonly int _maxDepthFilter = int.MaxValue;

        /// <summary>
        /// Construtor da classe base
        /// </summary>
        /// <param name="executionContext">Contexto de execução do workflow</param>
        /// <param name="inProductName">Nome do produto para indexação de configurações e logs</param>
        public ExecuteWorkflowHandler(CodeActivityContext executionContext, string inProductName = "Plugin")
        {
            try
            {
                // Fetched but not used below; the tracing service reaches the manager through the
                // execution context instead.
                var ts = executionContext?.GetExtension<ITracingService>();

                // Adicionando a informação do ProductName - Parâmetro de entrada
                ProductName = inProductName;                

                // Definindo o Plugin Manager
                _pluginManager = ContextManagement.PluginManagementFactory<T>(executionContext, ProductName, IsConfiguration);
                (PluginManager as ContextManagement).Information("Plugin Manager: " + PluginManager?.GetType().FullName);
                // PluginManager is used without a null check; a factory that returns null ends in
                // the generic catch below.
                PluginManager.Information("Workflow Class: " + this.GetType().FullName);
                PluginManager.Information("Request Depth", $"Current Request Depth: {PluginManager.Context.Depth} Maximum Depth Allowed: {MaxDepthFilter}");


                // Reads the virtual MaxDepthFilter and abstract IsConfiguration from the base
                // constructor, so overrides must not rely on fields the derived constructor sets.
                if (PluginManager.Context.Depth > MaxDepthFilter)
                {
                    throw new InvalidWorkflowException("Exceeded max chained plugin execution depth allowed: " + MaxDepthFilter);
                }

            }
            catch (InvalidWorkflowException)
            {
                // Rethrown as is so the depth error is not wrapped a second time by the generic
                // handler.
                throw;
            }
            catch (Exception ex)
            {
                // Logging may itself fail when PluginManager was never created; that failure is
                // swallowed so the wrapped exception below still reaches the caller.
                try
                {
                    PluginManager.Error("Catch For Constructor", ex);
                }
                catch { /* If it does not  work, then it does not */ }

                // Any other constructor failure surfaces as InvalidWorkflowException, with the
                // original kept as the inner exception.
                throw new InvalidWorkflowException("Request Depth", ex);

            }

        }

        /// <summary>
        /// Maximum number of allowed nested calls to plugins from inside plugins
        /// </summary>
        public virtual int MaxDepthFilter => _maxDepthFilter;

        /// <summary>
        /// ProductName - Nome usado para indexação de logs e configurações
        /// </summary>
        public string ProductName { 
            get => _productName; 
            private set => _productName = value; 
        }

        /// <summary>
        /// Nome da Entidade usada no log de debug e informações
        /// </summary>
        public string DebugEntityName { 
            get => _debugEntityName; 
            // Plain settable property; nothing in this class reads it.
            set => _debugEntityName = value; 
        }

        /// <summary>
        /// Objeto responsável pelo contexto de execução do Plugin
        /// </summary>
        public T PluginManager { get => _pluginManager; }
        private T _pluginManager;
    }
}
