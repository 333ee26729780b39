/*
 * Defines two JSON data contracts for licensing. LicenseRequiredInformation describes what a check
 * needs: license counts, business unit, organization, allowed devices and users, and application
 * timestamps. LicenseResult carries what was granted, with state, type, access and expiry flags,
 * and holds a LicenseRequiredInformation inside it. No DateTime is serialized directly; each is
 * paired with a private long property that writes UTC ticks under the public name and rebuilds a
 * UTC DateTime when read. One static serializer handles both parsing from a string and writing
 * JSON text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Storage.CrmDataProvider.Licensing
{
    [System.Serializable]
    [DataContract]
    public sealed class LicenseRequiredInformation
    {
        public enum eLicenseSource
        {
            CRM,
            Azure
        }

        /// <summary>
        /// Required counts default to int.MaxValue, the directory timestamp to the earliest
        /// DateTime and the build timestamp to the latest. IsPerUserLicense defaults to null, so
        /// "not yet known" stays distinct from false. DataContractJsonSerializer does not run
        /// constructors when it reads, so these defaults hold only for instances created with new.
        /// A parsed instance keeps type defaults for any member missing from the JSON.
        /// </summary>
        public LicenseRequiredInformation()
        {
            RequiredPerDeviceLicences = int.MaxValue;
            RequiredPerUserLicences = int.MaxValue;
            RequiredPerSiteLicences = int.MaxValue;
            // Both business-unit defaults come from resource lookups by numeric id, not from
            // literals.
            RequiredLicensedBU = StringResources.GetString(-1797612652);
            RequiredOrganizationID = Guid.Empty.ToString();
            RequiredLicensedBUFriendlyName = StringResources.GetString(-1797612659);
            ApplicationDirectoryTS = DateTime.MinValue;
            ApplicationBuildTS = DateTime.MaxValue;
            CrmIsOffline = false;
            IsPerUserLicense = null;
            LicenseSource = eLicenseSource.CRM;
            IsInvalid = false;
            PerUserLicenseFieldSchemaName = null;
        }

        /// <summary>
        /// Built once per type and shared by the explicit cast and ToJsonStringUTF8, so both use
        /// the same contract.
        /// </summary>
        static System.Runtime.Serialization.Json.DataContractJsonSerializer jsonSerializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(LicenseRequiredInformation));
        public static explicit operator LicenseRequiredInformation(string inJson)
        {
            // The string is encoded to UTF-8 bytes and read from a memory stream. A null string
            // throws from Encoding.GetBytes before parsing starts.
            return (LicenseRequiredInformation)jsonSerializer.ReadObject(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(inJson)));
        }

        [DataMember]
        public eLicenseSource LicenseSource { get; set; }

        [DataMember]
        public int FloatingLicenses { get; set; }

        [DataMember]
        public int RequiredPerDeviceLicences { get; set; }

        [DataMember]
        public int RequiredPerUserLicences { get; set; }

        [DataMember]
        public int RequiredPerSiteLicences { get; set; }

        [DataMember]
        public int RequiredNumberOfReadOnlyLicences { get; set; }

        [DataMember]
        public int RequiredNumberOfPerUserReadOnlyLicences { get; set; }

        [DataMember]
        public string RequiredLicensedBU { get; set; }

        [DataMember]
        public string RequiredOrganizationID { get; set; }

        [DataMember]
        public string RequiredLicensedBUFriendlyName { get; set; }

        [DataMember]
        public List<string> AllowedDeviceList { get; set; }

        [DataMember]
        public string UserDeviceName { get; set; }

        [DataMember]
        public List<string> AllowedADBasedUsers { get; set; }

        [DataMember]
        public int RequiredADBasedLicences { get; set; }

        [DataMember]
        public string ADBasedUserIdentity { get; set; }

        public DateTime ApplicationDirectoryTS { get; set; }
        /// <summary>
        /// Only this private property carries DataMember, so the JSON holds a tick count rather
        /// than a date string. A Local or Unspecified value is first converted to UTC, and reading
        /// always yields Kind Utc. A round trip can therefore change the Kind of the public value.
        /// </summary>
        [DataMember(Name = "ApplicationDirectoryTS")]
        long _applicationDirectoryTS
        {
            get { return this.ApplicationDirectoryTS.ToUniversalTime().Ticks; }
            set { ApplicationDirectoryTS = new DateTime(value, DateTimeKind.Utc); }
        }
        public DateTime ApplicationBuildTS { get; set; }
        /// <summary>
        /// Same ticks scheme as ApplicationDirectoryTS.
        /// </summary>
        [DataMember(Name = "ApplicationBuildTS")]
        long _applicationBuildTS
        {
            get { return this.ApplicationBuildTS.ToUniversalTime().Ticks; }
            set { ApplicationBuildTS = new DateTime(value, DateTimeKind.Utc); }
        }

        [DataMember]
        public string LicenseKey { get; set; }
        [DataMember]
        public string ProductName { get; set; }
        [DataMember]
        public bool SubscriptionNumber { get; set; }
        [DataMember]
        public bool CurrentUserReadOnlyState { get; set; }
        [DataMember]
        public bool CurrentUserHasPerUserAccess { get; set; }
        [DataMember]
        public bool CrmIsOffline { get; set; }
        [DataMember]
        public string Message { get; set; }


        [DataMember]
        public bool? IsPerUserLicense { get; set; }
        [DataMember]
        public Version CrmVersion { get; set; }
        [DataMember]
        public bool IsInvalid { get; set; }

        [DataMember]
        public string JsonLicenseMessage { get; set; }


        /// <summary>
        /// The field nmae in the user entity table which points to the text field for per user static license definition.
        /// </summary>
        [DataMember]
        public string PerUserLicenseFieldSchemaName { get; set; }


        public string ToJsonStringUTF8()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                LicenseRequiredInformation.jsonSerializer.WriteObject(ms, this);
                // After WriteObject the stream position is at the end of the written data, so the
                // decode covers exactly the serialized bytes.
                return System.Text.Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Position);
            }
        }

        /// <summary>
        /// This property has no DataMember, so a DataContract type leaves it out of the JSON, and a
        /// parsed instance has it null.
        /// </summary>
        public PerfectCoding.IDebugDataExtensionBase IDebugDataExtensionBasePassthrough { get; set; }
    }

    [System.Serializable]
    [DataContract]
    public sealed class LicenseResult
    {
        /// <summary>
        /// Enums are written as their numbers, so these explicit values are part of the stored JSON
        /// format. Renumbering would change the meaning of data already written.
        /// </summary>
        public enum eLicenseStates
        {
            valid = 0,
            invalid = 1,
            trial = 2,
            undefined = 3,
            unreadable = 4

        }
        public enum eLicenseType
        {
            legacyLicense = 0,
            perUser = 1,
            perSite = 2,
            perSiteIgnoreReadOnly = 3,
            perDevice = 4
        }
        public enum eUserAccessStatus
        {
            legacyLicense = 0,
            accessPossible = 1,
            accessDenied = 2
        }
        public enum eUserAccessType
        {
            legacyLicense = 0,
            readOnly = 1,
            fullAccess = 2
        }
        /// <summary>
        /// A new result counts as invalid with an empty message until a caller sets a state. As
        /// with the request type, parsing skips this constructor.
        /// </summary>
        public LicenseResult()
        {
            this.LicenseState = eLicenseStates.invalid;
            this.LicenseMessage = string.Empty;
        }

        [DataMember]
        public int GrantedPerDeviceLicences { get; set; }
        [DataMember]
        public int GrantedPerUserLicences { get; set; }
        [DataMember]
        public int GrantedPerSiteLicences { get; set; }
        [DataMember]
        public int GrantedNumberOfReadOnlyLicences { get; set; }
        [DataMember]
        public int GrantedADBasedLicences { get; set; }
        [DataMember]
        public string GrantedLicensedBU { get; set; }
        [DataMember]
        public string GrantedLicensedBUFriendlyName { get; set; }
        [DataMember]
        public int GrantedLicences { get; set; }

        [DataMember]
        public int RequiredLicences { get; set; }


        /// <summary>
        /// The field initializer gives each new result its own request object. The setter accepts
        /// null, and a parsed result gets whatever the JSON holds here, possibly null.
        /// </summary>
        LicenseRequiredInformation lri = new LicenseRequiredInformation();

        [DataMember]
        public LicenseRequiredInformation LicenseRequestInfo
        {
            get { return lri; }
            set { lri = value; }
        }

        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public string ProductName { get; set; }

        [DataMember]
        public string LicenseModellDescription { get; set; }

        public DateTime LicenseExpirationDate { get; set; }
        /// <summary>
        /// Expiration is stored as UTC ticks in the same way as the timestamps above.
        /// </summary>
        [DataMember(Name = "LicenseExpirationDate")]
        long _licenseExpirationDate
        {
            get { return this.LicenseExpirationDate.ToUniversalTime().Ticks; }
            set { LicenseExpirationDate = new DateTime(value, DateTimeKind.Utc); }

        }

        public DateTime MaintainanceExpirationDate { get; set; }
        /// <summary>
        /// The maintenance date follows the same ticks scheme as the license expiration date.
        /// </summary>
        [DataMember(Name = "MaintainanceExpirationDate")]
        long _maintainanceExpirationDate
        {
            get { return this.MaintainanceExpirationDate.ToUniversalTime().Ticks; }
            set { MaintainanceExpirationDate = new DateTime(value, DateTimeKind.Utc); }
        }

        [DataMember]
        public bool LicenseExpired { get; set; }

        [DataMember]
        public bool MaintainanceExpired { get; set; }

        [DataMember]
        public bool TrialExpired { get; set; }

        [DataMember]
        public eLicenseStates LicenseState { get; set; }

        [DataMember]
        public string LicenseMessage { get; set; }

        [DataMember]
        public eLicenseType LicenseType { get; set; }

        [DataMember]
        public eUserAccessStatus UserAccessState { get; set; }

        [DataMember]
        public eUserAccessType UserAccessType { get; set; }

        [DataMember]
        public string ClientDeviceName { get; set; }

        public DateTime ApplicationDirectoryTS { get; set; }
        /// <summary>
        /// LicenseResult serializes its own copy of the application timestamps, separate from those
        /// inside LicenseRequestInfo.
        /// </summary>
        [DataMember(Name = "ApplicationDirectoryTS")]
        long _applicationDirectoryTS
        {
            get { return this.ApplicationDirectoryTS.ToUniversalTime().Ticks; }
            set { ApplicationDirectoryTS = new DateTime(value, DateTimeKind.Utc); }
        }
        public DateTime ApplicationBuildTS { get; set; }
        [DataMember(Name = "ApplicationBuildTS")]
        long _applicationBuildTS
        {
            get { return this.ApplicationBuildTS.ToUniversalTime().Ticks; }
            set { ApplicationBuildTS = new DateTime(value, DateTimeKind.Utc); }
        }

        /// <summary>
        /// Only LicenseState changes here. The message, the expiry flags and the granted counts
        /// keep their values.
        /// </summary>
        public void InvalidateLicense()
        {
            this.LicenseState = eLicenseStates.invalid;
        }
    }
}
