/*
 * Builds the licensing rule set used to query roles and privileges by layering downloaded JSON
 * rule files over a built-in default. Rules downloads the general rule file from the CDN URL
 * template and merges the static defaults into it. If that download fails, it raises
 * OnDefaultJsonUnavailable and uses the defaults. When an organisation name is given, it then
 * downloads that organisation's file and merges the combined rules into it. RetrieveRemotePriv
 * decrypts downloads with LicenseCryptography unless they look like plain JSON, and the explicit
 * string cast deserializes them. RoleFilter and PrivilegeFilter turn the lists into FetchXML
 * fragments, and SaveAndPublishCustomJSON uploads an encrypted copy named after an organisation.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Net;
using System.Text;
using System.Runtime.Remoting.Contexts;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Linq;
using Storage.BlobManagement;
using Storage.CrmDataProvider.Licensing;

namespace Storage.CrmDataProvider.Licensing
{
    [DataContract]
    public class JSONLicensingRules
    {
        /// <summary>
        /// Raised by Rules when the general rule file could not be downloaded, just before it falls
        /// back to the built-in defaults. The sender argument there is always null, because it is
        /// the failed download result.
        /// </summary>
        public static EventHandler OnDefaultJsonUnavailable;

        /// <summary>
        /// URL template. The doubled braces survive interpolation as a literal {0}, which Rules
        /// fills in: string.Empty selects the general file, and an organisation name such as "org1"
        /// selects config_managed_rulesorg1.json.
        /// </summary>
        private static readonly string JSONConfig = $"https://cdn.vendor.example/config_managed_rules{{0}}.json";

        /// <summary>
        /// One serializer shared by the string cast and SaveAndPublishCustomJSON, so reading and
        /// publishing use the same data contract.
        /// </summary>
        private static readonly DataContractJsonSerializer roSerializer = new DataContractJsonSerializer(typeof(JSONLicensingRules));
      
        /// <summary>
        /// Built-in rule set. Rules returns this very instance when the general download fails;
        /// otherwise it merges these lists into the downloaded rules, so every entry here also
        /// appears in online results. AccumulativePowAppPerAppSKUs is not handled by Merge, so
        /// these values only reach callers when the defaults are returned as they stand.
        /// </summary>
        private static readonly JSONLicensingRules _defaultRules = new JSONLicensingRules()
        {
            AllowedPrivileges = new List<string>() { "prvReadOrganization", "prvReadWorkflowLog", "prvCreateSolution", "prvReadOrganizationInsights", "prvAppendToCustomAction" },
            IgnorePrivilegeAccessRight = new List<int> { 0, 1 },
            VerifyRoles = new VerifyRoles()
            {
                ByGuid = new List<string>(),
                ByName = new List<string>()
               {
                   "System Administrator"
               }
            },
            TeamMemberSKUs = new List<string>()
            {
                "E1V189NCN9PZ-0006-0001", // PowAppMemberCentric
                "E1V189NCN9PZ-0028-0001" // CDSAppMemberCentric
            },
            SingleAssignmentIgnoreSKUs = new List<string>() { },
            CRMSkuNameFilter = new List<string>
           {
               "CAL_Plan2","CAL_PLAN1"
           },
            KnownCRMSKUs = new List<string>
           {
                "8a02eb65-1e53-484c-a508-5c8a8997d979", // E5
                "26afdf48-66a9-406a-a4c9-a8567c697fc6",	// P2
                "d2c77cc7-aa6b-4c19-9fb4-ae1aef9ead99",	// E3
                "92376ca9-a13d-4a08-8882-944a5fce168c",	// PP+Flow
                "ff99f8e4-c48f-471a-8ccd-f5aa9d7ce455", // PowerApp
                "f4b8846c-9e88-47e2-b9f2-ec091cd6ae93", // Trial
                "48af08dc-f6d2-435f-b2a7-069abd99c086", // PowerAppF1
                "dbcc48fa-5f00-4285-8645-448e2f40f142", // PowerFlowF1
                "bd34d8f7-9864-4a3a-ad8b-db69c1f891fe", // CDS for Apps Trial
                "babeac00-3f6d-4865-be75-027b00ad017a", // D365 Trial
                "e1fc6eee-0c94-4501-aeb3-c772ca0b25fc", // PP Plan 3
                "06cf4a97-2f4e-42d1-b12e-6930cc71ef92", // PP Plan 4
                "6d8e6261-9993-48c1-a49a-8d4f54f993db", // PP Plan 5
                "e7261348-8c8d-49e6-8d62-1d56d1321a4c", // PP Plan 1
                "E1V189NCN9PZ-0006-0001",
                "E1V189NCN9PZ-0028-0001",
                "a05085a1-35b4-4456-aacb-fd8e6dade607"  // PowAppMemberCentric
           },
            AccumulativePowAppPerAppSKUs = new List<string>
           {
                "476846e7-354e-4767-8c4a-0041240b6621" //E1V189NCN9PZ-0001-0001 PowAppCDS
           }
        };

        /// <summary>
        /// Deserializes a JSON text. The serializer skips constructors and field initializers, so
        /// any list absent from the JSON stays null on the result; Merge replaces some of these
        /// with empty lists. A null string makes Encoding.GetBytes throw.
        /// </summary>
        public static explicit operator JSONLicensingRules(string inJson)
        {
            return (JSONLicensingRules)roSerializer.ReadObject(new System.IO.MemoryStream(Encoding.UTF8.GetBytes(inJson)));
        }

        /// <summary>
        /// Downloads one rule file and returns it, or null when every attempt failed or the server
        /// answered 404. Up to inMaxRetries attempts are made, one by default. A parsing or
        /// decryption failure waits 200 ms before the next attempt, while a WebException other than
        /// 404 retries at once.
        /// </summary>
        public static JSONLicensingRules RetrieveRemotePriv(string inCDNLink, int inMaxRetries = 1)
        {
            JSONLicensingRules oJsonRules = null;
            try
            {
                TimeoutWebClient wClient = new TimeoutWebClient(5000);
                for (int x = 0; x < inMaxRetries; x++)
                {
                    try
                    {
                        bool bForceDecryptionFail = false;
                        // Trimming lets the first-character test below see a '{' or '[' even when
                        // the file starts with whitespace.
                        string download = Encoding.UTF8.GetString(wClient.DownloadData(inCDNLink))?.Trim() ?? string.Empty;
                        try
                        {
                            // Text shorter than 4 characters, or starting with '{' or '[', is
                            // taken as plain JSON and parsed without decryption; anything else is
                            // treated as encrypted.
                            if (download.Length < 4 || download.FirstOrDefault() == '{' || download.FirstOrDefault() == '[')
                            {
                                bForceDecryptionFail = true;
                            }
                            else
                            {
                                // DecryptData returns null instead of throwing when decryption
                                // fails. The cast below then throws on the null text, which lands
                                // in the generic catch and triggers a retry.
                                download = LicenseCryptography.DecryptData(download);
                            }
                        }
                        catch
                        {
                            bForceDecryptionFail = true;
                        }
                        oJsonRules = (JSONLicensingRules)download;
                        // Whitelisted role GUIDs are kept only from a file that decrypted
                        // successfully; plain or undecryptable files lose them here.
                        if (bForceDecryptionFail)
                        {
                            oJsonRules?.WhitelistRoles?.ByGuid?.Clear();
                        }

                        // Reached only after a successful cast, so the loop ends on the first file
                        // that parses.
                        oJsonRules.Source = eSource.Online;
                        break;
                    }
                    catch (WebException webEx)
                    {
                        HttpWebResponse httpResponse = webEx.Response as HttpWebResponse;
                        // A WebException without an HTTP response, such as a timeout, counts as
                        // BadRequest, so only a real 404 stops further attempts.
                        if ((httpResponse == null ? HttpStatusCode.BadRequest : httpResponse.StatusCode) == HttpStatusCode.NotFound)
                        {
                            break;
                        }
                    }
                    catch
                    {
                        Thread.Sleep(200);
                    }
                }
            }
            catch { }
            return oJsonRules;
        }

        /// <summary>
        /// Merges inSource into inTarget in place and returns inTarget. Each list becomes target
        /// items followed by source items, without duplicates: target AllowedPrivileges {"a","b"}
        /// with source {"b","c"} gives {"a","b","c"}. Source is copied from inSource. Fields not
        /// handled here, such as AccumulativePowAppPerAppSKUs and CountPapalUserAsTeamMember, keep
        /// the target's values.
        /// </summary>
        private static JSONLicensingRules Merge(JSONLicensingRules inSource, JSONLicensingRules inTarget)
        {
            inTarget.Source = inSource.Source;
            inTarget.AllowedPrivileges = new List<string>(inTarget.AllowedPrivileges.Union(inSource?.AllowedPrivileges ?? new List<string>()));
            inTarget.SingleAssignmentIgnoreSKUs = new List<string>(inTarget.SingleAssignmentIgnoreSKUs.Union(inSource?.SingleAssignmentIgnoreSKUs ?? new List<string>()));
            inTarget.IgnorePrivilegeAccessRight = new List<int>(inTarget.IgnorePrivilegeAccessRight.Union(inSource?.IgnorePrivilegeAccessRight ?? new List<int>()));
            inTarget.TeamMemberSKUs = new List<string>(inTarget.TeamMemberSKUs.Union(inSource?.TeamMemberSKUs ?? new List<string>()));
            // A deserialized target can hold null lists because the serializer bypasses the
            // constructor; these checks cover CRMSkuNameFilter, KnownCRMSKUs and
            // KnownCommonSKULicenses.
            if (inTarget.CRMSkuNameFilter == null)
            {
                inTarget.CRMSkuNameFilter = new List<string>();
            }
            inTarget.CRMSkuNameFilter = new List<string>(inTarget.CRMSkuNameFilter.Union(inSource?.CRMSkuNameFilter ?? new List<string>()));
            if (inTarget.KnownCRMSKUs == null)
            {
                inTarget.KnownCRMSKUs = new List<string>();
            }
            inTarget.KnownCRMSKUs = new List<string>(inTarget.KnownCRMSKUs.Union(inSource?.KnownCRMSKUs ?? new List<string>()));
            inTarget.VerifyRoles.ByGuid = new List<string>(inTarget.VerifyRoles.ByGuid.Union(inSource?.VerifyRoles?.ByGuid ?? new List<string>()));
            inTarget.VerifyRoles.ByName = new List<string>(inTarget.VerifyRoles.ByName.Union(inSource?.VerifyRoles?.ByName ?? new List<string>()));
            // The WhitelistRoles getter creates an empty instance if none is set, so this line
            // always has an object to update.
            inTarget.WhitelistRoles.ByGuid = new List<string>(inTarget.WhitelistRoles.ByGuid.Union(inSource?.WhitelistRoles?.ByGuid ?? new List<string>()));
            // KnownCommonSKULicenses is only made non-null; its items are not merged from
            // inSource.
            if (inTarget.KnownCommonSKULicenses == null)
            {
                inTarget.KnownCommonSKULicenses = new List<string>();
            }
            return inTarget;
        }

        /// <summary>
        /// Builds the effective rules with up to two downloads. If the general file is found, the
        /// defaults are merged into it and Source is Online; otherwise the event fires, the static
        /// defaults are used and Source is Static. With a non-blank organisation name and a found
        /// specific file, the rules so far are merged into that file and Source becomes
        /// SpecificOnline. Lists keep items from every layer, most specific first, and CreatedOn is
        /// stamped last.
        /// </summary>
        public static JSONLicensingRules Rules(string inUniqueOrganisationName)
        {
            JSONLicensingRules oRules = null;

            JSONLicensingRules oJsonOnline = RetrieveRemotePriv(string.Format(JSONConfig, string.Empty));
            JSONLicensingRules oJsonOnlineSpecific = null;

            if (oJsonOnline != null)
            {
                oRules = Merge(_defaultRules, oJsonOnline);
                oRules.Source = eSource.Online;
            }
            else
            {
                OnDefaultJsonUnavailable?.Invoke(oJsonOnline, new EventArgs());
                // The shared static instance itself is returned here, so Source and CreatedOn are
                // set on that one object.
                oRules = _defaultRules;
                oRules.Source = eSource.Static;
            }

            if (!string.IsNullOrWhiteSpace(inUniqueOrganisationName))
            {
                oJsonOnlineSpecific = RetrieveRemotePriv(string.Format(JSONConfig, inUniqueOrganisationName));
                if (oJsonOnlineSpecific != null)
                {
                    // Merge writes into its second argument, so the organisation-specific object
                    // becomes the result.
                    oRules = Merge(oRules, oJsonOnlineSpecific);
                    oRules.Source = eSource.SpecificOnline;
                }
            }
            oRules.CreatedOn = DateTime.UtcNow;
            return oRules;
        }

        [DataMember]
        public VerifyRoles VerifyRoles { get; set; }

        /// <summary>
        /// Backing field for WhitelistRoles. The getter creates an empty instance on first read, so
        /// the property never returns null, even on deserialized objects, which skip the
        /// constructor.
        /// </summary>
        private WhitelistRoles _whiteListRoles;
        [DataMember]
        public WhitelistRoles WhitelistRoles
        {
            get
            {
                if (_whiteListRoles == null)
                {
                    _whiteListRoles = new WhitelistRoles();
                }
                return _whiteListRoles;
            }
            set
            {
                _whiteListRoles = value;
            }
        }

        /// <summary>
        /// Access-right values that PrivilegeFilter excludes with a ne or not-in condition; the
        /// defaults exclude 0 and 1.
        /// </summary>
        [DataMember]
        public List<int> IgnorePrivilegeAccessRight { get; set; }

        [DataMember]
        public bool CountPapalUserAsTeamMember { get; set; }

        /// <summary>
        /// Privilege names that PrivilegeFilter requires with an eq or in condition on the
        /// privilege name.
        /// </summary>
        [DataMember]
        public List<string> AllowedPrivileges { get; set; }

        [DataMember]
        public List<string> TeamMemberSKUs { get; set; }

        [DataMember]
        public List<string> SingleAssignmentIgnoreSKUs { get; set; }

        [DataMember]
        public List<string> KnownCRMSKUs { get; set; } = new List<string>();

        [DataMember]
        public List<string> KnownCommonSKULicenses { get; set; }

        [DataMember]
        public List<string> CRMSkuNameFilter { get; set; } = new List<string>();

        /// <summary>
        /// Not a data member, so it is not serialized; Rules overwrites it with the time the rules
        /// were assembled.
        /// </summary>
        public DateTime CreatedOn { get; private set; } = DateTime.UtcNow;

        [DataMember]
        public List<string> AccumulativePowAppPerAppSKUs { get; set; } = new List<string>();

        /// <summary>
        /// Not serialized either; RetrieveRemotePriv and Rules set it to record which layer
        /// produced the result.
        /// </summary>
        public eSource Source { get; set; }

        /// <summary>
        /// Starts every list empty so objects built in code never hold null lists; deserialized
        /// objects do not pass through here.
        /// </summary>
        public JSONLicensingRules()
        {
            AllowedPrivileges = new List<string>();
            IgnorePrivilegeAccessRight = new List<int>();
            VerifyRoles = new VerifyRoles();
            TeamMemberSKUs = new List<string>();
            SingleAssignmentIgnoreSKUs = new List<string>();

            WhitelistRoles = new WhitelistRoles();
            KnownCRMSKUs = new List<string>();
            CRMSkuNameFilter = new List<string>();
            AccumulativePowAppPerAppSKUs = new List<string>();
            KnownCommonSKULicenses = new List<string>();
        }

        /// <summary>
        /// FetchXML or-filter that matches a role by any configured name or GUID. Values go through
        /// SecurityElement.Escape so quotes or angle brackets cannot break the attribute. With the
        /// defaults it holds a single name eq condition for System Administrator; with both lists
        /// empty, the or-filter has no conditions.
        /// </summary>
        public string RoleFilter
        {
            get
            {
                string RoleFilter = string.Empty;
                RoleFilter += @"<filter type='or'>";
                if (VerifyRoles.ByName.Count > 0)
                {
                    if (VerifyRoles.ByName.Count == 1)
                    {
                        RoleFilter += "<condition attribute='name' operator='eq' value='" + SecurityElement.Escape(VerifyRoles.ByName.First()) + "' />";
                    }
                    else
                    {
                        foreach (string sRole in VerifyRoles.ByName)
                        {
                            RoleFilter += @"<condition attribute='name' operator='eq' value='" + SecurityElement.Escape(sRole) + @"' />";
                        }
                    }
                }
                if (VerifyRoles.ByGuid.Count > 0)
                {
                    if (VerifyRoles.ByGuid.Count == 1)
                    {
                        RoleFilter += "<condition attribute='roleid' operator='eq' value='" + SecurityElement.Escape(VerifyRoles.ByGuid.First()) + @"' />";
                    }
                    else
                    {
                        // Several GUIDs share one in-condition with one value element per GUID, so
                        // ids A and B become two value elements inside it.
                        RoleFilter += @"<condition attribute='roleid' operator='in' ><value>" + string.Join(@"</value><value>", VerifyRoles.ByGuid.Select(val => SecurityElement.Escape(val))) + @"</value></condition>";
                    }
                }
                RoleFilter += @"</filter>";
                return RoleFilter;
            }
        }

        /// <summary>
        /// FetchXML link-entity that joins role privileges on roleid and returns privilegeid and
        /// accessright. When either list has items, a filter excludes the ignored access rights and
        /// a nested filter restricts privilege names to AllowedPrivileges. With the defaults this
        /// gives accessright not-in 0 and 1, plus a name in-condition over the five default
        /// privileges.
        /// </summary>
        public string PrivilegeFilter
        {
            get
            {
                string PrivilegeFilter = string.Empty;
                string sAttributeOpen = "<attribute name='";
                PrivilegeFilter = PrivilegeFilter + "<link-entity name='rolepivilege' from='roleid' to='roleid' alias='roleprivilege' link-type='inner' >" + sAttributeOpen + "privilegeid' />" + sAttributeOpen + "accessright' />";
                if (IgnorePrivilegeAccessRight.Count > 0 || AllowedPrivileges.Count > 0)
                {
                    PrivilegeFilter += @"<filter>";
                    if (IgnorePrivilegeAccessRight.Count > 0)
                    {
                        if (IgnorePrivilegeAccessRight.Count == 1)
                        {
                            // Access rights are integers, so they are written without escaping.
                            PrivilegeFilter += string.Format(@"<condition attribute='accessright' operator='ne' value='{0}' />", IgnorePrivilegeAccessRight.First());
                        }
                        else
                        {
                            PrivilegeFilter += @"<condition attribute='accessright' operator='not-in' ><value>" + string.Join(@"</value><value>", IgnorePrivilegeAccessRight) + @"</value></condition>";
                        }
                    }
                    if (AllowedPrivileges.Count > 0)
                    {
                        PrivilegeFilter += @"<filter>";
                        if (AllowedPrivileges.Count > 0)
                        {
                            if (AllowedPrivileges.Count == 1)
                            {
                                PrivilegeFilter += @"<condition attribute='name' operator='eq' value='" + SecurityElement.Escape(AllowedPrivileges.First()) + @"' />";
                            }
                            else
                            {
                                PrivilegeFilter += @"<condition attribute='name' operator='in' ><value>" + string.Join(@"</value><value>", AllowedPrivileges.Select(val => SecurityElement.Escape(val))) + @"</value></condition>";
                            }
                        }
                        PrivilegeFilter += @"</filter>";
                    }
                    PrivilegeFilter += @"</filter>";
                }
                PrivilegeFilter += @"</link-entity>";
                return PrivilegeFilter;
            }
        }

        /// <summary>
        /// Serializes these rules with the shared serializer, encrypts the JSON with the default
        /// key and uploads it through ABSRestManager as config_managed_rules{inOrgName}.json, the
        /// same name pattern as JSONConfig. The text PutBlob writes to sRequest is returned. If
        /// such a file is later downloaded and decrypts, its WhitelistRoles GUIDs are kept.
        /// </summary>
        public string SaveAndPublishCustomJSON(string inOrgName, Uri inSasUri)
        {
            MemoryStream jsonMem = new MemoryStream();
            roSerializer.WriteObject(jsonMem, this);
            string sJson = Encoding.UTF8.GetString(jsonMem.ToArray());
            sJson = LicenseCryptography.EncryptData(sJson);
            ABSRestManager absMan = new ABSRestManager(inSasUri);
            string sRequest = string.Empty;
            absMan.PutBlob($"config_managed_rules{inOrgName}.json", new MemoryStream(Encoding.UTF8.GetBytes(sJson)), out sRequest);
            return sRequest;
        }       

        /// <summary>
        /// Which layer produced a rules object: Static for the built-in defaults alone, Online for
        /// a downloaded general file, SpecificOnline once an organisation-specific file was
        /// applied.
        /// </summary>
        public enum eSource
        {
            Static,
            Online,
            SpecificOnline,
        }
    }
}
