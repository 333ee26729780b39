/*
 * Byte enum where 0 means no interlacing and 1 means Adam7 interlacing.
 */
namespace Storage.CrmDataProvider.Graphics
{
    public enum InterlaceMethod : byte
    {
        None = 0,
        Adam7 = 1,
    }
}
