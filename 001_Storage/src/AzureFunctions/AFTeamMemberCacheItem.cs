/*
 * Turns a cached team-member record (creation time, grace timestamp, SKU licence counts and a user
 * list) into a compact string form and back. Saving runs the shared data-contract serializer, zips
 * the XML in memory, Base64-encodes the zip and passes that text through
 * LicenseCryptography.EncryptData. Loading reverses the same steps: decrypt, Base64-decode, unzip,
 * deserialize. Load also keeps its exact input in Base64Cipher so callers can reuse the stored
 * form.
 */
using Storage.CrmDataProvider.Compression;
using Storage.CrmDataProvider.Licensing;
using Storage.MSGraphAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

// ReSharper disable InconsistentNaming

namespace AzureFunctions
{
/// <summary>
/// IsReference = true makes the serializer keep object identity, so an object reached twice in the
/// graph is written once and referenced.
/// </summary>
[DataContract(IsReference = true)]
    public class AFTeamMemberCacheItem
    {
        /// <summary>
        /// The initializer runs only for objects built with new; DataContractSerializer does not
        /// run it on Load, so loaded items carry the stored value.
        /// </summary>
        [DataMember] public DateTime CreatedOn { get; internal set; } = DateTime.Now;
        /// <summary>
        /// DateTime.MinValue stands for "no grace timestamp set".
        /// </summary>
        [DataMember] public DateTime GraceTimeStamp { get; internal set; } = DateTime.MinValue;

        /// <summary>
        /// Starts with both counts at zero, so a new item never has a null SkuLicense.
        /// </summary>
        [DataMember]
        public SkuLicense SkuLicense { get; internal set; } = new SkuLicense()
        { OtherLicenseCount = 0, TeamLicenseCount = 0 };

        /// <summary>
        /// Built once for the type and shared by every Save and Load call.
        /// </summary>
        private static readonly DataContractSerializer _dcs = new DataContractSerializer(typeof(AFTeamMemberCacheItem));
        /// <summary>
        /// Stored under the element name "_aadUPNs", so the property can be renamed without
        /// breaking existing data as long as Name stays.
        /// </summary>
        [DataMember(Name = "_aadUPNs")] internal List<User> AadUsers { get; set; }

        /// <summary>
        /// Has no DataMember, so it is never serialized; only Load sets it.
        /// </summary>
        public string Base64Cipher { get; set; }
        public string Save()
        {
            // Calls SaveMS with encryption on, then Base64-encodes the UTF-8 bytes of the
            // encrypted text, which adds one more Base64 layer than Load(string) removes.
            var result = Convert.ToBase64String(SaveMS().ToArray());
            return result;
        }

        /// <summary>
        /// Returns a stream holding the UTF-8 bytes of the encrypted text; with encrypt set to
        /// false no result stream is built and null is returned.
        /// </summary>
        public MemoryStream SaveMS(bool encrypt = true)
        {
            using (var outData = new MemoryStream())
            {
                try
                {
                    _dcs.WriteObject(outData, this);
                    if (outData.CanSeek)
                    {
                        // Rewinds after writing so the zip step reads the serialized bytes from
                        // the start.
                        outData.Seek(0, SeekOrigin.Begin);
                    }
                    // Packs the serialized bytes as a single zip entry whose name comes from a
                    // resource string.
                    var ms = ZipInMemory.Zip(outData, StringResources.GetString(-1797609866), CompressionLevel.Optimal);
                    if (ms.CanSeek)
                    {
                        ms.Seek(0, SeekOrigin.Begin);
                    }

                    MemoryStream result = null;
                    if (encrypt)
                    {
                        // The zip bytes are turned into Base64 text because EncryptData works on
                        // strings.
                        var outStr = Convert.ToBase64String(ms.ToArray());
                        outStr = LicenseCryptography.EncryptData(outStr);
                        result = new MemoryStream(Encoding.UTF8.GetBytes(outStr));
                        if (result.CanSeek)
                        {
                            result.Seek(0, SeekOrigin.Begin);
                        }
                    }

                    return result;
                }
                finally
                {
                    outData.Dispose();
                }
            }
        }

        public static AFTeamMemberCacheItem Load(MemoryStream inData, bool encrypted = true)
        {
            // Expects the stream to contain the UTF-8 encrypted text exactly as SaveMS writes it.
            return Load(Encoding.UTF8.GetString(inData.ToArray()), encrypted);
        }

        public static AFTeamMemberCacheItem Load(string inData, bool encrypted = true)
        {
            MemoryStream msDecrypted = null;

            if (encrypted)
            {
                // Encrypted input is decrypted first; either way the resulting text must be Base64
                // of the zip bytes, or FromBase64String throws.
                msDecrypted = new MemoryStream(Convert.FromBase64String(LicenseCryptography.DecryptData(inData)));
            }
            else
            {
                msDecrypted = new MemoryStream(Convert.FromBase64String(inData));
            }

            var unzippedData
                = new MemoryStream(ZipInMemory.Unzip(msDecrypted).First().Value);
            if (unzippedData.CanSeek)
            {
                unzippedData.Seek(0, SeekOrigin.Begin);
            }

            var result = (AFTeamMemberCacheItem) _dcs.ReadObject(unzippedData);
            // Stores the input as received, which is still encrypted when encrypted is true.
            result.Base64Cipher = inData;
            return result;
        }
    }
}
