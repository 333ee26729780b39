/*
 * Decodes a PNG image from a readable, seekable stream into a Png that holds the parsed header and
 * a PixelReader over the unfiltered bytes. Decode checks the eight-byte signature and reads the
 * fixed 13-byte header chunk. It then loops over the chunks: each is length-checked, read whole
 * and CRC-checked, and critical ones either set the palette, add to the compressed stream or mark
 * the end. After the loop the joined compressed data is inflated, unfiltered by PngFilter and
 * wrapped. An optional visitor sees every chunk once its checks pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Storage.CrmDataProvider.Graphics;

internal static class PngDecoder
{
	public static Storage.CrmDataProvider.Graphics.Png Decode(System.IO.Stream stream, Storage.CrmDataProvider.Graphics.IChunkVisitor visitor)
	{
		if (stream == null)
		{
			throw new System.ArgumentNullException(StringResources.GetString(-1797607607));
		}
		if (!stream.CanRead)
		{
			throw new System.ArgumentException(StringResources.GetString(-1797607628) + stream.GetType().FullName + StringResources.GetString(-1797607653));
		}
		PngSignature signature = PngDecoder.ReadSignature(stream);
		if (!signature.IsValid())
		{
			throw new System.ArgumentException(string.Format(StringResources.GetString(-1797607440), signature));
		}
		// One four-byte buffer receives the header CRC and then each chunk's CRC in turn; the
		// visitor is given this shared buffer.
		byte[] crc = new byte[4];
		Storage.CrmDataProvider.Graphics.ImageHeader imageHeader = PngDecoder.ReadImageHeader(stream, crc);
		PaletteData palette = null;
		bool endReached = false;
		using (System.IO.MemoryStream imageData = new System.IO.MemoryStream())
		{
			using (System.IO.MemoryStream compressedData = new System.IO.MemoryStream())
			{
				while (PngDecoder.TryReadChunkHeader(stream, out var chunkHeader))
				{
					// Once the end chunk has been seen, any further chunk header is an error. A
					// stream that simply ends without an end chunk leaves the loop normally.
					if (endReached)
					{
						throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797607494), chunkHeader));
					}
					// This reads Length and Position, so a non-seekable stream fails here. A
					// negative or oversized length is rejected before any allocation; for example,
					// 100 bytes left and a length of 200 throws.
					long available = System.Math.Max(0L, stream.Length - stream.Position);
					if (chunkHeader.Length < 0 || chunkHeader.Length > available)
					{
						throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608322), chunkHeader.Length, chunkHeader, available));
					}
					byte[] chunkData = new byte[chunkHeader.Length];
					// A single Read call must return the whole chunk; a short read throws instead
					// of retrying.
					int bytesRead = stream.Read(chunkData, 0, chunkData.Length);
					if (bytesRead != chunkData.Length)
					{
						throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608322), chunkHeader.Length, chunkHeader, bytesRead));
					}
					// Non-critical chunks skip this dispatch but still have their CRC checked and
					// still reach the visitor.
					if (chunkHeader.IsCritical)
					{
						string name = chunkHeader.Name;
						if (name == StringResources.GetString(-1797608388))
						{
							// Palette data must be whole three-byte entries, since
							// PaletteData.GetPixel indexes in steps of three.
							if (chunkHeader.Length % 3 != 0)
							{
								throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608419), chunkHeader.Length));
							}
							palette = new PaletteData(chunkData);
						}
						else if (name == StringResources.GetString(-1797608405))
						{
							// Data chunks are appended in stream order to form one compressed
							// stream.
							compressedData.Write(chunkData, 0, chunkData.Length);
						}
						else if (name == StringResources.GetString(-1797608426))
						{
							endReached = true;
						}
						else
						{
							throw new System.NotSupportedException(string.Format(StringResources.GetString(-1797608240), chunkHeader));
						}
					}
					bytesRead = stream.Read(crc, 0, crc.Length);
					if (bytesRead != 4)
					{
						throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608304), bytesRead));
					}
					// The CRC covers the four ASCII name bytes followed by the data, not the
					// length field.
					int computedCrc = (int)Storage.CrmDataProvider.Graphics.Crc32.Calculate(System.Text.Encoding.ASCII.GetBytes(chunkHeader.Name), chunkData);
					// The stored CRC is big-endian. Both sides are compared as int, so values
					// above int.MaxValue still match by bit pattern.
					int storedCrc = (crc[0] << 24) | (crc[1] << 16) | (crc[2] << 8) | crc[3];
					if (computedCrc != storedCrc)
					{
						throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608087), computedCrc, storedCrc, chunkHeader.Name));
					}
					visitor?.Visit(stream, imageHeader, chunkHeader, chunkData, crc);
				}
				compressedData.Flush();
				// Skips the two-byte zlib header, because DeflateStream reads raw deflate data.
				compressedData.Seek(2L, System.IO.SeekOrigin.Begin);
				using (System.IO.Compression.DeflateStream deflateStream = new System.IO.Compression.DeflateStream(compressedData, CompressionMode.Decompress))
				{
					deflateStream.CopyTo(imageData);
					deflateStream.Close();
				}
			}
			byte[] pixelData = imageData.ToArray();
			// The same bytesPerPixel derived from the header drives both unfiltering and
			// PixelReader's offsets.
			Storage.CrmDataProvider.Graphics.PNGPixelSample pixelSample = PngFilter.CreatePixelSample(imageHeader);
			pixelData = PngFilter.UnfilterImage(pixelData, imageHeader, pixelSample.bytesPerPixel, pixelSample.samplesPerPixel);
			return new Storage.CrmDataProvider.Graphics.Png(imageHeader, new PixelReader(pixelData, pixelSample.bytesPerPixel, imageHeader.Width, imageHeader.InterlaceMethod, palette, imageHeader.ColorType));
		}
	}

	private static PngSignature ReadSignature(System.IO.Stream stream)
	{
		return new PngSignature(stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte());
	}

	private static bool TryReadChunkHeader(System.IO.Stream stream, out Storage.CrmDataProvider.Graphics.ChunkHeader header)
	{
		header = default(Storage.CrmDataProvider.Graphics.ChunkHeader);
		// The position is taken before the eight bytes are read, so the header records where the
		// chunk begins.
		long position = stream.Position;
		if (!BigEndianIO.TryReadEightBytes(stream, out var data))
		{
			return false;
		}
		// The big-endian length sits in bytes 0 to 3 and the ASCII name in bytes 4 to 7.
		int length = BigEndianIO.ReadInt32At(data, 0);
		string name = System.Text.Encoding.ASCII.GetString(data, 4, 4);
		header = new Storage.CrmDataProvider.Graphics.ChunkHeader(position, length, name);
		return true;
	}

	private static Storage.CrmDataProvider.Graphics.ImageHeader ReadImageHeader(System.IO.Stream stream, byte[] crc)
	{
		if (!TryReadChunkHeader(stream, out var header))
		{
			throw new System.ArgumentException(StringResources.GetString(-1797608151));
		}
		if (header.Name != StringResources.GetString(-1797607961))
		{
			throw new System.ArgumentException(string.Format(StringResources.GetString(-1797607982), header));
		}
		// Fixed size: two four-byte integers plus five single bytes.
		if (header.Length != 13)
		{
			throw new System.ArgumentException(string.Format(StringResources.GetString(-1797608031), header));
		}
		byte[] headerData = new byte[13];
		int bytesRead = stream.Read(headerData, 0, headerData.Length);
		if (bytesRead != 13)
		{
			throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608861), bytesRead));
		}
		bytesRead = stream.Read(crc, 0, crc.Length);
		if (bytesRead != 4)
		{
			throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608304), bytesRead));
		}
		int width = BigEndianIO.ReadInt32At(headerData, 0);
		int height = BigEndianIO.ReadInt32At(headerData, 4);
		byte bitDepth = headerData[8];
		byte colorType = headerData[9];
		byte compressionMethod = headerData[10];
		byte filterMethod = headerData[11];
		byte interlaceMethod = headerData[12];
		// The enum casts take the raw bytes unchecked, so unknown codes pass through as unnamed
		// enum values.
		return new Storage.CrmDataProvider.Graphics.ImageHeader(width, height, bitDepth, (Storage.CrmDataProvider.Graphics.ColorType)colorType, (Storage.CrmDataProvider.Graphics.CompressionMethod)compressionMethod, (Storage.CrmDataProvider.Graphics.FilterMethod)filterMethod, (Storage.CrmDataProvider.Graphics.InterlaceMethod)interlaceMethod);
	}
}
