/*
 * Supplies the licence model that classifies SKUs and service plans. SKULicenseModelInfo is the
 * data contract that holds the model and turns it to and from JSON through two explicit casts.
 * Those casts share one DataContractJsonSerializer. RetrieveRemotePriv downloads an encrypted
 * file, decrypts it and casts the text into a model. OnlineModelInfo tries the org-specific file
 * first and then the generic one. GetDefaultModel falls back to a built-in model when both
 * downloads fail. SKULicenseModel keeps the result of one such call in a static field and exposes
 * it as DefaultModel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Storage.CrmDataProvider.Licensing;
using System.Runtime.Serialization;
using System.Net.Http;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading;


namespace Storage.MSGraphAPI
{
    /// <summary>
    /// Besides the private constructor, every member here is static, so the instance returned by
    /// Configuration carries no model data. The model itself is read through DefaultModel or
    /// GetDefaultModel.
    /// </summary>
    public class SKULicenseModel
    {
        /// <summary>
        /// The first read runs the Lazy factory, which calls the private constructor. Every later
        /// read returns that same instance.
        /// </summary>
        public static SKULicenseModel Configuration => CreateNew.Value;

        /// <summary>
        /// This returns the object computed during type initialization, so the value is fixed for
        /// the life of the process. To pick up a changed remote file or a specific org's file, call
        /// GetDefaultModel, which downloads again on each call.
        /// </summary>
        public static SKULicenseModelInfo DefaultModel => _defaultModel;

        /// <summary>
        /// This is built once, when the type is first used, and it may make network calls at that
        /// moment. The org-specific URL then becomes "SKULicenseModel.data" with no prefix.
        /// </summary>
        private static readonly SKULicenseModelInfo _defaultModel = GetDefaultModel(string.Empty);

        /// <summary>
        /// inOrgName is inserted straight into the file name with no separator. For example, "abc"
        /// gives "abcSKULicenseModel.data", so the caller must include any separator it needs. Each
        /// call makes new requests and returns a new object, whether that object was downloaded or
        /// built in.
        /// </summary>
        public static SKULicenseModelInfo GetDefaultModel(string inOrgName = "")
        {
            // A downloaded model always wins. The built-in one below is used only when both the
            // org-specific and the generic download fail.
            var remoteModel = SKULicenseModelInfo.OnlineModelInfo(inOrgName);
            // remoteModel is null only when both downloads fail or fail to decrypt or parse.
            if(remoteModel != null)
                return remoteModel;

            // Collection initializers call Add, so a repeated key in any dictionary below throws
            // ArgumentException. Because _defaultModel is a static initializer, that exception
            // would make the whole type fail to initialize, but only on a run where both downloads
            // fail. Keys are SKU id strings and values are display names. Both ReadOnlySKULicenses
            // entries and ActiveLicenseSKUID also appear as keys in KnownCommonSKULicenses.
            // CountPapalUserAsTeamMember is not set here, so it stays false.
            return new SKULicenseModelInfo()
            {
                ReadOnlySKULicenses = new Dictionary<string, string>
                {
                    { "45dc2e80-3e91-4b38-843a-16fc92d9c371", "PROJECTFORAMERICAS_DEVICE" },
                    { "cf6ccdfb-2930-4360-bde2-0f6389f99cfc", "NON-PROFIT DEVICE PLAN" }
                }, 
                ActiveLicenseSKUID = "aebfee73-e4f8-4848-8e16-5291b8bbfb36",
                ActiveLicenseSKUName = "PROJECT FOR TEAM MEMBERS",
                SingleAssignmentIgnoreSKULicenses = new Dictionary<string, string>(), 
                KnownCommonSKULicenses = new Dictionary<string, string>()
                {
                    {"f89c4dfd-6c1c-41f5-aa00-47e895b48f12", "Project Online Professional without Project for the web" },
                    {"c92e43e7-62a2-49a7-8d00-489c152ec81c", "Power Apps per app plan - Included with Office 365 E5"},
                    {"b2f4c6f7-2850-4200-8074-e1f06aafa3c3", "Project Plan 1 (for Department) (11/01/2022)"},
                    {"f90fca37-0620-4db6-a91c-f91209e82f8a", "Field Service Admin for Field Service Sandbox with Service Insights"},
                    {"f9d82259-4828-471a-a8b3-842b46e16d65", "Microsoft 365 Archiving Activation for Field Service - Licensed Capacity"},
                    {"c363871b-67ab-4552-897a-bbe6c9b4ef6e", "PROJECT P1"},
                    {"d6fe40fb-d656-405d-8830-4de86bbf294d", "PROJECT ONLINE ESSENTIALS"},
                    {"7c120347-00d9-4893-9849-af0795cc90a2", "PROJECT ONLINE PROFESSIONAL"},
                    {"55637115-3f76-4a50-de21-f0ccc6d7ee51", "PROJECT ONLINE PREMIUM"},
                    {"1f05b3b4-c3df-4ee0-971c-27f7d90a90e0", "Power Virtual Agents Base - Trial"},
                    {"edb419d6-7edc-42a2-9345-509cff30d3bf", "Power Virtual Agents Attended Bot - Trial"},
                    {"aebfee73-e4f8-4848-8e16-5291b8bbfb36", "PROJECT PLAN 5 FOR DEPARTMENTS"},
                    {"87a68d34-37a6-4b93-a1c9-ec88c44a9005", "Power Virtual Agents Base 21GB - Trial"},
                    {"f71025c9-8db8-43a4-a202-e1784ec620fa", "Power Virtual Agents Attended Bot 21GB - Trial"},
                    {"774761a9-9b36-49ad-b061-82b35a35ed24", "PROJECT PLAN 1 (for Department) (Updated 01/11/2022)"},
                    {"aca3b4af-db36-4136-bc52-569491a0c022", "PROJECT PLAN 3"},
                    {"a0f8f493-cd43-4cd9-80d0-cfd2a46d5f7c", "PROJECT PLAN 1 (for PAW)"},
                    {"b744ddc8-104d-4123-ba14-8242e6e56296", "PROJECT PLAN 5 (for PAW)"},
                    {"6ae7755e-2637-4761-a869-3567b8ad92da", "PROJECT PLAN 3 (for PAW)"},
                    {"3621fff5-0e69-4051-aac8-e62f308b6ce2", "MICROSOFT 365 ARCHIVING FOR PROJECT ONLINE - LICENSED CAPACITY"},
                    {"b5be85f0-2ea7-4e40-8765-089da6196e87", "MICROSOFT 365 ARCHIVING FOR PROJECT ONLINE - UNLIMITED CAPACITY"},
                    {"66234ad7-36f3-4fa3-9b70-3de35540d674", "Microsoft 365 Archiving - Licensed Capacity"},
                    {"b8e83cf9-7a0f-45fb-8fd4-420ae9d5cb2a", "Microsoft 365 Archiving - Unlimited Capacity"},
                    {"14ab5db5-e6c4-4b20-b4bc-13e36fd2227f", "Project Plan 5 (for Government G5)"},
                    {"776df282-9fc0-4862-99e2-70e561b9909e", "Project Plan 3 (for Government)"},
                    {"11f7f99f-2f67-4b29-ab25-e55bb26e9426", "Microsoft 365 Archiving Activation for Project Online - Licensed Capacity"},
                    {"f3cc2cd2-ebf5-4e3c-abb2-3cd59a1e0114", "Microsoft 365 Archiving Activation for Project Online - Unlimited Capacity"},
                    {"741bad91-6504-4653-b380-9cf2fc6dd6ca", "Power Virtual Agents Seeded Release Base"},
                    {"2c110c89-ce38-494d-8a30-aae0dd46a428", "Power Virtual Agents Seeded Release Attended Bot"},
                    {"d17b27af-3f49-4822-99f9-56a661538792", "PROJECT PLAN 3 (DEMO)"},
                    {"4299a0b7-0951-40a0-b853-280bb6359dfc", "PROJECT PLAN 1 (DEMO)"},
                    {"09015f9f-377f-4538-bbb0-369ba0c0fc21", "PROJECT PLAN 5 (DEMO)"},
                    {"45dc2e80-3e91-4b38-843a-16fc92d9c371", "PROJECTFORAMERICAS_DEVICE"},
                    {"cf6ccdfb-2930-4360-bde2-0f6389f99cfc", "NON-PROFIT DEVICE PLAN"},

                },
                CRMSkuNameFilter = new List<string>() { "TEST_ALVORIA_FREE", "TEST_ALVORIA_DEVICE", "FORGOTTENPARTNER" },
                CRMSkuNameWhiteList = new List<string> { "OPENASAPOPERATION_MEM5", "OPENASAPPILOT_MEM5", "OPENASAPENGAGEMENT_MEM5", "OPENASAPENGAGEMENTFARM1_MEM5", "OPENASAPNPO_MEM5" },
                KnownCRMSKUs = new List<string>
                {
                    "PROJECT_P3_DEVICE",
                    "PROJECTFORAMERICAS_DEVICE",
                    "OPEN_ASAP_PILOT_WAITLIST",
                    "PP_P1_HESCOE",
                    "PP_P3_HESCOE",
                    "PP_P5_HESCOE",
                    "PP_EARLY_WAITLIST",
                    "OPEN_ASAP_NETWORK_NPO_WAITLIST",
                    "OPENASAP_PILOT",
                    "PROJECT_P3_HESCOE",
                    "PROJECT_P1_HESCOE",
                    "TEST_ALVORIA_DEVICE",
                    "PROJECT_P5_HESCOE",
                    "PP_NETWORK_WAITLIST",
                    "OPENASAP_NETWORK_NPO",
                    "ORGANIZATIONALCHANGE_OPERATION_AITOPS1",
                    "OPENASAPPILOT_AITOPS_PPLAN3_5",
                    "OPENASAPNPO_MEM3_5"
                },

                AccumulativePowAppPerAppSKUs = new List<string>
                {
                    "PP_EARLY_WAITLIST",
                    "OPENASAP_PILOT",
                    "OPENASAP_NETWORK_NPO",
                    "OPENASAPPILOT_AITOPS_PPLAN3_5"
                },

                ServicePlansCRM = new List<string>
                {
                    "PROJECT_ESSENTIALS",
                    "PROJECT_ONLINE_SERVICE(668abd8d-942b-4b49-8141-c8db72c46c5b)",
                    "CDS_POWERAPPS_VIRAL_PER_APP",
                    "PROJECT_ONLINE_PROFESSIONAL",
                    "PROJECT_CLIENT_DESKTOP",
                    "PROJECT_O365_P3",
                    "PROJECT_MADEIRA_PREVIEW_IW",
                    "PROJECT_O365_P1",
                    "PROJECT_PREMIUM",
                    "PROJECT_MADEIRA_PREVIEW_IWprivate",
                    "PROJECT_FOR_OFFICE_365",
                    "PROJECT_ONLINE_SERVICE",
                    "PROJECT_ONLINE_DESKTOP_CLIENT",
                    "PROJECTWORKMANAGEMENT",
                    "POWERAPPS_VIRAL_PER_APP",
                    "MADEIRA_PREVIEW_IWprivate",
                    "MADEIRA_PREVIEW_IW",
                    "Dynamics_365_for_HCM_Trial",
                    "PROJECT_ESSENTIALS",
                    "24001F1B8720D25B",
                    "Dynamics_365_for_HCM_Attach",
                    "PROJECTESSENTIALS",
                    "PROJECT_ONLINE_SERVICE",
                },


                ServicePlansTM = new List<string>
                {
                    "PROJECT_ESSENTIALS(1259157c-8581-4875-bca7-2ffb18c51bda)",
                    "PROJECT_MADEIRA_PREVIEW_IW_SKU(8681dcc4-6176-4c74-a32f-e2ab870cfcca)"
                },

                ServicePlansPAPAL = new List<string>
                {
                    "CDS_PROJECT_P1",
                    "CDS_PROJECT_P3",
                    "CDS_PROJECT_P5",
                    "CDS_PROJECT_ESSENTIALS",
                    "CDS_PROJECT_ONLINE_SERVICE(668abd8d-942b-4b49-8141-c8db72c46c5b)",
                    "CDS_POWERAPPS_VIRAL_PER_APP",
                    "CDS_PROJECT_MADEIRA_PREVIEW_IW_SKU(8681dcc4-6176-4c74-a32f-e2ab870cfcca)",
                    "CDS_PROJECT_ONLINE_DESKTOP_CLIENT",
                    "CDS_PROJECT_MADEIRA_PREVIEW_IWprivate",
                    "CDS_PROJECT_CLIENT_DESKTOP",
                    "CDS_PROJECT_PREMIUM",
                    "CDS_PROJECT_MADEIRA_PREVIEW_IW",
                    "CDS_PROJECT_ESSENTIALS(1259157c-8581-4875-bca7-2ffb18c51bda)",

                    "PROJECT_P1",
                    "PROJECT_P3",
                    "PROJECT_P5",
                    "PROJECT_ESSENTIALS",
                    "PROJECT_ONLINE_SERVICE(668abd8d-942b-4b49-8141-c8db72c46c5b)",
                    "POWERAPPS_VIRAL_PER_APP",
                    "PROJECT_MADEIRA_PREVIEW_IW_SKU(8681dcc4-6176-4c74-a32f-e2ab870cfcca)",
                    "PROJECT_ONLINE_DESKTOP_CLIENT",
                    "PROJECT_MADEIRA_PREVIEW_IWprivate",
                    "PROJECT_CLIENT_DESKTOP",
                    "PROJECT_PREMIUM",
                    "PROJECT_MADEIRA_PREVIEW_IW",
                    "PROJECT_ESSENTIALS(1259157c-8581-4875-bca7-2ffb18c51bda)"
                }
            };
        }

        /// <summary>
        /// The only caller is the Lazy factory below, so no other code can create a second
        /// instance.
        /// </summary>
        private SKULicenseModel()
        {
        }
        
        /// <summary>
        /// Lazy creates the singleton once on first access. With the default mode this is
        /// thread-safe.
        /// </summary>
        private static readonly Lazy<SKULicenseModel> CreateNew = new Lazy<SKULicenseModel>(() => new SKULicenseModel());
    }

    /// <summary>
    /// All setters are internal, so code outside this assembly can only get a populated model
    /// through the built-in default or by deserialising. DataContractJsonSerializer does not run
    /// constructors or property initializers when deserialising. A member missing from the
    /// downloaded JSON is therefore null, not the empty collection shown below.
    /// </summary>
    [DataContract]
    public class SKULicenseModelInfo
    {
        /// <summary>
        /// This backing field keeps the flag. The serializer reaches it through the DataMember
        /// property, so its JSON name is CountPapalUserAsTeamMember.
        /// </summary>
        private bool _countPapalUserAsTeamMember = false;
        [DataMember]
        public string ActiveLicenseSKUID { get; internal set; }
        [DataMember]
        public string ActiveLicenseSKUName { get; internal set; }
        [DataMember]
        public bool CountPapalUserAsTeamMember 
        { 
            get { return this._countPapalUserAsTeamMember; }
            internal set { this._countPapalUserAsTeamMember = value; }
        }
        /// <summary>
        /// With its default settings, DataContractJsonSerializer writes each dictionary as a JSON
        /// array of objects with Key and Value members, not as a JSON object. The remote file has
        /// to use that same shape for these three members.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> ReadOnlySKULicenses { get; internal set; } = new Dictionary<string, string>();
        [DataMember]
        public Dictionary<string, string> SingleAssignmentIgnoreSKULicenses { get; internal set; } = new Dictionary<string, string>();
        [DataMember]
        public Dictionary<string, string> KnownCommonSKULicenses { get; internal set; } = new Dictionary<string, string>();
        [DataMember]
        public List<string> CRMSkuNameFilter { get; internal set; } = new List<string>();
        [DataMember]
        public List<string> CRMSkuNameWhiteList { get; internal set; } = new List<string>();
        [DataMember]
        public List<string> KnownCRMSKUs { get; internal set; } = new List<string>();
        [DataMember]
        public List<string> ServicePlansCRM { get; internal set; } = new List<string>();
        [DataMember]
        public List<string> ServicePlansTM { get; internal set; } = new List<string>();
        [DataMember]
        public List<string> ServicePlansPAPAL { get; internal set; } = new List<string>();
        [DataMember]
        public List<string> AccumulativePowAppPerAppSKUs { get; internal set; } = new List<string>();




        /// <summary>
        /// This cast throws on JSON that is invalid or does not fit the contract.
        /// RetrieveRemotePriv catches that inside its retry loop.
        /// </summary>
        public static explicit operator SKULicenseModelInfo(string inJson)
        {
            // Each call reads from a new MemoryStream over the UTF-8 bytes of the text. Empty text
            // makes ReadObject throw, and so does a JSON shape that does not fit the contract,
            // such as a dictionary written as a plain object.
            return (SKULicenseModelInfo)jsonSerializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(inJson)));
        }
        
        
        /// <summary>
        /// This is the reverse of the cast above. Its output uses the same member names and
        /// dictionary shape, so it can be read back by the string-to-model cast.
        /// </summary>
        public static explicit operator string(SKULicenseModelInfo inObject)
        {
            MemoryStream mStream = new MemoryStream();
            // WriteObject writes UTF-8 JSON. ToArray then copies only the bytes written, not the
            // stream's spare buffer capacity.
            jsonSerializer.WriteObject(mStream, inObject);
            return Encoding.UTF8.GetString(mStream.ToArray());
        }

        /// <summary>
        /// {0} takes the org prefix given to OnlineModelInfo. An empty prefix gives the generic
        /// file.
        /// </summary>
        private static readonly string JSONConfig = "https://licensing.example/dynamics365/{0}SKULicenseModel.data";

        /// <summary>
        /// One shared serializer serves both conversion operators.
        /// </summary>
        private static DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(SKULicenseModelInfo)); 
        /// <summary>
        /// Returns null on every failure. inMaxRetries of 0 or less makes no request at all.
        /// </summary>
        public static SKULicenseModelInfo RetrieveRemotePriv(string inCDNLink = "", int inMaxRetries = 1)
        {
            // This stays null unless one attempt both decrypts and parses. The break at the cast
            // keeps the first model that succeeds.
            SKULicenseModelInfo retVal = null;
            // The outer catch also covers a failure to build the client, which again ends in a
            // null result.
            try
            {
                // The timeout is 5000, which is taken to be milliseconds.
                var webClient = new TimeoutWebClient(5000);
                // inMaxRetries counts total attempts, not extra ones. The default of 1 gives
                // exactly one download, and 3 would allow up to three.
                for (int i = 0; i < inMaxRetries; i++)
                {
                    // A download that succeeds but fails to parse reaches the bare catch below.
                    // That catch waits 200 ms before the next attempt downloads the file again.
                    try
                    {
                        // The download holds an encrypted payload. Text that fails to decrypt is
                        // treated as no data, and because there is no break, the next attempt
                        // tries again.
                        string jsonString = System.Text.Encoding.UTF8.GetString(webClient.DownloadData(inCDNLink))?.Trim() ?? string.Empty;
                        // The text is trimmed before decryption, so leading or trailing whitespace
                        // in the file does not reach DecryptData.
                        try
                        {
                            jsonString = LicenseCryptography.DecryptData(jsonString);
                        }
                        catch
                        {
                            // Null here skips parsing. It is not the same as an empty string.
                            jsonString = null; 
                        }

                        // Only a failed decryption sets null. Decrypted text that is empty still
                        // goes to the cast, which throws, and the generic catch handles that
                        // throw.
                        if(jsonString != null)
                        {
                            // This calls the explicit string-to-model operator defined above.
                            retVal = (SKULicenseModelInfo)jsonString;
                            break;
                        }
                    }
                    catch(System.Net.WebException netEX)
                    {
                        // resp is null for failures that produced no HTTP response, such as a
                        // timeout or a name-resolution error.
                        var resp = netEX.Response as HttpWebResponse;
                        // A 404 stops the retries, because the file does not exist. Other web
                        // errors, including ones with no response, go on to the next attempt
                        // without a pause.
                        if ((resp == null ? 400 : (int)resp.StatusCode) == 404) 
                            break;
                    }
                    catch { Thread.Sleep(200); }
                }
                
            }
            catch { }
            // Success and every kind of failure both end here. Callers see null and cannot tell a
            // missing file from a network, decryption or parse error.
            return retVal;
        }



        /// <summary>
        /// Each RetrieveRemotePriv call uses the default single attempt, so one call here makes at
        /// most two downloads. Because DefaultModel calls this during type initialization, the
        /// first use of SKULicenseModel can block for both request timeouts.
        /// </summary>
        public static SKULicenseModelInfo OnlineModelInfo(string inOrgName)
        {
            // The org-specific file is tried first, then the generic one. With inOrgName empty,
            // both URLs are the same, so the same file is fetched twice.
            return RetrieveRemotePriv(string.Format(JSONConfig, inOrgName)) ?? RetrieveRemotePriv(string.Format(JSONConfig, string.Empty));
        }
    }
}
