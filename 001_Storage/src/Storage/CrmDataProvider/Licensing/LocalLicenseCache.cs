/*
 * Caches the organisation's team member count with the UTC time it was last set, and converts the
 * cache to and from an encrypted string. Setting TeamMemberCount restamps TeamMemberCountCreated,
 * and Expired compares that stamp with LicenseHelperDotNet.LocalTeamMemberCacheTimeout. Save
 * writes JSON, Base64-encodes it, then encrypts it. Load reverses those steps, so it expects a
 * string produced by Save.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Storage.CrmDataProvider.Licensing
{
    [DataContract]
    public class LocalLicenseCache
    {
        private int _teamMemberCount;

        /// <summary>
        ///     The number of non-disabled users within the Organization.
        /// </summary>
        [DataMember]
        public int TeamMemberCount
        {
            get => _teamMemberCount;
            set
            {
                _teamMemberCount = value;
                TeamMemberCountCreated = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Members without an Order are read in alphabetical order, so this stored time is read
        /// after TeamMemberCount and replaces the stamp that setter just made.
        /// </summary>
        [DataMember]
#pragma warning disable CA1805 // Do not initialize unnecessarily
        public DateTime TeamMemberCountCreated { get; set; } = DateTime.MinValue;
#pragma warning restore CA1805 // Do not initialize unnecessarily

        /// <summary>
        /// A count set at 10:00 with a timeout of 24 expires at 10:00 the next day; a cache whose
        /// count was never set keeps MinValue and is already expired.
        /// </summary>
        public bool Expired => TeamMemberCountCreated
            .AddHours(LicenseHelperDotNet.LocalTeamMemberCacheTimeout) <= DateTime.UtcNow;

        private static readonly DataContractJsonSerializer roSerializer =
            new DataContractJsonSerializer(typeof(LocalLicenseCache));

        /// <summary>
        /// Reads plain JSON with no decryption or Base64 step, unlike Load.
        /// </summary>
        public static explicit operator LocalLicenseCache(string inJson)
        {
            var roMemory =
                new MemoryStream(Encoding.UTF8.GetBytes(inJson));
            return (LocalLicenseCache)roSerializer.ReadObject(roMemory);
        }

        public static LocalLicenseCache Load(string inCipher)
        {
            var jsonData = Convert.FromBase64String(LicenseCryptography.DecryptData(inCipher));
            return (LocalLicenseCache)roSerializer.ReadObject(new MemoryStream(jsonData));
        }

        public string Save()
        {
            var roMemory = new MemoryStream();
            roSerializer.WriteObject(roMemory, this);
            if (roMemory.CanSeek) roMemory.Seek(0, SeekOrigin.Begin);
            return LicenseCryptography.EncryptData(Convert.ToBase64String(roMemory.ToArray()));
        }
    }
}
