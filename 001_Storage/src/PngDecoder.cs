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
		byte[] data = new byte[4];
		Storage.CrmDataProvider.Graphics.ImageHeader imageHeader = PngDecoder.ReadImageHeader(stream, data);
		PaletteData palette = null;
		bool flag = false;
		using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
		{
			using (System.IO.MemoryStream memoryStream2 = new System.IO.MemoryStream())
			{
				while (PngDecoder.TryReadChunkHeader(stream, out var chunkHeader))
				{
					if (flag)
					{
						throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797607494), chunkHeader));
					}
					long available = System.Math.Max(0L, stream.Length - stream.Position);
					if (chunkHeader.Length < 0 || chunkHeader.Length > available)
					{
						throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608322), chunkHeader.Length, chunkHeader, available));
					}
					byte[] array = new byte[chunkHeader.Length];
					int num = stream.Read(array, 0, array.Length);
					if (num != array.Length)
					{
						throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608322), chunkHeader.Length, chunkHeader, num));
					}
					if (chunkHeader.IsCritical)
					{
						string name = chunkHeader.Name;
						if (name == StringResources.GetString(-1797608388))
						{
							if (chunkHeader.Length % 3 != 0)
							{
								throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608419), chunkHeader.Length));
							}
							palette = new PaletteData(array);
						}
						else if (name == StringResources.GetString(-1797608405))
						{
							memoryStream2.Write(array, 0, array.Length);
						}
						else if (name == StringResources.GetString(-1797608426))
						{
							flag = true;
						}
						else
						{
							throw new System.NotSupportedException(string.Format(StringResources.GetString(-1797608240), chunkHeader));
						}
					}
					num = stream.Read(data, 0, data.Length);
					if (num != 4)
					{
						throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608304), num));
					}
					int num2 = (int)Storage.CrmDataProvider.Graphics.Crc32.Calculate(System.Text.Encoding.ASCII.GetBytes(chunkHeader.Name), array);
					int num3 = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
					if (num2 != num3)
					{
						throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608087), num2, num3, chunkHeader.Name));
					}
					visitor?.Visit(stream, imageHeader, chunkHeader, array, data);
				}
				memoryStream2.Flush();
				memoryStream2.Seek(2L, System.IO.SeekOrigin.Begin);
				using (System.IO.Compression.DeflateStream deflateStream = new System.IO.Compression.DeflateStream((System.IO.Stream)memoryStream2, CompressionMode.Decompress))
				{
					deflateStream.CopyTo((System.IO.Stream)memoryStream);
					deflateStream.Close();
				}
			}
			byte[] array2 = memoryStream.ToArray();
			Storage.CrmDataProvider.Graphics.PNGPixelSample pNGPixelSample = PngFilter.CreatePixelSample(imageHeader);
			array2 = PngFilter.UnfilterImage(array2, imageHeader, pNGPixelSample.bytesPerPixel, pNGPixelSample.samplesPerPixel);
			return new Storage.CrmDataProvider.Graphics.Png(imageHeader, new PixelReader(array2, pNGPixelSample.bytesPerPixel, imageHeader.Width, imageHeader.InterlaceMethod, palette, imageHeader.ColorType));
		}
	}

	private static PngSignature ReadSignature(System.IO.Stream stream)
	{
		return new PngSignature(stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte());
	}

	private static bool TryReadChunkHeader(System.IO.Stream stream, out Storage.CrmDataProvider.Graphics.ChunkHeader header)
	{
		header = default(Storage.CrmDataProvider.Graphics.ChunkHeader);
		long position = stream.Position;
		if (!BigEndianIO.TryReadEightBytes(stream, out var data))
		{
			return false;
		}
		int num = BigEndianIO.ReadInt32At(data, 0);
		string @string = System.Text.Encoding.ASCII.GetString(data, 4, 4);
		header = new Storage.CrmDataProvider.Graphics.ChunkHeader(position, num, @string);
		return true;
	}

	private static Storage.CrmDataProvider.Graphics.ImageHeader ReadImageHeader(System.IO.Stream stream, byte[] data)
	{
		if (!TryReadChunkHeader(stream, out var header))
		{
			throw new System.ArgumentException(StringResources.GetString(-1797608151));
		}
		if (header.Name != StringResources.GetString(-1797607961))
		{
			throw new System.ArgumentException(string.Format(StringResources.GetString(-1797607982), header));
		}
		if (header.Length != 13)
		{
			throw new System.ArgumentException(string.Format(StringResources.GetString(-1797608031), header));
		}
		byte[] array = new byte[13];
		int num = stream.Read(array, 0, array.Length);
		if (num != 13)
		{
			throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608861), num));
		}
		num = stream.Read(data, 0, data.Length);
		if (num != 4)
		{
			throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608304), num));
		}
		int width = BigEndianIO.ReadInt32At(array, 0);
		int height = BigEndianIO.ReadInt32At(array, 4);
		byte bitDepth = array[8];
		byte colorType = array[9];
		byte compressionMethod = array[10];
		byte filterMethod = array[11];
		byte interlaceMethod = array[12];
		return new Storage.CrmDataProvider.Graphics.ImageHeader(width, height, bitDepth, (Storage.CrmDataProvider.Graphics.ColorType)colorType, (Storage.CrmDataProvider.Graphics.CompressionMethod)compressionMethod, (Storage.CrmDataProvider.Graphics.FilterMethod)filterMethod, (Storage.CrmDataProvider.Graphics.InterlaceMethod)interlaceMethod);
	}
}
