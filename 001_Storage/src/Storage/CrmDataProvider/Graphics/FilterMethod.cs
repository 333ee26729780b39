/*
 * Int enum with one filter method, adaptive filtering, numbered 0.
 */
namespace Storage.CrmDataProvider.Graphics
{
    // Enumerations
    public enum FilterMethod
    {
        AdaptiveFiltering = 0,
    }
}
