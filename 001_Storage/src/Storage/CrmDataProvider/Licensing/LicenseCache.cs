/*
 * Defines license cache entries that round-trip as JSON through DataContractJsonSerializer: a base
 * LicenseCacheEntry and two subclasses that fix a product id and register setting names. Each type
 * supplies its own serializer through the virtual Serializer property, so the concrete contract is
 * written. The base string cast reads TypeName to re-dispatch to LicenseCacheEntryAutoMerge.
 * ReadSettings fills SettingsKeys for the registered names through a reader the caller supplies.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Storage.CrmDataProvider.Licensing;

namespace Storage.CrmDataProvider.Licensing
{
    /// <summary>
    /// Base entry; entries built in code start with SubscriptionNumber -1 and BuildNumber
    /// "internal".
    /// </summary>
    [DataContract]
    public class LicenseCacheEntry
    {
        [DataMember]
        public int SubscriptionNumber { get; set; } = -1;
        [DataMember]
        public string BuildNumber { get; set; } = "internal";
        /// <summary>
        /// Case-insensitive for entries built in code; a dictionary created by deserialization is
        /// built by the serializer and does not get this comparer.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> SettingsKeys { get; protected set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Records the runtime type name so the string cast can later tell which subclass produced
        /// the JSON.
        /// </summary>
        public LicenseCacheEntry(int inAzureProductId)
        {
            AzureProductId = inAzureProductId;
            TypeName = GetType().Name;
        }

        private static DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(LicenseCacheEntry));
        /// <summary>
        /// Shared by every entry type. Each subclass constructor appends its names on every
        /// construction, so the list collects duplicates and the names of all subclasses created so
        /// far.
        /// </summary>
        protected static List<string> CollectSettingsFields = new List<string> { };

        /// <summary>
        /// Reads the JSON as the base contract first. When TypeName names
        /// LicenseCacheEntryAutoMerge, the text is parsed again with that subclass's cast; any
        /// other TypeName comes back as the base type.
        /// </summary>
        public static explicit operator LicenseCacheEntry(string inJson)
        {
            LicenseCacheEntry oEntry = null;
            oEntry = (LicenseCacheEntry)jsonSerializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(inJson)));
            if (oEntry.TypeName == typeof(LicenseCacheEntryAutoMerge).Name)
            {
                return (LicenseCacheEntryAutoMerge)inJson;
            }
            return oEntry;
        }

        /// <summary>
        /// Overridden by each subclass so ToJsonStreamUTF8 and ToJsonStringUTF8 write with a
        /// serializer bound to the concrete type.
        /// </summary>
        protected virtual DataContractJsonSerializer Serializer
        {
            get
            {
                return jsonSerializer;
            }
        }

        [DataMember]
        protected string TypeName { get; set; }

        [DataMember]
        public LicenseResult LicenseResult { set; get; }
        /// <summary>
        /// Not a data member: the constructor sets it but the JSON does not carry it, so
        /// deserialized entries hold 0.
        /// </summary>
        public int AzureProductId { set; get; }
        /// <summary>
        /// Calls settingsReader once per registered name not yet in SettingsKeys. Names already
        /// present, including duplicates in CollectSettingsFields, are skipped, so Add never meets
        /// an existing key.
        /// </summary>
        public void ReadSettings(Func<string, string> settingsReader)
        {
            foreach (string sSetting in CollectSettingsFields)
            {
                if (!SettingsKeys.ContainsKey(sSetting))
                {
                    SettingsKeys.Add(sSetting, settingsReader(sSetting));
                }
            }
        }
        /// <summary>
        /// Returns the serialized entry rewound to position 0 for reading; the caller owns and
        /// disposes the stream.
        /// </summary>
        public MemoryStream ToJsonStreamUTF8()
        {
            MemoryStream jsonMS = new MemoryStream();
            Serializer.WriteObject(jsonMS, this);
            string dbg = Encoding.UTF8.GetString(jsonMS.ToArray(), 0, (int)jsonMS.Position);
            jsonMS.Seek(0, SeekOrigin.Begin);
            return jsonMS;
        }
        public string ToJsonStringUTF8()
        {
            string json = string.Empty;
            using (MemoryStream jsonMS = new MemoryStream())
            {
                Serializer.WriteObject(jsonMS, this);
                // After WriteObject the position equals the written length, so the whole JSON is
                // decoded.
                json = Encoding.UTF8.GetString(jsonMS.ToArray(), 0, (int)jsonMS.Position);
            }
            return json;
        }
    }

    [DataContract]
    public class LicenseCacheEntryAttachmentExtractor : LicenseCacheEntry
    {
        /// <summary>
        /// Passes the fixed product id 13 to the base and registers "mappingtable" and
        /// "custom_filtering" for ReadSettings.
        /// </summary>
        public LicenseCacheEntryAttachmentExtractor() : base(13)
        {
            LicenseCacheEntry.CollectSettingsFields.Add("mappingtable");
            LicenseCacheEntry.CollectSettingsFields.Add("custom_filtering");
        }

        private static readonly DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(LicenseCacheEntryAttachmentExtractor));
        protected override DataContractJsonSerializer Serializer
        {
            get
            {
                return jsonSerializer;
            }
        }

        public static explicit operator LicenseCacheEntryAttachmentExtractor(string inJson)
        {
            return (LicenseCacheEntryAttachmentExtractor)jsonSerializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(inJson)));
        }
    }

    [DataContract]
    public class LicenseCacheEntryAutoMerge : LicenseCacheEntry
    {
        /// <summary>
        /// Fixed product id 5. "mappingtable" is registered here as well, so creating both
        /// subclasses lists it twice.
        /// </summary>
        public LicenseCacheEntryAutoMerge() : base(5)
        {
            LicenseCacheEntry.CollectSettingsFields.Add("template_identifier");
            LicenseCacheEntry.CollectSettingsFields.Add("mappingtable");
        }

        private static readonly DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(LicenseCacheEntryAutoMerge));
        protected override DataContractJsonSerializer Serializer
        {
            get
            {
                return jsonSerializer;
            }
        }

        public static explicit operator LicenseCacheEntryAutoMerge(string inJson)
        {
            return (LicenseCacheEntryAutoMerge)jsonSerializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(inJson)));
        }
    }
}
