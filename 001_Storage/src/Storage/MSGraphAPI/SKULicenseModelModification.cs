namespace Storage.MSGraphAPI
{
    using System.Collections.Generic;

    /// <summary>
    /// Static helpers that merge SKU and service-plan settings into a SKULicenseModelInfo. Keys are
    /// lowercased before the check and the add, so entries differing only in case count once, and
    /// every method returns how many entries were actually new.
    /// </summary>
    public class SKULicenseModelModification
    {
        /// <summary>
        /// Input is a ';'-separated list of "id|name" entries, e.g. "abc|Plan A;def" adds two
        /// team-member SKUs, the second named by a resource prefix plus "def". Empty segments are
        /// skipped and a null string throws before the loop.
        /// </summary>
        public static int ParseSKUString(string inSKuInfo, SKULicenseModelInfo Default)
        {
            int added = 0;

            foreach (string sku in inSKuInfo.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {

                    // A segment made only of '|' splits to nothing, so parts[0] throws and the
                    // catch below skips just that entry.
                    var parts = sku.Split(new char[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries);
                    string skuid = parts[0];
                    string skuname = StringResources.GetString(-1797634324) + skuid;
                    // A third or later '|' field is ignored; only the name in the second field
                    // replaces the default.
                    if (parts.Length > 1)
                    {
                        skuname = parts[1];
                    }
                    // A duplicate id adds nothing and counts 0, so the total can be lower than the
                    // number of segments.
                    added += AddTeamMemberSKUInfoToDefault(skuid, skuname, Default);
                }
                catch { }
            }

            return added;
        }

        /// <summary>
        /// add TeamMember SKU Info 
        /// returns the number of items added
        /// </summary>
        /// <param name="inSKUId"></param>
        /// <param name="inSKUName"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        public static int AddTeamMemberSKUInfoToDefault(string inSKUId, string inSKUName, SKULicenseModelInfo Default)
            => AddTeamMemberSKUInfoToDefault(new Dictionary<string, string> { {inSKUId,inSKUName } }, Default);


        /// <summary>
        /// add TeamMember SKU Info 
        /// returns the number of items added
        /// </summary>
        /// <param name="inSkuInfo"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        public static int AddTeamMemberSKUInfoToDefault(Dictionary<string, string> inSkuInfo, SKULicenseModelInfo Default)
        {

            // A null dictionary counts as nothing added; a null Default is not checked and throws
            // on first use.
            if (inSkuInfo == null) { return 0; }

            int added = 0;

            foreach (System.Collections.Generic.KeyValuePair<string, string> sku in inSkuInfo)
            {
                // The lowercased key is what is stored, so later lookups must lowercase too or
                // miss entries that were given in upper case.
                if (!Default.ReadOnlySKULicenses.ContainsKey(sku.Key.ToLower()))
                {
                    Default.ReadOnlySKULicenses.Add(sku.Key.ToLower(), sku.Value);
                    added++;
                }
            }

            return added;
        }


        /// <summary>
        /// add SingleAssignmentIgnore SKULicense 
        /// returns the number of items added
        /// </summary>
        /// <param name="inSKUId"></param>
        /// <param name="inSKUName"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        public static int AddSingleAssignmentIgnoreSKULicensesToDefault(string inSKUId, string inSKUName, SKULicenseModelInfo Default)
            => AddSingleAssignmentIgnoreSKULicensesToDefault(new Dictionary<string, string> { { inSKUId, inSKUName } }, Default);

        /// <summary>
        /// add SingleAssignmentIgnore SKULicense 
        /// returns the number of items added
        /// </summary>
        /// <param name="inSkuInfo"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        public static int AddSingleAssignmentIgnoreSKULicensesToDefault(Dictionary<string, string> inSkuInfo, SKULicenseModelInfo Default)
        {

            // Same merge rule as the team-member version: null input adds nothing and existing
            // keys keep their first name.
            if (inSkuInfo == null) { return 0; }

            int added = 0;

            foreach (System.Collections.Generic.KeyValuePair<string, string> sku in inSkuInfo)
            {
                if (!Default.SingleAssignmentIgnoreSKULicenses.ContainsKey(sku.Key.ToLower()))
                {
                    Default.SingleAssignmentIgnoreSKULicenses.Add(sku.Key.ToLower(), sku.Value);
                    added++;
                }
            }

            return added;

        }

        /// <summary>
        /// add KnownCommonSKULicense 
        /// returns the number of items added
        /// </summary>
        /// <param name="inSKUId"></param>
        /// <param name="inSKUName"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        public static int AddKnownCommonSKULicensesToDefault(string inSKUId, string inSKUName, SKULicenseModelInfo Default)
       => AddKnownCommonSKULicensesToDefault(new Dictionary<string, string> { { inSKUId, inSKUName } }, Default);

        /// <summary>
        /// add KnownCommonSKULicense 
        /// returns the number of items added
        /// </summary>
        /// <param name="inSkuInfo"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        public static int AddKnownCommonSKULicensesToDefault(Dictionary<string, string> inSkuInfo, SKULicenseModelInfo Default)
        {

            // First name wins: a later call with an existing id but a different name leaves the
            // stored name unchanged.
            if (inSkuInfo == null) { return 0; }

            int added = 0;

            foreach (System.Collections.Generic.KeyValuePair<string, string> sku in inSkuInfo)
            {
                if (!Default.KnownCommonSKULicenses.ContainsKey(sku.Key.ToLower()))
                {
                    Default.KnownCommonSKULicenses.Add(sku.Key.ToLower(), sku.Value);
                    added++;
                }
            }

            return added;

        }

        /// <summary>
        /// add Item to SKU Name Filter, add CRM onl SKU's
        /// returns the number of items added
        /// </summary>
        /// <param name="inSkuInfo"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        public static int AddCRMSkuNameFilterToDefault(List<string> inSkuInfo, SKULicenseModelInfo Default)
        {

            // List entries are lowercased before the duplicate check, so "CRM" and "crm" add only
            // once; a null entry in the list throws.
            if (inSkuInfo == null) { return 0; }

            int added = 0;

            foreach (string sku in inSkuInfo)
            {
                if (!Default.CRMSkuNameFilter.Contains(sku.ToLower()))
                {
                    Default.CRMSkuNameFilter.Add(sku.ToLower());
                    added++;
                }
            }

            return added;

        }

        /// <summary>
        /// add Item to the known CRM SKU's
        /// returns the number of items added
        /// </summary>
        /// <param name="inSkuInfo"></param>
        /// <param name="Default"></param>
        /// <returns></returns>
        public static int AddKnownCRMSKUsToDefault(List<string> inSkuInfo, SKULicenseModelInfo Default)
        {
            // Same rule as the name filter: null list returns 0, and duplicates after lowercasing
            // are skipped.
            if (inSkuInfo == null) { return 0; }

            int added = 0;

            foreach (string sku in inSkuInfo)
            {
                if (!Default.KnownCRMSKUs.Contains(sku.ToLower()))
                {
                    Default.KnownCRMSKUs.Add(sku.ToLower());
                    added++;
                }
            }

            return added;
        }

        public static int AddAccumulativePowAppPerAppSKUs(List<string> inSkuInfo, SKULicenseModelInfo Default)
        {

            // Same merge rule for the per-app SKU list: null input gives 0 and lowercased
            // duplicates are not added.
            if (inSkuInfo == null) { return 0; }

            int added = 0;

            foreach (string sku in inSkuInfo)
            {
                if (!Default.AccumulativePowAppPerAppSKUs.Contains(sku.ToLower()))
                {
                    Default.AccumulativePowAppPerAppSKUs.Add(sku.ToLower());
                    added++;
                }
            }

            return added;

        }

        /// <summary>
        /// Once set true the setting stays true; a later false never switches it back off.
        /// </summary>
        public static void AddCountPapalUserAsTeamMemberSetting(bool inCountPapalUserAsTeamMember, SKULicenseModelInfo Default)
        {
            if (!Default.CountPapalUserAsTeamMember)
            {
                Default.CountPapalUserAsTeamMember = inCountPapalUserAsTeamMember;
            }
        }

    }
}
