namespace ALVORIA.Plugins.SPQueryService {
    using System.Data;
    using System.ServiceModel;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class QueryServiceSoapClient : System.ServiceModel.ClientBase<ALVORIA.Plugins.SPQueryService.QueryServiceSoap>, ALVORIA.Plugins.SPQueryService.QueryServiceSoap {
        /// <remarks/>
        public QueryServiceSoapClient() {
        }
        
        /// <remarks/>
        public QueryServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <remarks/>
        public QueryServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public QueryServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public QueryServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        ALVORIA.Plugins.SPQueryService.QueryResponse ALVORIA.Plugins.SPQueryService.QueryServiceSoap.Query(ALVORIA.Plugins.SPQueryService.QueryRequest request) {
            return base.Channel.Query(request);
        }
        
        /// <remarks/>
        public string Query(string queryXml) {
            ALVORIA.Plugins.SPQueryService.QueryRequest inValue = new ALVORIA.Plugins.SPQueryService.QueryRequest();
            inValue.queryXml = queryXml;
            ALVORIA.Plugins.SPQueryService.QueryResponse retVal = ((ALVORIA.Plugins.SPQueryService.QueryServiceSoap)(this)).Query(inValue);
            return retVal.QueryResult;
        }
        
        /// <remarks/>
        public System.Data.DataSet QueryEx(string queryXml) {
            return base.Channel.QueryEx(queryXml);
        }
        
        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        ALVORIA.Plugins.SPQueryService.RegistrationResponse ALVORIA.Plugins.SPQueryService.QueryServiceSoap.Registration(ALVORIA.Plugins.SPQueryService.RegistrationRequest request) {
            return base.Channel.Registration(request);
        }
        
        /// <remarks/>
        public string Registration(string registrationXml) {
            ALVORIA.Plugins.SPQueryService.RegistrationRequest inValue = new ALVORIA.Plugins.SPQueryService.RegistrationRequest();
            inValue.registrationXml = registrationXml;
            ALVORIA.Plugins.SPQueryService.RegistrationResponse retVal = ((ALVORIA.Plugins.SPQueryService.QueryServiceSoap)(this)).Registration(inValue);
            return retVal.RegistrationResult;
        }
        
        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        ALVORIA.Plugins.SPQueryService.StatusResponse ALVORIA.Plugins.SPQueryService.QueryServiceSoap.Status(ALVORIA.Plugins.SPQueryService.StatusRequest request) {
            return base.Channel.Status(request);
        }
        
        /// <remarks/>
        public string Status() {
            ALVORIA.Plugins.SPQueryService.StatusRequest inValue = new ALVORIA.Plugins.SPQueryService.StatusRequest();
            ALVORIA.Plugins.SPQueryService.StatusResponse retVal = ((ALVORIA.Plugins.SPQueryService.QueryServiceSoap)(this)).Status(inValue);
            return retVal.StatusResult;
        }
        
        /// <remarks/>
        public string GetPortalSearchInfo() {
            return base.Channel.GetPortalSearchInfo();
        }
        
        /// <remarks/>
        public System.Data.DataSet GetSearchMetadata() {
            return base.Channel.GetSearchMetadata();
        }
        
        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        ALVORIA.Plugins.SPQueryService.RecordClickResponse ALVORIA.Plugins.SPQueryService.QueryServiceSoap.RecordClick(ALVORIA.Plugins.SPQueryService.RecordClickRequest request) {
            return base.Channel.RecordClick(request);
        }
        
        /// <remarks/>
        public void RecordClick(string clickInfoXml) {
            ALVORIA.Plugins.SPQueryService.RecordClickRequest inValue = new ALVORIA.Plugins.SPQueryService.RecordClickRequest();
            inValue.clickInfoXml = clickInfoXml;
            ((ALVORIA.Plugins.SPQueryService.QueryServiceSoap)(this)).RecordClick(inValue);
        }
        
        /// <remarks/>
        public string[] GetQuerySuggestions(string queryXml) {
            return base.Channel.GetQuerySuggestions(queryXml);
        }
    }
}
