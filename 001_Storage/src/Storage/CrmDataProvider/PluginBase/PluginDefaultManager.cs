using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider.PerfectCoding;
using System;
using System.Linq;
using System.Text;

namespace Storage.CrmDataProvider.PluginBase
{
    /// <summary>
    /// Classe de Base Plugin para Desenvolvimento dos Plugins Customizados no CRM
    /// </summary>
    public class PluginDefaultManager : PluginManagement
    {
        /// <summary>
        /// When null, DebugIsEnabled falls back to ProductName as the transaction setting name.
        /// </summary>
        private string _overrideDebugEntityName;
        private bool? _debugIsEnabled;
        /// <summary>
        /// Name of the setting row whose value turns debugging on; only the value "ALWAYS" enables
        /// it.
        /// </summary>
        private string _debugEnabledFlag = "ALLUSERS";

        /// <summary>
        /// Propriedade para estabelecer o Atributo do Ativo responsável pelo debugging. Caso seja setada esta flag, deve existir a entidade no CRM, e na associada ao debuuging
        /// </summary>
        public virtual string OverrideDebugEntityName { get => _overrideDebugEntityName; set => _overrideDebugEntityName = value; }

        /// <summary>
        /// Propriedade para estabelecer o relacionamento da entidade de debugging com o CRM
        /// </summary>
        public virtual string DebugEnabledFlag { get => _debugEnabledFlag; set => _debugEnabledFlag = value; }

        /// <summary>
        /// Método construtor para sobrepor dependências do organization service
        /// </summary>
        /// <param name="serviceProvider">Provedor de Serviços</param>
        /// <param name="inProductName">Nome do Produto para Configurações</param>
        public PluginDefaultManager(IServiceProvider serviceProvider, string inProductName) : base(serviceProvider, inProductName, false)
        {
        }

        /// <summary>
        /// Método construtor para sobrepor dependências do organization service
        /// </summary>
        /// <param name="serviceProvider">Serviço de Organização do CRM</param>
        /// <param name="inProductName">Nome do Produto para Configurações</param>
        public PluginDefaultManager(IOrganizationService serviceProvider, string inProductName) : base(serviceProvider, inProductName, false)
        {
        }


        /// <summary>
        /// Responsável pela extração do parâmetro de entrada do plugin e transformá-la em um PluginEntity
        /// </summary>
        public T GetProxyFromInputParameters<T>(string inParamName) where T : PluginEntity
        {
            // Enviando o Logical Name
            return GetProxy<T>(inParamName, InputParameter<Entity>);
        }

        /// <summary>
        /// Responsável pela extração do parâmetro de Saída do plugin e transformá-la em um PluginEntity
        /// </summary>
        public T GetProxyFromOutputParameters<T>(string inParamName) where T : PluginEntity
        {
            // Enviando o Logical Name
            return GetProxy<T>(inParamName, OutputParameter<Entity>);
        }

        /// <summary>
        /// Obtém uma preImagem e converte-a em um PluginEntity correspondente
        /// </summary>
        public T GetProxyFromPreEntityImage<T>(string inPreImageName) where T : PluginEntity
        {
            // Enviando o Logical Name
            var rPlugin = GetProxy<T>(inPreImageName, GetPreEntImage);

            return rPlugin;
        }



        #region Métodos Internos

        /// <summary>
        /// Every proxy goes through CrmProxyFactory, so a missing parameter or image yields null
        /// rather than an exception.
        /// </summary>
        private T GetProxy<T>(string inParamName, Func<string, Entity> GetParameter) where T : PluginEntity
        {
            var tObj = GetParameter.Invoke(inParamName);

            var rPlugin = PluginEntity.CrmProxyFactory<T>(this, tObj);

            return rPlugin;
        }

        private Entity GetPreEntImage(string inPreImageName)
        {
            // A missing image is not an error: the available names are logged to help spot a
            // misspelled registration, then null is returned.
            if (Context.PreEntityImages.Contains(inPreImageName))
            {
                return Context.PreEntityImages[inPreImageName];
            }
            else
            {
                // implementando informação de debug
                var pEnt = string.Empty;
                // Builds a list like "a ; b ; " with a trailing separator; empty when no images
                // are registered.
                foreach (var e in Context.PreEntityImages.Keys)
                    pEnt += e + " ; ";

                Information("Debugging Section", $"Requested Pre Entity Image '{inPreImageName}'. Available Pre Entity Images: {pEnt}");
                return null;
            }

        }

        #endregion



        /// <summary>
        /// Verificar se a Debug Configuration está Ativa
        /// </summary>
        public bool DebugIsEnabled
        {
            // The query runs once per manager instance; the result is cached in _debugIsEnabled.
            get
            {
                // Fazer apenas um processamento para determinar se a debug está setada

                if (!_debugIsEnabled.HasValue)
                {
                    var log = new StringBuilder();

                    try
                    {

                        // Criar o QueryExpression para checar o Entity
                        var queryEnt = new QueryExpression("trs_tracesettings");
                        // The joined transaction must carry the product name (or the override)
                        // while the setting row itself must be named DebugEnabledFlag.
                        queryEnt.AddLink("trs_tracertransaction", "trs_tracertransactionid", "trs_tracertransactionid")
                                .LinkCriteria.AddCondition("trs_settingname", ConditionOperator.Equal, OverrideDebugEntityName ?? ProductName);

                        queryEnt.Criteria.AddCondition("trs_settingname", ConditionOperator.Equal, DebugEnabledFlag);

                        queryEnt.ColumnSet = new ColumnSet("trs_settingvalue");

                        // Executar o Query Expression
                        log.AppendLine("Query DebugIsEnabled");
                        var rEnt = this.Service.RetrieveMultiple(queryEnt);


                        // Obter retorno
                        _debugIsEnabled = (rEnt.Entities.FirstOrDefault()?.GetAttributeValue<string>("trs_settingvalue") ?? "NEVER").Equals("ALWAYS", StringComparison.OrdinalIgnoreCase);

                        // Setar o log de debbuging também
                        Debugger.DebuggingIsActive = _debugIsEnabled.Value;
                    }
                    catch (Exception ex)
                    {
                        // The log holds only the steps reached before the failure.
                        Error(log.ToString(), ex);
                    }

                }
                // Null here means the lookup failed; debugging is then reported as disabled.
                return _debugIsEnabled ?? false;
            }
        }








    }
}
