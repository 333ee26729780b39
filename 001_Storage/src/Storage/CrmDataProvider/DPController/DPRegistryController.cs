/*
 * The lookups are all static and never return null, so a caller can test a result with
 * string.IsNullOrEmpty.
 */
using Storage.CrmDataProvider.Titan.Settings;

namespace Storage.CrmDataProvider.DPController
{
    /// <summary>
    /// Placeholder: every member returns an empty string.
    /// </summary>
    public class DPRegistryController
    {
        /// <summary>
        /// The instance holds no state, because every lookup is static.
        /// </summary>
        public DPRegistryController()
        {
        }

        public static string ApplicationRegistryRoot
        {
            get
            {
                string value = string.Empty;
                
                return value;
            }
        }

        public static string ApplicationInstallationPath
        {
            get
            {
                string value = string.Empty;
                
                return value;
            }
        }

        /// <summary>
        /// inProd is never read, so every eProduct value gives the same result.
        /// </summary>
        public static string ApplicationRegistryRootByProduct(eProduct inProd)
        {
            string value = string.Empty;

            return value;
        }

    }
}
