/*
 * WCF proxy for the query service contract. ClientBase builds the channel either from
 * configuration or from an explicit binding and address, and each method forwards to that channel.
 * The four operations that use wrapper messages implement the contract methods explicitly. For
 * these, public string overloads build the request wrapper, call through a cast to the interface
 * so the explicit implementation runs, and return the response's single result field. Faults and
 * transport errors surface as exceptions from the channel call, and as with any ClientBase the
 * client should be closed or aborted when done.
 */
namespace Storage.Plugins.SPQueryService {
    using System.Data;
    using System.ServiceModel;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class QueryServiceSoapClient : System.ServiceModel.ClientBase<Storage.Plugins.SPQueryService.QueryServiceSoap>, Storage.Plugins.SPQueryService.QueryServiceSoap {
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
        Storage.Plugins.SPQueryService.QueryResponse Storage.Plugins.SPQueryService.QueryServiceSoap.Query(Storage.Plugins.SPQueryService.QueryRequest request) {
            // Explicit implementation, reachable only through a QueryServiceSoap reference; it
            // sends the wrapper message unchanged.
            return base.Channel.Query(request);
        }
        
        /// <remarks/>
        public string Query(string queryXml) {
            Storage.Plugins.SPQueryService.QueryRequest inValue = new Storage.Plugins.SPQueryService.QueryRequest();
            inValue.queryXml = queryXml;
            // The cast is needed because the explicit implementation can't be called on the class
            // type. For example, Query("<q/>") sends a QueryRequest whose queryXml is "<q/>" and
            // returns its QueryResult.
            Storage.Plugins.SPQueryService.QueryResponse retVal = ((Storage.Plugins.SPQueryService.QueryServiceSoap)(this)).Query(inValue);
            return retVal.QueryResult;
        }
        
        /// <remarks/>
        public System.Data.DataSet QueryEx(string queryXml) {
            // QueryEx has no wrapper type, so it passes straight to the channel.
            return base.Channel.QueryEx(queryXml);
        }
        
        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        Storage.Plugins.SPQueryService.RegistrationResponse Storage.Plugins.SPQueryService.QueryServiceSoap.Registration(Storage.Plugins.SPQueryService.RegistrationRequest request) {
            // Forwards the registration wrapper as it is.
            return base.Channel.Registration(request);
        }
        
        /// <remarks/>
        public string Registration(string registrationXml) {
            Storage.Plugins.SPQueryService.RegistrationRequest inValue = new Storage.Plugins.SPQueryService.RegistrationRequest();
            inValue.registrationXml = registrationXml;
            // Same unwrap pattern as Query: the string goes into registrationXml and
            // RegistrationResult comes back.
            Storage.Plugins.SPQueryService.RegistrationResponse retVal = ((Storage.Plugins.SPQueryService.QueryServiceSoap)(this)).Registration(inValue);
            return retVal.RegistrationResult;
        }
        
        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        Storage.Plugins.SPQueryService.StatusResponse Storage.Plugins.SPQueryService.QueryServiceSoap.Status(Storage.Plugins.SPQueryService.StatusRequest request) {
            return base.Channel.Status(request);
        }
        
        /// <remarks/>
        public string Status() {
            // Status takes no argument, so the request wrapper is sent with no field set.
            Storage.Plugins.SPQueryService.StatusRequest inValue = new Storage.Plugins.SPQueryService.StatusRequest();
            Storage.Plugins.SPQueryService.StatusResponse retVal = ((Storage.Plugins.SPQueryService.QueryServiceSoap)(this)).Status(inValue);
            return retVal.StatusResult;
        }
        
        /// <remarks/>
        public string GetPortalSearchInfo() {
            // Direct pass-through; WCF opens the channel on first use if the client hasn't been
            // opened explicitly.
            return base.Channel.GetPortalSearchInfo();
        }
        
        /// <remarks/>
        public System.Data.DataSet GetSearchMetadata() {
            return base.Channel.GetSearchMetadata();
        }
        
        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        Storage.Plugins.SPQueryService.RecordClickResponse Storage.Plugins.SPQueryService.QueryServiceSoap.RecordClick(Storage.Plugins.SPQueryService.RecordClickRequest request) {
            return base.Channel.RecordClick(request);
        }
        
        /// <remarks/>
        public void RecordClick(string clickInfoXml) {
            // The response wrapper is discarded, so this returns nothing even though the service
            // replies; faults still raise exceptions.
            Storage.Plugins.SPQueryService.RecordClickRequest inValue = new Storage.Plugins.SPQueryService.RecordClickRequest();
            inValue.clickInfoXml = clickInfoXml;
            ((Storage.Plugins.SPQueryService.QueryServiceSoap)(this)).RecordClick(inValue);
        }
        
        /// <remarks/>
        public string[] GetQuerySuggestions(string queryXml) {
            // Direct pass-through that returns the suggestions array.
            return base.Channel.GetQuerySuggestions(queryXml);
        }
    }
}
