/// <summary>
/// Reads single pixels from unfiltered image bytes, turning palette indexes or samples of 1, 2, 3,
/// 4, 6 or 8 bytes per pixel into Pixel values; any other size throws.
/// </summary>
internal sealed class PixelReader
{
	private readonly byte[] data;

	private readonly int bytesPerPixel;

	private readonly int width;

	private readonly PaletteData palette;

	private readonly Storage.CrmDataProvider.Graphics.ColorType colorType;

	private readonly int filterOffset;

	public PixelReader(byte[] data, int bytesPerPixel, int width, Storage.CrmDataProvider.Graphics.InterlaceMethod interlaceMethod, PaletteData palette, Storage.CrmDataProvider.Graphics.ColorType colorType)
	{
		if (width < 0)
		{
			throw new System.ArgumentOutOfRangeException(string.Format(StringResources.GetString(-1797608898), width));
		}
		this.data = data ?? throw new System.ArgumentNullException(StringResources.GetString(-1797608713));
		this.bytesPerPixel = bytesPerPixel;
		this.width = width;
		this.palette = palette;
		this.colorType = colorType;
		// Unless the method is Adam7, each row starts with one filter-type byte that the offset
		// must skip; for Adam7 no such byte is counted.
		filterOffset = ((interlaceMethod == Storage.CrmDataProvider.Graphics.InterlaceMethod.Adam7) ? 0 : 1);
	}

	public Storage.CrmDataProvider.Graphics.Pixel GetPixel(int column, int row)
	{
		// For example, filterOffset 1, 3 bytes per pixel, width 10, row 2 and column 4 give 1 + 2
		// + 60 + 12 = 75. Out-of-range coordinates fail on the array index.
		int offset = filterOffset + filterOffset * row + bytesPerPixel * width * row + bytesPerPixel * column;
		byte firstByte = data[offset];
		if (palette != null)
		{
			// With a palette, only the first byte is used, as the palette index.
			return this.palette.GetPixel(firstByte);
		}
		switch (bytesPerPixel)
		{
		case 1:
			return new Storage.CrmDataProvider.Graphics.Pixel(firstByte, firstByte, firstByte, byte.MaxValue, isGray: true);
		case 2:
			// Two bytes are either one 16-bit gray sample or an 8-bit gray followed by a fourth
			// component, chosen by colorType.
			if (colorType == Storage.CrmDataProvider.Graphics.ColorType.None)
			{
				byte grayLow = data[offset + 1];
				byte gray = ToEightBit(firstByte, grayLow);
				return new Storage.CrmDataProvider.Graphics.Pixel(gray, gray, gray, byte.MaxValue, isGray: true);
			}
			return new Storage.CrmDataProvider.Graphics.Pixel(firstByte, firstByte, firstByte, data[offset + 1], isGray: true);
		case 3:
			return new Storage.CrmDataProvider.Graphics.Pixel(firstByte, data[offset + 1], data[offset + 2], byte.MaxValue, isGray: false);
		case 4:
			// Four bytes are a 16-bit gray and a 16-bit alpha when colorType is AlphaChannelUsed,
			// and four 8-bit components otherwise.
			if (colorType == Storage.CrmDataProvider.Graphics.ColorType.AlphaChannelUsed)
			{
				byte grayLow = data[offset + 1];
				byte alphaHigh = data[offset + 2];
				byte alphaLow = data[offset + 3];
				byte gray = ToEightBit(firstByte, grayLow);
				byte alpha = ToEightBit(alphaHigh, alphaLow);
				return new Storage.CrmDataProvider.Graphics.Pixel(gray, gray, gray, alpha, isGray: true);
			}
			return new Storage.CrmDataProvider.Graphics.Pixel(firstByte, data[offset + 1], data[offset + 2], data[offset + 3], isGray: false);
		case 6:
			// Six and eight bytes hold 16-bit samples; only the high byte of each sample is kept.
			return new Storage.CrmDataProvider.Graphics.Pixel(firstByte, data[offset + 2], data[offset + 4], byte.MaxValue, isGray: false);
		case 8:
			return new Storage.CrmDataProvider.Graphics.Pixel(firstByte, data[offset + 2], data[offset + 4], data[offset + 6], isGray: false);
		default:
			throw new System.InvalidOperationException(string.Format(StringResources.GetString(-1797608734), bytesPerPixel));
		}
	}

	internal byte[] GetPixelData()
	{
		return data;
	}

	private static byte ToEightBit(byte msb, byte lsb)
	{
		// Scales the range 0 to 65535 down to 0 to 255 with rounding. For example, msb 128 and lsb
		// 0 give 32768, and 255 * 32768 / 65535 is about 127.5, which rounds to 128.
		int value = (msb << 8) + lsb;
		return (byte)System.Math.Round((double)(255 * value) / 65535.0);
	}
}
