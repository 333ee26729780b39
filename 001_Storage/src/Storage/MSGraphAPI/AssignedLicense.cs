/*
 * Models license entries and a collection of them, read from a JSON payload through the
 * collection's explicit string cast, which fills Licenses from the "value" array. Each license
 * also keeps an in-memory flag set that is outside the data contract and is changed only through
 * SetType.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;


namespace Storage.MSGraphAPI
{
    [DataContract]
    public class AssignedLicense
    {
        [DataMember]
        public List<string> disabledPlans { get; set; } = new List<string>();

        /// <summary>
        /// Starts at ALUndefined, which is the bit 0x01 and not zero, so it stays set alongside
        /// later flags until a caller clears it.
        /// </summary>
        private eLicTypes _licType = eLicTypes.ALUndefined;

        [Flags]
        public enum eLicTypes
        {
            ALUndefined = 0x01,
            ALCrmLicense = 0x02,
            ALNameFilterMatch = 0x04,
            ALNameWhiteListed = 0x08,
            ALPowerAppLic = 0x10,
            ALTeamMember=0x20,
            ALTeamMemberWhitelisted=0x40,
            ALIgnored=0x80
        }

        public AssignedLicense() { }

        /// <summary>
        /// Has no DataMember attribute, so the serializer neither reads nor writes it.
        /// </summary>
        public string ExtReason { get; set;}
        public string ExtReason__Deprecated
        {
            get
            {
                return string.Empty;
            }
         }

        /// <summary>
        /// Clears clearFlags first, then ORs in addFlag, and returns the result. Example: from
        /// 0x01, SetType(ALCrmLicense) skips clearing because clearFlags equals the default, giving
        /// 0x03. SetType(ALIgnored, ALUndefined | ALCrmLicense) then clears 0x03 and sets 0x80.
        /// </summary>
        public eLicTypes SetType(eLicTypes addFlag, eLicTypes clearFlags = eLicTypes.ALUndefined)
        {
            if(clearFlags != eLicTypes.ALUndefined)
                _licType &= ~clearFlags;

            _licType |= addFlag;
            return _licType;
        }

        [DataMember]
        public string id { get; set; }
        [DataMember]
        public List<ServicePlan> servicePlans { get; set; }
        [DataMember]
        public string skuId {get; set;}
        [DataMember]
        public string skuPartNumber { get; set; }
        [DataMember]
        public string Reason { get; set; }
    }

    [DataContract]
    public class AssignedLicenseCollection
    {
        public AssignedLicenseCollection() { }

        [DataMember(Name = "@odata.context")]
        public string odatacontext { get; set; }
        [DataMember(Name = "value")]
        public List<AssignedLicense> Licenses { get; set; }

        /// <summary>
        /// One static serializer is built once and shared by every cast.
        /// </summary>
        private static DataContractJsonSerializer roSerializer = new DataContractJsonSerializer(typeof(AssignedLicenseCollection));

        public static explicit operator AssignedLicenseCollection(string inJson)
        {
            return (AssignedLicenseCollection)roSerializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(inJson)));
        }
    }
}
