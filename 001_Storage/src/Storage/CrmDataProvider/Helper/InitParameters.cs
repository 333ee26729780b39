/// <summary>
/// Contains informations which defines the behaviour of the SDKLib.
/// </summary>
namespace Storage.CrmDataProvider.Helper
{
    /// <summary>
    /// IsCrmOffline always returns false.
    /// </summary>
    public class InitParameters
    {
        /// <summary>
        /// Indicates if the CRM System runs in offline-mode
        /// </summary>
        public static bool IsCrmOffline { get { return false; } }
    }
}
