/*
 * Byte-sized enum with one compression method, deflate, numbered 0.
 */
namespace Storage.CrmDataProvider.Graphics
{
    // Enumerations
    public enum CompressionMethod : byte
    {
        DeflateWithSlidingWindow = 0,
    }
}
