/*
 * WCF service contract for a search query web service. Each operation is serialized with
 * XmlSerializer, declares SOAP faults and is bound to a fixed SOAP action, while ReplyAction "*"
 * accepts a reply with any action. Query, Registration, Status and RecordClick exchange request
 * and response wrapper types. The other four take and return plain strings, string arrays or
 * DataSets.
 */
namespace Storage.Plugins.SPQueryService {
    using System;
    using System.Data;
    using System.CodeDom.Compiler;
    using System.ServiceModel;
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// ConfigurationName is the contract name an endpoint element in configuration must use to be
    /// matched with this interface.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(Namespace="http://microsoft.com/webservices/OfficeServer/QueryService", ConfigurationName="SPQueryService.QueryServiceSoap")]
    public interface QueryServiceSoap {
        
        /// <summary>
        /// QueryRequest carries the query XML, and the client unwraps QueryResponse to its result
        /// string.
        /// </summary>
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [global::System.ServiceModel.OperationContractAttribute(Action="urn:Microsoft.Search/Query", ReplyAction="*")]
        QueryResponse Query(QueryRequest request);
        
        /// <summary>
        /// Returns results as a DataSet rebuilt from the XML response rather than as a raw string.
        /// </summary>
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [global::System.ServiceModel.OperationContractAttribute(Action="http://microsoft.com/webservices/OfficeServer/QueryService/QueryEx", ReplyAction="*")]
        System.Data.DataSet QueryEx(string queryXml);
        
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [global::System.ServiceModel.OperationContractAttribute(Action="urn:Microsoft.Search/Registration", ReplyAction="*")]
        RegistrationResponse Registration(RegistrationRequest request);
        
        /// <summary>
        /// The client sends a StatusRequest with no field set and reads a status string from the
        /// response.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="urn:Microsoft.Search/Status", ReplyAction="*")]
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        StatusResponse Status(StatusRequest request);
        
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [global::System.ServiceModel.OperationContractAttribute(Action="http://microsoft.com/webservices/OfficeServer/QueryService/GetPortalSearchInfo" +
            "", ReplyAction="*")]
        string GetPortalSearchInfo();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://microsoft.com/webservices/OfficeServer/QueryService/GetSearchMetadata", ReplyAction="*")]
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet GetSearchMetadata();
        
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [global::System.ServiceModel.OperationContractAttribute(Action="urn:Microsoft.Search/RecordClick", ReplyAction="*")]
        RecordClickResponse RecordClick(RecordClickRequest request);
        
        /// <summary>
        /// Returns an array of suggestion strings for the given query XML.
        /// </summary>
        [global::System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [global::System.ServiceModel.OperationContractAttribute(Action="http://microsoft.com/webservices/OfficeServer/QueryService/GetQuerySuggestions" +
            "", ReplyAction="*")]
        string[] GetQuerySuggestions(string queryXml);
    }
}
