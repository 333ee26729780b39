internal sealed class PixelReader
{
	private readonly byte[] data;

	private readonly int bytesPerPixel;

	private readonly int width;

	private readonly PaletteData palette;

	private readonly Storage.CrmDataProvider.Graphics.ColorType colorType;

	private readonly int filterOffset;

	public PixelReader(byte[] data, int tileWidth, int width, Storage.CrmDataProvider.Graphics.InterlaceMethod pass, PaletteData pal, Storage.CrmDataProvider.Graphics.ColorType colorType)
	{
		if (width < 0)
		{
			throw new System.ArgumentOutOfRangeException(string.Format(StringResources.GetString(-1797608898), width));
		}
		this.data = data ?? throw new System.ArgumentNullException(StringResources.GetString(-1797608713));
		bytesPerPixel = tileWidth;
		this.width = width;
		palette = pal;
		this.colorType = colorType;
		filterOffset = ((pass == Storage.CrmDataProvider.Graphics.InterlaceMethod.Adam7) ? 0 : 1);
	}

	public Storage.CrmDataProvider.Graphics.Pixel GetPixel(int column, int row)
	{
		int num = filterOffset + filterOffset * row + bytesPerPixel * width * row + bytesPerPixel * column;
		byte b = data[num];
		if (palette != null)
		{
			return this.palette.GetPixel(b);
		}
		switch (bytesPerPixel)
		{
		case 1:
			return new Storage.CrmDataProvider.Graphics.Pixel(b, b, b, byte.MaxValue, isGray: true);
		case 2:
			if (colorType == Storage.CrmDataProvider.Graphics.ColorType.None)
			{
				byte b3 = data[num + 1];
				byte b4 = ToEightBit(b, b3);
				return new Storage.CrmDataProvider.Graphics.Pixel(b4, b4, b4, byte.MaxValue, isGray: true);
			}
			return new Storage.CrmDataProvider.Graphics.Pixel(b, b, b, data[num + 1], isGray: true);
		case 3:
			return new Storage.CrmDataProvider.Graphics.Pixel(b, data[num + 1], data[num + 2], byte.MaxValue, isGray: false);
		case 4:
			if (colorType == Storage.CrmDataProvider.Graphics.ColorType.AlphaChannelUsed)
			{
				byte b5 = data[num + 1];
				byte b6 = data[num + 2];
				byte b7 = data[num + 3];
				byte b8 = ToEightBit(b, b5);
				byte b9 = ToEightBit(b6, b7);
				return new Storage.CrmDataProvider.Graphics.Pixel(b8, b8, b8, b9, isGray: true);
			}
			return new Storage.CrmDataProvider.Graphics.Pixel(b, data[num + 1], data[num + 2], data[num + 3], isGray: false);
		case 6:
			return new Storage.CrmDataProvider.Graphics.Pixel(b, data[num + 2], data[num + 4], byte.MaxValue, isGray: false);
		case 8:
			return new Storage.CrmDataProvider.Graphics.Pixel(b, data[num + 2], data[num + 4], data[num + 6], isGray: false);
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
		int num = (msb << 8) + lsb;
		return (byte)System.Math.Round((double)(255 * num) / 65535.0);
	}
}
