/*
 * Callback contract receiving the stream, image header, chunk header, chunk bytes and checksum
 * bytes.
 */
namespace Storage.CrmDataProvider.Graphics
{
    using System.IO;
    public interface IChunkVisitor
    {
        void Visit(Stream stream, ImageHeader header, ChunkHeader chunkHeader, byte[] data, byte[] crc);
    }
}
