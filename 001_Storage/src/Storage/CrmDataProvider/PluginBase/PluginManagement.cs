using Microsoft.Xrm.Sdk;
using System;
using System.Activities;
using System.ComponentModel;

namespace Storage.CrmDataProvider.PluginBase
{
    /// <summary>
    /// Classe Baase para Controle de Contexto de Execução de CRM
    /// </summary>
    public class PluginManagement : ContextManagement
    {
        private IExecutionContext _context;
        private CodeActivityContext _codeActivityContext;
        private IServiceProvider _serviceProvider;


        /// <summary>
        /// Cria uma instância do Plugin Management
        /// </summary>
        /// <param name="serviceProvider">Organization Service para Execução do Plugin</param>
        /// <param name="isConfigurationPlugin">Determina se o plugin que está carregando é em modo de Configuração ou de produção</param>
        protected PluginManagement(IOrganizationService serviceProvider, string inProductName, bool isConfigurationPlugin)
        {
            // This overload sets no Context or TracingService, so parameter reads and
            // ChangeOrganizationServiceUser need those supplied separately.
            Service = serviceProvider;
            IsConfigurationPlugin = isConfigurationPlugin;
            ProductName = inProductName;
        }


        /// <summary>
        /// Cria uma instância do Plugin para execução de regras dentro do plugin
        /// </summary>
        protected PluginManagement(IServiceProvider serviceProvider, string inProductName, bool isConfigurationPlugin)
        {
            try
            {
                // Atribuindo o Service Provider
                _serviceProvider = serviceProvider;

                // Obtendo a propriedade via parâmetros do serviço
                Context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                // Tracing is resolved before the first Information call below so that bootstrap
                // messages can be written.
                TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

                // Obtendo um Service criado a partir da Fábrica de serviços do usuário atual
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                // Context may be null; the service is then created with a null user id.
                Information("PLUGIN BOOTSTRAP ...", "User Id: " + Context?.UserId);

                Service = factory.CreateOrganizationService(Context?.UserId);
                IsConfigurationPlugin = isConfigurationPlugin;

                ProductName = inProductName;

                Information("PLUGIN BOOTSTRAP ...", "Product: " + this.ProductName + " Id: " + this.IsConfigurationPlugin.ToString());
            }
            catch (Exception ex)
            {
                Error("PLUGIN BOOTSTRAP ...", ex);
                // Every bootstrap failure is logged and then rethrown as
                // InvalidPluginExecutionException, the type the platform reports to the user.
                throw new InvalidPluginExecutionException("Erro, ver log no link adentro do erro", ex);
            }
        }

        /// <summary>
        /// Contexto de execução atual do plugin
        /// </summary>
        public IExecutionContext Context { get => _context; set => _context = value; }

        /// <summary>
        /// Representa o Context do plugin na execução de CodeActivity
        /// </summary>
        public CodeActivityContext CodeActivityContext { get => _codeActivityContext; set => _codeActivityContext = value; }

        /// <summary>
        /// Obtém um parâmetro de Entrada do plugin
        /// </summary>
        /// <param name="inParameterName"></param>
        public override T InputParameter<T>(string inParameterName)
        {
            try
            {
                // The conversion below is attempted only when the stored value's type is not
                // assignable to T.
                Information("InputParameter", $"Obtendo '{inParameterName}' como '{typeof(T).FullName}");
                if (Context.InputParameters.Contains(inParameterName))
                {
                    var parameter = Context.InputParameters[inParameterName];
                    if (parameter != null)
                    {
                        Information("InputParameter", parameter.GetType().FullName);
                        //  Check if it's EXACTLY the Same OR is BASED ON!!!
                        if (!(typeof(T).IsAssignableFrom(parameter.GetType())))
                        {
                            Information("REQUIRES Conversion!");
                            // Conversion goes through the value's string form, so it only works
                            // for types whose TypeConverter parses that text; a failure is logged
                            // and default(T) returned.
                            return
                                (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(parameter?.ToString());
                        }
                    }
                    // A null parameter is cast directly, giving null, or for value types a
                    // NullReferenceException that the catch turns into default(T).
                    return (T)parameter;
                }
            }
            catch (Exception ex)
            {
                this.Error($"{inParameterName} ({typeof(T).FullName}", ex);
            }
            // Reached when the name is absent or a read or conversion failed.
            return default(T);
        }

        /// <summary>
        /// Recupera um parâmetro de Saída
        /// </summary>
        /// <param name="inParameterName"></param>
        public override T OutputParameter<T>(string inParameterName)
        {
            try
            {
                Information("OutputParameter", $"Obtendo '{inParameterName}' como '{typeof(T).FullName}");
                if (Context.OutputParameters.Contains(inParameterName))
                {
                    var parameter = Context.OutputParameters[inParameterName];
                    if (parameter != null)
                    {
                        Information("OutputParameter", parameter.GetType().FullName);
                    }
                    // No conversion here, unlike InputParameter; a mismatched type throws, is
                    // logged, and yields default(T).
                    return (T)parameter;
                }
            }
            catch (Exception ex)
            {
                this.Error($"{inParameterName} ({typeof(T).FullName}", ex);
            }
            return default(T);
        }

        /// <summary>
        /// Estabelecer um novo Organization Service para o plugin
        /// </summary>
        /// <param name="inNewUserId"></param>
        public override void ChangeOrganizationServiceUser(Guid? inNewUserId)
        {
            // _serviceProvider is set only by the IServiceProvider constructor; with the
            // IOrganizationService one this throws NullReferenceException.
            var factory = (IOrganizationServiceFactory)_serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // A null user id creates the service under the context's system user, per the SDK
            // factory.
            Service = factory.CreateOrganizationService(inNewUserId);
        }
    }
}
