/*
 * A ManagedConnection fixed to an undefined product on the server side, with one query lookup
 * added.
 */
using System.Collections.Concurrent;
using System.Security.Principal;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Storage.CrmDataProvider.Titan.Settings;

namespace Storage.CrmDataProvider.WebService {
	public class CrmService2011 : ManagedConnection {
		public CrmService2011()
			: base(eProduct.Undefined, eProductType.server) { }

		/// <summary>
		/// Ignores inEntityName and returns a new, empty list on every call.
		/// </summary>
		public System.Collections.Generic.List<UserQueryList> GetUserQueries(string inEntityName) {
			return new System.Collections.Generic.List<UserQueryList>();
		}
	}
}
