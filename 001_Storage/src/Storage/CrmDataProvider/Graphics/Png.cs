using System;
using System.IO;
using System.Linq;

namespace Storage.CrmDataProvider.Graphics
{
    /// <summary>
    /// Wraps a decoded image header and the PixelReader holding its bytes.
    /// </summary>
    public class Png
{
    private readonly PixelReader data;

    internal Png(ImageHeader header, PixelReader data)
    {
        this.Header = header;
        this.data = data ?? throw new ArgumentNullException(nameof(data));
    }

    /// <summary>
    /// A constructor cannot return the decoder's instance, so the header and reader are copied from
    /// it.
    /// </summary>
    public Png(Stream inStream)
    {
        var temp = PngDecoder.Decode(inStream, null);
        Header = temp.Header;
        data = temp.data;
    }

    /// <summary>
    /// Header Info
    /// </summary>
    public ImageHeader Header { get; }

    /// <summary>
    /// Width of PNG image
    /// </summary>
    public int Width => this.Header.Width;

    /// <summary>
    /// Height of PNG image
    /// </summary>
    public int Height => this.Header.Height;

    /// <summary>
    /// Indicates if the png uses an alpha channel
    /// </summary>
    public bool HasAlphaChannel => (this.Header.ColorType & ColorType.AlphaChannelUsed) != 0;

    /// <summary>
    /// Gets an rgba pixel at the specified coordinate.
    /// </summary>
    public Pixel GetPixel(int x, int y)
    {
        return this.data.GetPixel(x, y);
    }

    /// <summary>
    /// Opens a PNG file.
    /// </summary>
    /// <param name="stream">The stream to read the png data from.</param>
    public static Png Open(Stream stream)
    {
        return PngDecoder.Decode(stream, null);
    }


        /// <summary>
        /// Returns a 2D structure of RGBA values of type text
        /// Depending on the size of the image, the native datatype long may not be sufficient for large images.
        /// </summary>
        /// <returns>Pixel data of the image in HORIZONTAL X VERTICAL dimensions.</returns>
        public Pixel[,] PixelData()
        {
            long j;
            int w, h;
            // The array is indexed [x, y], so the first dimension is the width.
            Pixel[,] d = new Pixel[this.Width, this.Height];

            byte a = 0;
            byte r = 0;
            byte g = 0;
            byte b = 0;

            j = 0;

            // The buffer is read as 4 bytes per pixel in the order a, r, g, b, plus one filter
            // byte after each row. For width 3 a row spans 3*4+1 = 13 bytes, so row 1 starts at
            // offset 13.
            for (h = 0; h < this.Height; h++)
            {
                for (w = 0; w < this.Width; w++)
                {
                    // This 4-byte layout is used whatever the header's colour type or bit depth.
                    a = this.data.GetPixelData()[j];
                    r = this.data.GetPixelData()[j + 1];
                    g = this.data.GetPixelData()[j + 2];
                    b = this.data.GetPixelData()[j + 3];

                    // Every pixel produced here has its grayscale flag set to false.
                    d[w, h] = new Pixel(r, g, b, a, false);

                    j = j + 4;
                }
                j++; // Add the line filter byte skip
            }
            return d;
        }


        /// <summary>
        /// Returns a structure basically containing same information as Bitmap.GetPixelData, but in byte array of RGBA format.
        /// This is a stripped down version for performance and is a fairly straight conversion from the Pixel at a time structure.
        /// </summary>
        /// <returns>Byte Array, each pixel has 1, 3, or 4 ubyte depending on if 
        /// Alpha is included and there are no empty data bytes</returns>
        public Byte[] PixelDataRaw(Boolean includeAlpha)
        {
            long j;
            long outByteArrayOffset;
            byte[] returnImage;

            int bytesPerPixel;
            int w, h;

            bytesPerPixel = includeAlpha ? 4 : 3;
            // The output has no per-row filter byte or padding. A 10x2 image with alpha gives
            // 10*2*4 = 80 bytes.
            returnImage = new byte[(this.Width) * this.Height * bytesPerPixel];

            byte a = 0;
            byte r = 0;
            byte g = 0;
            byte b = 0;

            j = 0;
            outByteArrayOffset = 0;

            for (h = 0; h < this.Height; h++)
            {
                for (w = 0; w < this.Width; w++)
                {
                    a = this.data.GetPixelData()[j];
                    r = this.data.GetPixelData()[j + 1];
                    g = this.data.GetPixelData()[j + 2];
                    b = this.data.GetPixelData()[j + 3];

                    // The channels are written in reverse: B, G, R, then A if alpha is included.
                    returnImage[outByteArrayOffset] = b;
                    returnImage[outByteArrayOffset + 1] = g;
                    returnImage[outByteArrayOffset + 2] = r;

                    if (includeAlpha)
                    {
                        returnImage[outByteArrayOffset + 3] = a;
                    }

                    // The output advances by 3 or 4 bytes per pixel, while the input always
                    // advances by 4.
                    outByteArrayOffset = outByteArrayOffset + bytesPerPixel;
                    j = j + 4;
                }
                j++; // Add the line filter byte skip
            }
            return returnImage;
        }
    
    }
}
