/*
 * Collects the logical names of the licensed-user record's attributes as const strings in a nested
 * class, so callers can name columns and query fields by symbol rather than by literal text.
 */
namespace Storage.CrmDataProvider.Licensing
{
    /// <summary>
    /// The licensed-user record; the licence report names its columns after these attributes.
    /// </summary>
    public static class ALVORIA_LicensedUser
    {
        public static class Attributes
        {
            public const string alvoria_fullname = "alvoria_fullname";
            public const string alvoria_userprincipalname = "alvoria_userprincipalname";
            public const string alvoria_roles = "alvoria_roles";
            /// <summary>
            /// Each constant's value is its own name; createdon is the only one without the
            /// alvoria_ prefix.
            /// </summary>
            public const string createdon = "createdon";
            public const string alvoria_unlicensedreason = "alvoria_unlicensedreason";
            public const string alvoria_licensesource = "alvoria_licensesource";
            public const string alvoria_licensesourceid = "alvoria_licensesourceid";
        }
    }
}
