/*
 * Converts name strings into enum values: one maps a license name to product display name text,
 * the other parses free text into eProduct. Neither lets a bad name throw to the caller.
 */
namespace Storage.Plugins.CheckLicense
{
    #region Using
    using Storage.CrmDataProvider.Titan.Settings;
    using System;
    #endregion

    public static class ProductHelper
    {
        public static String GetProductDisplayNameFromLicenseName(String inLicenseInfoName)
        {
            try
            {
                if (String.IsNullOrEmpty(inLicenseInfoName)) { return String.Empty; }

                // Parsing is case-sensitive here. An unknown name throws, and the catch turns that
                // into String.Empty.
                var tmpLicenseName = (eLicenseNames)Enum.Parse(typeof(eLicenseNames), inLicenseInfoName);

                // The cast keeps the underlying number, so the two enums line up by value. A
                // number with no eProductDisplayName member prints as digits.
                var tmpResult = (eProductDisplayName)tmpLicenseName;

                return tmpResult.ToString();
            }
            catch
            {
                return String.Empty;
            }
        }

        public static eProduct GetProductNameOfStringProductName(String inProductName)
        {
            var tmpResult = eProduct.Undefined;

            if (!String.IsNullOrWhiteSpace(inProductName))
            {
                inProductName = inProductName.Trim();

                // The match ignores case and uses the trimmed text. Numeric text also parses, and
                // on failure tmpResult takes the enum's default value.
                Enum.TryParse<eProduct>(inProductName, true, out tmpResult);

                if (tmpResult == eProduct.Undefined)
                {
                    if (eProduct.TelephoneIntegration.ToString().ToLower() != inProductName.ToLower())
                    {
                        tmpResult = eProduct.Undefined;
                    }
                }
            }

            return tmpResult;
        }
    }
}
