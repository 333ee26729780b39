/*
 * Converts and filters System.Drawing images: raw pixel buffers for 32x32 bitmaps, 3x3 and 5x5
 * convolution filters, color inversion through a ColorMatrix, scaling, and grayscale or
 * black-and-white thresholding. Most pixel work follows one pattern: lock the bitmap bits, read or
 * write bytes row by row from Scan0 using the stride, then unlock. The two convolution methods
 * copy the locked buffer into a managed array and compute every output pixel into a separate Color
 * grid before writing anything back, so each kernel only reads unmodified neighbours.
 * WeightedGrayscale and WeightedGrayscaleFixedInterval share one private overload, which calls
 * FilterByColors to turn its output into pure black and white when color ranges are given.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Storage.CrmDataProvider.Graphics
{
    public static class ImageHelper
    {
        #region Image 32x32 to byte array and vice versa
        /// <summary>
        /// Convert byte array to image with 32x32 resolution
        /// </summary>
        /// <param name="inImage">Raw pixel data of an image with 32x32 resolution</param>
        public static Image ByteArrayToImage32x32(byte[] inImage)
        {
            // A new 32x32 Bitmap is 32-bit ARGB, so the locked buffer is 32 rows of 128 bytes,
            // 4096 bytes in all.
            Bitmap newImage = new Bitmap(32, 32);
            Rectangle rect = new Rectangle(0, 0, newImage.Width, newImage.Height);
            BitmapData bmpData = newImage.LockBits(rect, ImageLockMode.ReadWrite, newImage.PixelFormat);
            IntPtr ptr = bmpData.Scan0;
            // Stride can be negative for bottom-up layouts, so its absolute value is the byte
            // length of one row.
            int bytes = Math.Abs(bmpData.Stride) * newImage.Height;

            // A buffer of any other length is ignored without an exception, and the bitmap is
            // returned with its initial, uncopied pixels.
            if (inImage.Length == bytes)
                System.Runtime.InteropServices.Marshal.Copy(inImage, 0, ptr, bytes);
            // The bits must be unlocked before the bitmap is handed out, because a locked bitmap
            // cannot be used by other GDI+ calls.
            newImage.UnlockBits(bmpData);
            return newImage;
        }

        /// <summary>
        /// Convert image with 32x32 resolution to byte array
        /// </summary>
        /// <param name="inImage">Image with 32x32 resolution</param>
        public static byte[] Image32x32ToByteArray(Bitmap inImage)
        {
            Bitmap image = inImage;
            // Locks in the image's own pixel format and does not check the size, so the byte count
            // follows both: a 32x32 32-bit ARGB bitmap gives 4096 bytes, the length
            // ByteArrayToImage32x32 accepts, while a 32x32 24-bit one gives 32 rows of 96 bytes,
            // 3072 in all.
            BitmapData bmpData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, image.PixelFormat);
            IntPtr ptr = bmpData.Scan0;
            int bytes = Math.Abs(bmpData.Stride) * image.Height;
            byte[] rgbValues = new byte[bytes];
            System.Runtime.InteropServices.Marshal.Copy(ptr, rgbValues, 0, bytes);
            image.UnlockBits(bmpData);
            return rgbValues;
        }
        #endregion

        #region Sharpen, Soften
        /// <summary>
        /// Image sharpening - not speed optimized. Slow realisation!
        /// </summary>
        public static Image Sharpen(Image image)
        {
            Bitmap bmpSrc = new Bitmap(image);
            int filterWidth = 3;
            int filterHeight = 3;
            int w = image.Width;
            int h = image.Height;

            double[,] filter = new double[filterWidth, filterHeight];

            // Eight -1 weights around a centre of 9 sum to 1, so a flat area keeps its value while
            // a pixel that differs from its neighbours is pushed further away: a centre of 100
            // among eight 80s gives 900 - 640 = 260, clamped to 255.
            filter[0, 0] = filter[0, 1] = filter[0, 2] =
            filter[1, 0] = filter[1, 2] =
            filter[2, 0] = filter[2, 1] = filter[2, 2] = -1;
            filter[1, 1] = 9;

            double factor = 1.0;
            double bias = 0.0;

            Color[,] result = new Color[image.Width, image.Height];

            // Locks as 24-bit RGB whatever the source format, so GDI+ hands back a converted
            // buffer of three bytes per pixel in blue, green, red order; each row is padded to a
            // multiple of four bytes, e.g. width 10 gives 30 bytes and a stride of 32.
            BitmapData srcData = bmpSrc.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            int stride = srcData.Stride;
            int stopIndex = stride * h;
            byte[] rgbValues = new byte[stopIndex];
            Marshal.Copy(srcData.Scan0, rgbValues, 0, stopIndex);

            // Despite the names, filterY runs over columns and filterX over rows, and result is
            // indexed [column, row] to match.
            for (int filterY = 0; filterY < w; filterY++)
            {
                for (int filterX = 0; filterX < h; filterX++)
                {
                    double r = 0.0, g = 0.0, b = 0.0;
                    for (int x = 0; x < filterWidth; x++)
                    {
                        for (int y = 0; y < filterHeight; y++)
                        {
                            // Adding the width before the modulo keeps the index non-negative and
                            // wraps at the borders: at column 0 with x = 0, (0 - 1 + 0 + w) % w =
                            // w - 1, so the left edge samples the rightmost column.
                            int imageX = (filterY - filterWidth / 2 + x + w) % w;
                            int imageY = (filterX - filterHeight / 2 + y + h) % h;
                            // Byte offset of the pixel: whole rows by stride, then three bytes per
                            // column; +2 is red and +0 is blue.
                            int index = imageY * srcData.Stride + 3 * imageX;

                            r += rgbValues[index + 2] * filter[x, y];
                            g += rgbValues[index + 1] * filter[x, y];
                            b += rgbValues[index + 0] * filter[x, y];
                        }

                        // Clamping and storing happen inside the x loop, so result is rewritten
                        // after each kernel column; the value left after the last column has
                        // summed all nine taps.
                        int rnew = (int)Math.Min(Math.Max(factor * r + bias, 0), 255);
                        int gnew = (int)Math.Min(Math.Max(factor * g + bias, 0), 255);
                        int bnew = (int)Math.Min(Math.Max(factor * b + bias, 0), 255);

                        result[filterY, filterX] = Color.FromArgb(rnew, gnew, bnew);
                    }
                }
            }
            // Writing back only after every output pixel is computed keeps the convolution from
            // reading pixels it has already changed.
            for (int newX = 0; newX < w; newX++)
            {
                for (int newY = 0; newY < h; newY++)
                {
                    int index = newY * srcData.Stride + 3 * newX;
                    rgbValues[index + 2] = result[newX, newY].R;
                    rgbValues[index + 1] = result[newX, newY].G;
                    rgbValues[index + 0] = result[newX, newY].B;

                }
            }
            // The copy back and the unlock write the filtered pixels into bmpSrc, a copy made at
            // the start, so the caller's image is left as it was.
            Marshal.Copy(rgbValues, 0, srcData.Scan0, stopIndex);
            bmpSrc.UnlockBits(srcData);
            return bmpSrc;
        }

        /// <summary>
        /// Image soften  - not speed optimized. Slow realisation!
        /// </summary>
        public static Image Soften(Image image)
        {

            Bitmap bmpSrc = new Bitmap(image);


            int filterWidth = 5;
            int filterHeight = 5;
            int w = image.Width;
            int h = image.Height;

            // An outer ring of sixteen -1, an inner ring of eight 2 and a centre of 16 sum to -16
            // + 16 + 16 = 16, so the factor of 1/16 leaves a flat area unchanged: 100 everywhere
            // gives 1600 / 16 = 100.
            double[,] filter = new double[,]
         {
        { -1, -1, -1, -1, -1 },
        { -1, 2, 2, 2, -1 },
        { -1, 2, 16, 2, -1 },
        { -1, 2, 2, 2, -1 },
        { -1, -1, -1, -1, -1 }
         };

            double factor = 1.0 / 16.0;
            double bias = 0.0;

            Color[,] result = new Color[image.Width, image.Height];

            BitmapData srcData = bmpSrc.LockBits(new Rectangle(0, 0, w, h),
                   ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

            int stride = srcData.Stride;
            int stopIndex = stride * h;

            byte[] rgbValues = new byte[stopIndex];
            Marshal.Copy(srcData.Scan0, rgbValues, 0, stopIndex);

            for (int filterY = 0; filterY < w; filterY++)
            {
                for (int filterX = 0; filterX < h; filterX++)
                {
                    double r = 0.0, g = 0.0, b = 0.0;
                    for (int x = 0; x < filterWidth; x++)
                    {
                        for (int y = 0; y < filterHeight; y++)
                        {
                            // The 5x5 kernel reaches two pixels out and wraps the same way: at
                            // column 1 with x = 0, (1 - 2 + 0 + w) % w = w - 1.
                            int imageX = (filterY - filterWidth / 2 + x + w) % w;
                            int imageY = (filterX - filterHeight / 2 + y + h) % h;
                            int index = imageY * srcData.Stride + 3 * imageX;

                            r += rgbValues[index + 2] * filter[x, y];
                            g += rgbValues[index + 1] * filter[x, y];
                            b += rgbValues[index + 0] * filter[x, y];
                        }

                        int rnew = (int)Math.Min(Math.Max(factor * r + bias, 0), 255);
                        int gnew = (int)Math.Min(Math.Max(factor * g + bias, 0), 255);
                        int bnew = (int)Math.Min(Math.Max(factor * b + bias, 0), 255);

                        result[filterY, filterX] = Color.FromArgb(rnew, gnew, bnew);
                    }
                }
            }
            for (int newX = 0; newX < w; newX++)
            {
                for (int newY = 0; newY < h; newY++)
                {
                    int index = newY * srcData.Stride + 3 * newX;
                    rgbValues[index + 2] = result[newX, newY].R;
                    rgbValues[index + 1] = result[newX, newY].G;
                    rgbValues[index + 0] = result[newX, newY].B;
                }
            }
            Marshal.Copy(rgbValues, 0, srcData.Scan0, stopIndex);

            bmpSrc.UnlockBits(srcData);
            return bmpSrc;
        }
        #endregion

        #region Invert color matrix
        /// <summary>
        /// Inverts sent pic color matrix
        /// </summary>
        /// <param name="originalImg">Image to work on</param>
        public static Image InvertImageColorMatrix(Image originalImg)
        {
            Bitmap finalImage = new Bitmap(originalImg.Width, originalImg.Height);

            // GDI+ multiplies each pixel, as the row (r, g, b, a, 1) with channels scaled to 0..1,
            // by this matrix; the last row adds 1 to each color so it becomes 1 - c, while alpha
            // passes through: a red byte of 51 (0.2) becomes 204 (0.8).
            float[][] colorMatrixElements = {
            new float[] { -1f,  0f,  0f,  0f, 0f},
            new float[] { 0f, -1f,  0f,  0f, 0f},
            new float[] { 0f,  0f, -1f,  0f, 0f},
            new float[] { 0f,  0f,  0f,  1f, 0f},
            new float[] { 1f,  1f,  1f,  0f, 1f}
            };

            System.Drawing.Imaging.ColorMatrix colorMatrix = new System.Drawing.Imaging.ColorMatrix(colorMatrixElements);
            using (ImageAttributes attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(colorMatrix);
                // Drawing through the attributes applies the matrix while copying the source at
                // full size into the new bitmap.
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(finalImage))
                    g.DrawImage(originalImg, new Rectangle(0, 0, originalImg.Width, originalImg.Height), 0, 0,
                                originalImg.Width, originalImg.Height, GraphicsUnit.Pixel, attributes);
            }

            return finalImage;
        }
        #endregion

        #region Scale source image
        /// <summary>
        /// Scale up/down image width and height
        /// </summary>
        /// <param name="Source">Source image to scale</param>
        /// <param name="factor">Factor by which you want to scale given image</param>
        public static Image Resize(Image Source, int factor)
        {
            System.Drawing.Image img = Source;
            // The factor multiplies both sides as a whole number: a 100x50 image with factor 2
            // becomes 200x100; a factor of zero or below makes the Bitmap constructor throw an
            // ArgumentException.
            int wt = (img.Width) * factor;
            int ht = (img.Height) * factor;
            var fmt = img.RawFormat;
            // This Bitmap constructor draws the source scaled to the new width and height.
            Bitmap output = new Bitmap(img, wt, ht);

            return output;
        }
        #endregion

        #region Grayscale
        /// <summary>
        /// Convert image to grayscale by averaging the color channels
        /// </summary>
        public static Image WeightedGrayscale(Image inOriginal)
        {
            // Passing null makes the private overload skip color filtering and write the averaged
            // gray into each pixel.
            return WeightedGrayscale(inOriginal, null);
        }
        
        /// <summary>
        /// Convert image to black and white: pixels whose gray value is inside the given range become black, all others white
        /// </summary>
        public static Image BlackWhiteByColorRange(Image inOriginal, int ThresholdFrom, int ThresholdTo)
        {
            // The using disposes the 32-bit copy of the source once the result is returned; the
            // result is a separate bitmap.
            using (Bitmap SourceImageBitmap = new Bitmap(inOriginal))
            unsafe
            {
                // Byte offsets assume four bytes per pixel in blue, green, red, alpha order.
                int PixelFormatSize = 4;
                int width, height, widthBitsCount;
                byte grayScale;
                Bitmap ResultImage = new Bitmap(SourceImageBitmap.Width, SourceImageBitmap.Height);
                BitmapData SourceImageData = SourceImageBitmap.LockBits(new Rectangle(0, 0, SourceImageBitmap.Width, SourceImageBitmap.Height), ImageLockMode.ReadOnly, SourceImageBitmap.PixelFormat);
                // The result is locked in the source copy's pixel format so both buffers share the
                // same per-pixel layout.
                BitmapData ResultImageData = ResultImage.LockBits(new Rectangle(0, 0, SourceImageBitmap.Width, SourceImageBitmap.Height), ImageLockMode.WriteOnly, SourceImageBitmap.PixelFormat);
                byte* SourceImagePoint;
                byte* ResultImagePoint;
                try
                {
                    height = 0;
                    while (height < SourceImageBitmap.Height)
                    {
                        // Each row starts at Scan0 plus row index times stride, which skips any
                        // padding at row ends.
                        SourceImagePoint = (byte*)SourceImageData.Scan0 + height * SourceImageData.Stride;
                        ResultImagePoint = (byte*)ResultImageData.Scan0 + height * ResultImageData.Stride;
                        width = 0;
                        while (width < SourceImageBitmap.Width)
                        {
                            widthBitsCount = width * PixelFormatSize;

                            // Each channel is weighted 0.33 and the sum is truncated, so white
                            // (255, 255, 255) gives 252.45, stored as 252, and the gray never
                            // reaches 255.
                            grayScale = (byte)(SourceImagePoint[widthBitsCount] * 0.33  //blue
                                             + SourceImagePoint[widthBitsCount + 1] *0.33   ////green
                                             + SourceImagePoint[widthBitsCount + 2] *0.33); ////red

                            // Both bounds are exclusive: with ThresholdFrom 50 and ThresholdTo
                            // 200, a gray of 120 becomes black, while 50 or 200 becomes white.
                            if (grayScale > ThresholdFrom && grayScale < ThresholdTo)//Filtering
                            {
                                grayScale = 0;
                            }
                            else
                            {
                                grayScale = 255;
                            }
                            ResultImagePoint[widthBitsCount] = grayScale;
                            ResultImagePoint[widthBitsCount + 1] = grayScale;
                            ResultImagePoint[widthBitsCount + 2] = grayScale;
                            // Alpha is forced to fully opaque whatever the source alpha was.
                            ResultImagePoint[widthBitsCount + 3] = 255;
                            width++;
                        }
                        height++;
                    }
                }
                catch (Exception ex)
                {
                }

                ResultImage.UnlockBits(ResultImageData);
                SourceImageBitmap.UnlockBits(SourceImageData);

                return ResultImage;
            }
        }
       
        /// <summary>
        /// Convert image to black and white: pixels with all channels below the threshold become white, all others black
        /// </summary>
        public static Image BlackWhiteByBackgroundThreshold(Image inOriginal, int backgroundThreshold)
        {
            using (Bitmap SourceImageBitmap = new Bitmap(inOriginal))
            unsafe
            {
                int PixelFormatSize = 4;
                int width, height, widthBitsCount;
                byte grayScale;
                Bitmap ResultImage = new Bitmap(SourceImageBitmap.Width, SourceImageBitmap.Height);
                BitmapData SourceImageData = SourceImageBitmap.LockBits(new Rectangle(0, 0, SourceImageBitmap.Width, SourceImageBitmap.Height), ImageLockMode.ReadOnly, SourceImageBitmap.PixelFormat);
                BitmapData ResultImageData = ResultImage.LockBits(new Rectangle(0, 0, SourceImageBitmap.Width, SourceImageBitmap.Height), ImageLockMode.WriteOnly, SourceImageBitmap.PixelFormat);
                byte* SourceImagePoint;
                byte* ResultImagePoint;
                try
                {
                    height = 0;
                    while (height < SourceImageBitmap.Height)
                    {
                        SourceImagePoint = (byte*)SourceImageData.Scan0 + height * SourceImageData.Stride;
                        ResultImagePoint = (byte*)ResultImageData.Scan0 + height * ResultImageData.Stride;
                        width = 0;
                        while (width < SourceImageBitmap.Width)
                        {
                            widthBitsCount = width * PixelFormatSize;
                            grayScale = 0;
                            // A pixel is white only when all three channels are strictly below the
                            // threshold: with 60, (20, 30, 59) becomes white but (20, 30, 60)
                            // becomes black.
                            if (SourceImagePoint[widthBitsCount] < backgroundThreshold
                             && SourceImagePoint[widthBitsCount + 1] < backgroundThreshold
                             && SourceImagePoint[widthBitsCount + 2] < backgroundThreshold)
                            {
                                grayScale = 255;
                            }

                            ResultImagePoint[widthBitsCount] = grayScale;
                            ResultImagePoint[widthBitsCount + 1] = grayScale;
                            ResultImagePoint[widthBitsCount + 2] = grayScale;
                            // Alpha is forced to fully opaque, as in BlackWhiteByColorRange.
                            ResultImagePoint[widthBitsCount + 3] = 255;

                            width++;
                        }
                        height++;
                    }
                }
                catch (Exception ex)
                {
                }

                ResultImage.UnlockBits(ResultImageData);
                SourceImageBitmap.UnlockBits(SourceImageData);

                return ResultImage;
            }
        }
        
        /// <summary>
        /// Convert image to black and white: pixels near black or dark gray become black, all others white
        /// </summary>
        public static Image WeightedGrayscaleFixedInterval(Image inSource)
        {
            // Each entry pairs a centre color with a tolerance; FilterByColors makes a pixel black
            // when all its channels are strictly within the tolerance of any one entry.
            Dictionary<Color, int> filter = new Dictionary<Color, int>();
            int clrThreshold = 70;

            // With tolerance 70, black matches channels 0..69 and the gray entry 31..169: (60,
            // 120, 80) is black through the gray entry, while (10, 120, 10) matches neither and
            // becomes white.
            filter.Add(Color.FromArgb(0, 0, 0), clrThreshold);
            filter.Add(Color.FromArgb(100, 100, 100), clrThreshold);

            Image result = WeightedGrayscale(inSource, filter);
            return result;
        }
        #endregion

        #region Image Resolution
        /// <summary>
        /// Scale image by the given factor using the given interpolation mode
        /// </summary>
        public static Image ResizeHQ(Image img, int percentage, InterpolationMode inMode)
        {
            int width = img.Width;
            int height = img.Height;

            // The percentage acts as a whole-number multiplier, not a percent: 3 turns a 40x30
            // image into 120x90.
            int newWidth = width * percentage;
            int newHeight = height * percentage;

            //New empty bitmap
            Bitmap newImage = new Bitmap(newWidth, newHeight);

            //Create graphics object for our operation
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(newImage);
            // The interpolation mode sets how source pixels are sampled while scaling, e.g.
            // NearestNeighbor keeps hard pixel edges when enlarging.
            graphics.InterpolationMode = inMode;
            //And this draws our image on previously created empty bitmap with new scaled sizes
            graphics.DrawImage(img, 0, 0, newWidth, newHeight);
            //And finally dispose used resources
            graphics.Dispose();

            return newImage;
        }
        #endregion

        #region Suplement functions
        /// <summary>
        /// Returns black if the given pixel is within range of any of the given colors, otherwise white.
        /// </summary>
        private static Color FilterByColors(Color c, Dictionary<Color, int> inColors)
        {
            int count = 0;
            foreach (KeyValuePair<Color, int> item in inColors)
            {
                // Each range is exclusive on both sides, so a key channel of 100 with tolerance 70
                // accepts 31 to 169; all three channels must fall within the same key's range.
                if (c.R > (item.Key.R - item.Value) && c.R < (item.Key.R + item.Value))
                {
                    if (c.G > (item.Key.G - item.Value) && c.G < (item.Key.G + item.Value))
                    {
                        if (c.B > (item.Key.B - item.Value) && c.B < (item.Key.B + item.Value))
                        {
                            count++;
                        }
                    }
                }
            }

            // A match against any single key is enough to return black.
            if (count > 0)
            {
                return Color.Black;
            }
            else
            {
                return Color.White;
            }
        }

        /// <summary>
        /// Convert image to grayscale, or to black and white by the given color ranges when they are set.
        /// </summary>
        private static unsafe Image WeightedGrayscale(Image inOriginal, Dictionary<Color, int> inColors)
        {
            using (Bitmap SourceImageBitmap = new Bitmap(inOriginal))
            unsafe
            {
                int PixelFormatSize = 4;
                int width, height, widthBitsCount;
                byte grayScale;
                Bitmap ResultImage = new Bitmap(SourceImageBitmap.Width, SourceImageBitmap.Height);
                BitmapData SourceImageData = SourceImageBitmap.LockBits(new Rectangle(0, 0, SourceImageBitmap.Width, SourceImageBitmap.Height), ImageLockMode.ReadOnly, SourceImageBitmap.PixelFormat);
                BitmapData ResultImageData = ResultImage.LockBits(new Rectangle(0, 0, SourceImageBitmap.Width, SourceImageBitmap.Height), ImageLockMode.WriteOnly, SourceImageBitmap.PixelFormat);
                byte* SourceImagePoint;
                byte* ResultImagePoint;
                try
                {
                    height = 0;
                    while (height < SourceImageBitmap.Height)
                    {
                        SourceImagePoint = (byte*)SourceImageData.Scan0 + height * SourceImageData.Stride;
                        ResultImagePoint = (byte*)ResultImageData.Scan0 + height * ResultImageData.Stride;
                        width = 0;
                        while (width < SourceImageBitmap.Width)
                        {
                            widthBitsCount = width * PixelFormatSize;

                            // Same truncated 0.33 weighting as in BlackWhiteByColorRange, giving
                            // at most 252 for white.
                            grayScale = (byte)(SourceImagePoint[widthBitsCount] * 0.33  //blue
                                             + SourceImagePoint[widthBitsCount + 1] * 0.33 ////green
                                             + SourceImagePoint[widthBitsCount + 2] * 0.33); ////red

                            // When color ranges are given, the gray value is replaced by 0 or 255
                            // taken from the black or white that FilterByColors returns.
                            if (inColors != null)
                            {
                                Color pxl = FilterByColors(Color.FromArgb((int)SourceImagePoint[widthBitsCount], (int)SourceImagePoint[widthBitsCount + 1], (int)SourceImagePoint[widthBitsCount + 2]), inColors);
                                grayScale = (byte)pxl.R;
                            }

                            ResultImagePoint[widthBitsCount] = grayScale;
                            ResultImagePoint[widthBitsCount + 1] = grayScale;
                            ResultImagePoint[widthBitsCount + 2] = grayScale;
                            // Unlike the BlackWhite methods, the source alpha is kept, so
                            // transparent areas stay transparent.
                            ResultImagePoint[widthBitsCount + 3] = SourceImagePoint[widthBitsCount + 3];

                            width++;
                        }
                        height++;
                    }
                }
                catch (Exception ex)
                {
                }

                ResultImage.UnlockBits(ResultImageData);
                SourceImageBitmap.UnlockBits(SourceImageData);

                return ResultImage;
            }
        }
        #endregion
    }
}
