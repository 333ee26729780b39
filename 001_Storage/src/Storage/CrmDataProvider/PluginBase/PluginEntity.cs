using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Storage.CrmDataProvider.PluginBase
{
    /// <summary>
    /// Manipulador de Entidades do CRM
    /// </summary>
    public class PluginEntity
    {
        /// <summary>
        /// Holds values that are not on the source entity; CRM never sees them, they live only in
        /// this object.
        /// </summary>
        private AttributeCollection _customAttributes = new AttributeCollection();
        private ContextManagement _pluginManagementField;
        private Entity _source;
        private ConditionExpression _disablePluginCondition;
        private string _idAtrributeName;

        /// <summary>
        /// Internal, so derived types are normally created through CrmProxyFactory, which requires
        /// a public (ContextManagement, Entity) constructor.
        /// </summary>
        internal PluginEntity(Entity inEntity, ContextManagement manager)
        {
            PluginManagement = manager;
            __setSourceEntity(inEntity);
        }

        /// <summary>
        /// Associated Plugin Management Class
        /// </summary>
        public ContextManagement PluginManagement { get => _pluginManagementField; set => _pluginManagementField = value; }

        /// <summary>
        /// Returns the Entity object associated with 
        /// </summary>
        private Entity __getSourceEntity() => _source;

        /// <summary>
        /// Sets the associated Entity
        /// </summary>
        /// <param name="inEntity"></param>
        private void __setSourceEntity(Entity inEntity) => _source = inEntity;

        /// <summary>
        /// Returns the Entity object associated with 
        /// </summary>
        public Entity Source => __getSourceEntity();

        /// <summary>
        /// Logical Name of the associated Entity
        /// </summary>
        public string LogicalName => __getSourceEntity()?.LogicalName ?? null;

        /// <summary>
        /// Id [Primary Key] of the associated Entity
        /// </summary>
        public Guid Id => __getSourceEntity()?.Id ?? Guid.Empty;

        /// <summary>
        /// All attributes associated with this entity
        /// </summary>
        public AttributeCollection Attributes => __getSourceEntity()?.Attributes;


        /// <summary>
        /// Generic setter or getter for entity attributes defined in the CRM Entity object.
        /// Set value works as an upsert in attributes, any attribute manipulated here can
        /// only be set again after the plugin execution, by fetching the original data again using UpsertAttribute method.
        /// </summary>
        /// <param name="inAttributeName"></param>
        public object this[string inAttributeName]
        {
            // Returns null for an absent attribute; the source entity takes precedence over custom
            // attributes.
            get => __getAttributeValue_Of<object>(inAttributeName);
            // Only attributes already on the source entity are written back to it; new names go to
            // the custom list, so a new attribute never reaches the CRM pipeline through this
            // setter.
            set
            {
                // try first to use the one on the returned entity. 
                // it Applies changes for post-operation plugins
                if (__getSourceEntity()?.Contains(inAttributeName) ?? false)
                    __getSourceEntity()[inAttributeName] = value;
                else
                    _customAttributes[inAttributeName] = value;  // assign custom attribute (changes not applied further on CRM processing)
            }
        }

        /// <summary>
        /// Generic setter for the CRM base entity attributes.
        /// Set value works as an upsert in attributes, any attribute manipulated here can
        /// only be set again after the plugin execution, by fetching the original data again using UpsertAttribute method.
        /// </summary>
        /// <param name="inFieldName">CRM Entity Attribute Name</param>
        /// <param name="inFieldValue">CRM Entity Attribute Value</param>
        public void UpsertAttribute(string inFieldName, object inFieldValue)
        {
            // Unlike the indexer, this always writes to the source entity and throws when Source
            // is null.
            if (this.Source.Contains(inFieldName))
            {
                this.Source[inFieldName] = inFieldValue;
            }
            else
            {
                this.Source.Attributes.Add(inFieldName, inFieldValue);
            }
        }


        /// <summary>
        /// Reload an Attribute Data from the CRM and DISCARD any previous change
        /// </summary>
        /// <param name="inAttributeName">CRM Entity Attribute Name</param>
        public object ReloadAttribute(string inAttributeName)
        {
            //Fazer um query em SQL Like ou com Filtro Específtico
            var queryEnt = new QueryExpression(this.LogicalName);

            //<$SOURCE_NAME$_id">
            queryEnt.Criteria.AddCondition(EntityIDAtrributeName, ConditionOperator.Equal, Source.Id);
            queryEnt.ColumnSet = new ColumnSet(inAttributeName);

            // Executando e enviando para o dicionário
            var foundEntity = this.PluginManagement.Service.RetrieveMultiple(queryEnt).Entities.FirstOrDefault();


            // Null when no row matched.
            var dicEntries = foundEntity?.Attributes;

            // The reloaded value is only returned; neither the source nor the custom attributes
            // are updated.
            if (dicEntries != null && dicEntries.ContainsKey(inAttributeName))
                return dicEntries[inAttributeName];
            else
                return null;

        }


        /// <summary>
        /// Determina se o atributo está no conjunto de atributos reais do CRM e não na lista customizada
        /// </summary>
        /// <param name="inAttributeName"></param>
        public bool ReturnsAttribute(string inAttributeName) => __getSourceEntity()?.Contains(inAttributeName) ?? false;


        /// <summary>
        /// Checks if the attribute is on the current Post-Processed Entity and internal fields
        /// </summary>
        /// <param name="inAttributeName"></param>
        public bool Contains(string inAttributeName)
        {
            // The source entity is checked first, matching the order used by reads.
            if (__getSourceEntity()?.Contains(inAttributeName) ?? false) return true;

            return _customAttributes?.Contains(inAttributeName) ?? false;
        }

        #region Internal Methods

        /// <summary>
        /// Converts Entity to Entity Reference
        /// </summary>
        internal EntityReference GetEntityReference() => __getSourceEntity()?.ToEntityReference() ?? null;

        /// <summary>
        /// Internal Property Value Getter
        /// </summary>
        /// <param name="inAttributeName"></param>
        internal T __getAttributeValue_Of<T>(string inAttributeName)
        {
            // Missing attributes give default(T) instead of throwing, but a present value of a
            // different type makes the cast throw.
            if (!Contains(inAttributeName)) return default(T);

            if (__getSourceEntity()?.Contains(inAttributeName) ?? false)
                return (T)__getSourceEntity()[inAttributeName];

            return (T)_customAttributes[inAttributeName];

        }

        #endregion



        #region On Demand



        /// <summary>
        /// Lê um atributo, buscando-o no CRM quando ainda não estiver carregado
        /// </summary>
        /// <param name="inAttributeName"></param>
        public virtual T ReadOnDemand<T>(string inAttributeName, bool enforceRetrieveMultiple = false)
        {

            // Referenciando se já existe a propriedade
            if (__getSourceEntity().Contains(inAttributeName))
                return __getSourceEntity().GetAttributeValue<T>(inAttributeName);

            // Any retrieval failure, including a null source or an unknown column, is swallowed
            // and yields default(T).
            try
            {
                Entity rEnt = null;

                // Verificar se o atributo disponível é o nome do Entity
                if (!enforceRetrieveMultiple)
                {
                    // Buscar na CRM, desde que tenhamos o Id da requisição
                    var oEnt = __getSourceEntity();
                    // Retrieve throws when the record does not exist, which the catch below turns
                    // into default(T).
                    rEnt = this.PluginManagement.Service.Retrieve(oEnt.LogicalName, oEnt.Id, new ColumnSet(inAttributeName));
                }
                else
                {
                    // caso contrário, usar um filtro de query com o ID
                    var queryEnt = new QueryExpression(__getSourceEntity().LogicalName);
                    // Uses EntityIDAtrributeName, so this path can query entities whose key is not
                    // "<logicalname>_id".
                    queryEnt.Criteria.AddCondition(EntityIDAtrributeName, ConditionOperator.Equal, __getSourceEntity().Id);
                    queryEnt.ColumnSet = new ColumnSet(inAttributeName);

                    // No row matched gives null rEnt and falls through to default(T).
                    rEnt = this.PluginManagement.Service.RetrieveMultiple(queryEnt).Entities.FirstOrDefault();
                }

                // Devolvendo o atributo solicitado
                if (rEnt != null && rEnt.Contains(inAttributeName))
                    return rEnt.GetAttributeValue<T>(inAttributeName);
            }
            catch { }

            // Caso não tenha o atributo, devolver o default
            return default(T);

        }

        /// <summary>
        /// Estabelecer uma Condição para a deabilitação do Plugin
        /// </summary>
        public ConditionExpression DisablePluginCondition { get => _disablePluginCondition; set => _disablePluginCondition = value; }

        /// <summary>
        /// Nome do Atributo do ID da entidade associada, PodeBe reconfigurada
        /// </summary> 
        public string EntityIDAtrributeName { get => _idAtrributeName ?? $"{this.Source.LogicalName}_id"; set => _idAtrributeName = value;  }

        /// <summary>
        /// Internal recupera do CRM os dados das entidades a partir de uma lista de argumentos
        /// </summary>
        /// <param name="inAttribList"></param>
        internal void LoadMissingAttributes(List<string> inAttribList)
        {
            // adicionando informações de log
            PluginManagement.Information("Attributes: " + string.Join(" ; ", inAttribList));

            // Skips null or empty names and any attribute already present on the source or in the
            // custom list, so only missing columns are fetched.
            var fldCollection = new Microsoft.Xrm.Sdk.Query.ColumnSet(inAttribList.Where(AttributeNotFromOriginal).ToArray());

            // With nothing missing, no query is sent.
            if (fldCollection.Columns.Count > 0)
            {
                // Referenciando se já existe a propriedade
                var queryEnt = new QueryExpression(this.LogicalName);

                //<$SOURCE_NAME$_id">
                queryEnt.Criteria.AddCondition(EntityIDAtrributeName, ConditionOperator.Equal, this.Id);

                // Inclusão de Filtro para evitar execução infinita de outros plugins, caso necessário
                if (DisablePluginCondition != null)
                    queryEnt.Criteria.AddCondition(DisablePluginCondition);

                queryEnt.ColumnSet = fldCollection;

                // Executando e enviando para o dicionário
                PluginManagement.Information("QUERY ON DEMAND: FETCH ATTRIBUTES");
                // When DisablePluginCondition filters the row out, nothing is loaded and no error
                // is raised.
                var foundEntity = this.PluginManagement.Service.RetrieveMultiple(queryEnt).Entities.FirstOrDefault();


                // Fetched values go into the custom list, never into the source entity, so they
                // are not written back to CRM; the key column, returned on every call, is set again.
                var dicEntries = foundEntity?.Attributes;

                // Inserir os atributos na classe
                if (dicEntries != null)
                    foreach (var entry in dicEntries) this._customAttributes[entry.Key] = entry.Value;
            }
        }
        #endregion







        #region Overrides 

        /// <summary>
        /// Converte em um texto legível dos atributos em Chave => Valor
        /// </summary>
        public override string ToString()
        {
            // Only source entity attributes are listed; custom attributes are left out.
            var sbMan = new StringBuilder();
            sbMan.AppendLine($"Logical Name: {Source?.LogicalName} Id: {Source?.Id}");

            if (Source != null)
            {
                foreach (var v in Source.Attributes)
                {
                    sbMan.AppendLine($"{v.Key} => {v.Value}");
                }
            }

            return sbMan.ToString();
        }

        /// <summary>
        /// Converte à força de toString e imprime no log
        /// </summary>
        public void TraceObject()
        {
            this.PluginManagement.Information("TraceObject", ToString());
        }

        #endregion


        #region Statics

        /// <summary>
        /// Cria um objeto de acordo com o tipo Relacionado
        /// </summary>
        /// <param name="inEntity"></param>
        public static T CrmProxyFactory<T>(ContextManagement inPM, Entity inEntity) where T : PluginEntity
        {
            // A null entity is logged and returns null, so a missing input parameter or image
            // never throws here.
            if (inEntity == null)
            {
                inPM.Information("CRM Proxy Converter", $"Source Entity is NULL");
                return null;
            }

            inPM.Information("CRM Proxy Converter", $"Target Type: {typeof(T).FullName}, Entity: {inEntity?.GetType().FullName}");

            // Looks for a public constructor taking (ContextManagement, Entity) in that order;
            // PluginEntity's own constructor is internal and so is not found.
            var constructor = typeof(T).GetConstructor(new Type[] { typeof(ContextManagement), typeof(Entity) });

            if (constructor != null)
            {
                inPM.Information("CRM Proxy Converter", $"Entity Successfully Converted");

                try
                {
                    // Constructor exceptions arrive wrapped in TargetInvocationException and are
                    // logged, and null is returned.
                    var oEntity = (T)constructor.Invoke(new object[] { inPM, inEntity });

                    if (oEntity != null)
                        inPM.Information("CRM Proxy Converter", $"Refers to entity {oEntity.Source?.Id} Id: {oEntity.Source?.LogicalName}");

                    return oEntity;
                }
                catch (Exception ex)
                {
                    inPM.Error("CRM Proxy Converter", "Exception occurred during instantiation.", ex);
                    return null;
                }
            }

            // A target type without a matching constructor gives null, so callers have to check
            // the result.
            inPM.Information("CRM Proxy Converter", "Could not find specified constructor!");
            return null;

        }

        /// <summary>
        /// Verifica se a coluna passada foi atribuída ao objeto
        /// </summary>
        /// <param name="c"></param>
        bool AttributeNotFromOriginal(string c) => (!string.IsNullOrEmpty(c) && !this.Contains(c));
        #endregion


    }
}
