/// <summary>
/// Stores palette bytes as three-byte colour entries; GetPixel(i) returns bytes 3i, 3i+1 and 3i+2
/// as a non-gray Pixel with byte.MaxValue last.
/// </summary>
internal sealed class PaletteData
{
	private readonly byte[] palette;

	public PaletteData(byte[] palette)
	{
		this.palette = palette;
	}

	public byte[] GetBytes()
	{
		return palette;
	}

	public Storage.CrmDataProvider.Graphics.Pixel GetPixel(int index)
	{
		int offset = index * 3;
		return new Storage.CrmDataProvider.Graphics.Pixel(this.GetBytes()[offset], this.GetBytes()[offset + 1], this.GetBytes()[offset + 2], byte.MaxValue, isGray: false);
	}
}
