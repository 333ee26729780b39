/*
 * Holds the per-execution state of a CRM plugin. The constructor stores the organization service,
 * request id and service provider, then creates an empty main-settings list. It hands that same
 * list, with the other three values, to a new CRMCommunicator exposed through CrmComm. Service,
 * RequestID and CrmComm can only be set inside the class.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider;
using System;
using System.Collections.Generic ;
using System.Dynamic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Cryptography;
using Storage.Plugins.CrmDataProvider.LineItemCount;

namespace Storage.Plugins
{
    /// <summary>
    /// Main class wrapping all plugin globals in one single, driving class
    /// </summary>
    public class PluginData
    {
        private CRMCommunicator      _crmComm    ;

        /// <summary>
        /// Static, so both debug flags are shared by every PluginData in the process rather than
        /// kept per request.
        /// </summary>
        public static bool   debugison ;
        public static bool coreDebugison;
        public        string currentLicenseKey   = string.Empty;
        public        string buildNr             = string.Empty;
        public        bool   settingsHaveChanged = true;

        public IPlugin                      pluginInstance  ;
        public IServiceProvider             serviceProvider ;
        public IPluginExecutionContext      context         ;

        public List<Mainsettings> rcMainSettings ;

        public PluginData ( IOrganizationService inService, Guid inRequestID, IServiceProvider inServiceProvider )
        {
            rcMainSettings = new List<Mainsettings>() ;
            serviceProvider = inServiceProvider       ;
            Service         = inService               ;
            RequestID       = inRequestID             ;

            // Runs last because it reads the properties and the list assigned above; moved earlier
            // it would receive null values and Guid.Empty.
            CrmComm = new CRMCommunicator( Service, RequestID, rcMainSettings, serviceProvider ) ;
        }

        public IOrganizationService Service
        {
            get;

            private set;
        }

        public Guid RequestID
        {
            get;

            private set;
        }

        public CRMCommunicator CrmComm
        {
            get
            {
                return _crmComm;
            }

            private set
            {
                _crmComm = value;
            }
        } 
    }
}
