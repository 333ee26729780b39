/*
 * Holds the state of one license-check plugin run: the organization service, request ID and
 * service provider given to the constructor, a settings list, and a CRMCommunicator built from
 * them. The constructor creates the settings list first and passes that same list object to the
 * communicator. ManagedConnection is created and initialized with the service provider on first
 * access.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Storage.CrmDataProvider;
using Storage.CrmDataProvider.PerfectCoding;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Policy;

namespace Storage.Plugins.CheckLicense
{
	public class PluginData
	{
		public string currentLicenseKey = string.Empty;

		public string buildNr = string.Empty;

		public string perUserLicenseField = string.Empty;

		public bool isPerUserLicense = true;

		/// <summary>
		/// Static, so this flag is shared by every instance in the process.
		/// </summary>
		public static bool debugison;

		public static bool coreDebugison;

		public List<Storage.Plugins.CrmDataProvider.LineItemCount.Mainsettings> mainSettings;

		public IServiceProvider serviceProvider;

		public IPluginExecutionContext context;

		public CheckLicensePlugin pluginInstance;

		public bool renewLicense;

		private ManagedConnection _mCon;

		private IOrganizationService _orgService;

		private Guid _requestId;

		private Storage.Plugins.CrmDataProvider.LineItemCount.CRMCommunicator _crmComm;

		public IOrganizationService Service
		{
			get
			{
				return this._orgService;
			}
			private set
			{
				this._orgService = value;
			}
		}

		public Guid RequestID
		{
			get
			{
				return this._requestId;
			}
			private set
			{
				this._requestId = value;
			}
		}

		public Storage.Plugins.CrmDataProvider.LineItemCount.CRMCommunicator CrmComm
		{
			get
			{
				return this._crmComm;
			}
			private set
			{
				this._crmComm = value;
			}
		}

		/// <summary>
		/// Needs serviceProvider to be set before first use; the constructor sets it, and later
		/// reads return the same connection.
		/// </summary>
		public ManagedConnection ManagedConnection
		{
			get
			{
				if (this._mCon == null)
				{
					this._mCon = new ManagedConnection();
					this._mCon.Init(this.serviceProvider);
				}
				return this._mCon;
			}
		}

		public PluginData(IOrganizationService inService, Guid inRequestID, IServiceProvider inServiceProvider)
		{
			this.mainSettings = new List<Storage.Plugins.CrmDataProvider.LineItemCount.Mainsettings>();
			this.serviceProvider = inServiceProvider;
			this.Service = inService;
			this.RequestID = inRequestID;
			// mainSettings must already exist here, since the communicator receives that same list
			// object rather than a copy.
			this.CrmComm = new Storage.Plugins.CrmDataProvider.LineItemCount.CRMCommunicator(this.Service, this.RequestID, this.mainSettings, this.serviceProvider);
		}
	}
}
