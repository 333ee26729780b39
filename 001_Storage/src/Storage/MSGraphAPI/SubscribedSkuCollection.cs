/*
 * Turns a JSON list of subscribed SKUs into objects through an explicit string cast: the JSON
 * "value" array becomes Items, and each SubscribedSku holds its ServicePlan entries. After
 * reading, the cast points every plan's ParentSKU back at the SKU that holds it, so code given a
 * single plan can reach that SKU. SkuLicense is a separate pair of counters for team-member
 * licenses and other licenses.
 */
namespace Storage.MSGraphAPI {
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    public class ServicePlan
    {
        [DataMember]
        public string servicePlanId { get; set; }
        [DataMember]
        public string servicePlanName { get; set; }
        [DataMember]
        public string provisioningStatus { get; set; }
        [DataMember]
        public string appliesTo { get; set; }
        public string Reason { get; set; }

        public SubscribedSku ParentSKU { get; set;  }

    }

    [DataContract]
    public class SkuLicense
    {
        [DataMember]
        public int TeamLicenseCount { get; set; }
        [DataMember]
        public int OtherLicenseCount { get; set; }
    }

    public class SubscribedSku {
        [DataMember]
        public string capabilityStatus { get; set; }
        [DataMember]
        public int consumedUnits { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public PrepaidUnits prepaidUnits { get; set; }
        [DataMember]
        public List<ServicePlan> servicePlans { get; set; }
        [DataMember]
        public string skuId { get; set; }
        [DataMember]
        public string skuPartNumber { get; set; }
        [DataMember]
        public string appliesTo { get; set; }

        /// <summary>
        /// This must run after deserialization because ParentSKU is not read from JSON. It requires
        /// servicePlans to be non-null.
        /// </summary>
        internal void LinkServicePlanParents()
        {
            foreach(var sp in servicePlans)
            {
                sp.ParentSKU = this;
            }
        }

        /// <summary>
        /// Formats as "skuId | consumedUnits | Enabled:x, Warning:y". If prepaidUnits is null, both
        /// x and y come out empty.
        /// </summary>
        public override string ToString() => $"{skuId} | {consumedUnits} | Enabled:{prepaidUnits?.enabled}, Warning:{prepaidUnits?.warning}";

    }

    [DataContract]
    public class SubscribedSkuCollection
    {
        /// <summary>
        /// A single serializer instance is shared by every cast.
        /// </summary>
        static System.Runtime.Serialization.Json.DataContractJsonSerializer roSerializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(SubscribedSkuCollection));

        public static explicit operator SubscribedSkuCollection(string inJson)
        {
            SubscribedSkuCollection ssc = null;
            // The string is encoded as UTF-8 before it is read. Items must be present, because the
            // loop below walks it.
            ssc = (SubscribedSkuCollection)roSerializer.ReadObject(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(inJson)));

            foreach(var sku in ssc.Items)
            {
                sku.LinkServicePlanParents();
            }

            return ssc;
        }

        /// <summary>
        /// The Name values map JSON keys that cannot be C# identifiers.
        /// </summary>
        [DataMember(Name = "@odata.context")]
        public string odatacontext { get; set; }
        [DataMember(Name = "value")]
        public List<SubscribedSku> Items {get;set;}

    }
}
