/*
 * Holds the fields of a PNG IHDR header as an immutable value. The constructor rejects a zero
 * width or height, and any bit depth not allowed for the colour type, before storing anything, so
 * each instance built through it has a legal depth and colour combination. The read-only
 * properties expose the stored fields, and ToString joins them into one line for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.CrmDataProvider.Graphics
{
    [Reviewed]
    public struct ImageHeader
    {
        /// <summary>
        /// The IHDR chunk type name as its four ASCII byte values.
        /// </summary>
        internal static readonly byte[] IhdrChunkType = { (byte)'I', (byte)'H', (byte)'D', (byte)'R' };

        /// <summary>
        /// Allowed bit depths for each colour type. A colour type missing from this table fails
        /// validation whatever its depth. For example, TruecolorBit with depth 4 is rejected
        /// because 4 is not in {8, 16}.
        /// </summary>
        private static readonly IReadOnlyDictionary<ColorType, HashSet<byte>> ValidBitDepths = new Dictionary<ColorType, HashSet<byte>>
        {
        { ColorType.Greyscale, new HashSet<byte>(){ 1, 2, 4, 8, 16 } },
        { ColorType.TruecolorBit, new HashSet<byte>(){ 8, 16 } },
        { ColorType.IndexedColour, new HashSet<byte>(){ 1, 2, 4, 8 } },
        { ColorType.GreyscaleAlphaChannelUsed, new HashSet<byte>(){ 8, 16 } },
        { ColorType.TruecolorBitAlphaChannelUsed, new HashSet<byte>(){ 8, 16 } }
        };

        private readonly int width;
        private readonly int height;
        private readonly byte bitDepth;
        private readonly ColorType colorType;
        private readonly CompressionMethod compressionMethod;
        private readonly FilterMethod filterMethod;
        private readonly InterlaceMethod interlaceMethod;

        /// <summary>
        /// All checks run before any field is written, so a failing call throws without producing a
        /// value. A default(ImageHeader) bypasses these checks and has zero width and height.
        /// </summary>
        public ImageHeader(int width, int height, byte bitDepth, ColorType colorType, CompressionMethod compressionMethod, FilterMethod filterMethod, InterlaceMethod interlaceMethod)
        {
            if (width == 0)

            {
                throw new ArgumentOutOfRangeException(nameof(width), "Image width cannot be zero.");
            }
            if (height == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(height), "Image height cannot be zero.");
            }
            // TryGetValue fails for a colour type absent from the table, and the short-circuit
            // then throws without looking at the depth. IndexedColour with depth 16 finds the set
            // {1, 2, 4, 8} and throws.
            if (!ValidBitDepths.TryGetValue(colorType, out HashSet<byte> validBitDepths) || !validBitDepths.Contains(bitDepth))
            {
                throw new ArgumentException($"Bit depth of {bitDepth} is not valid for color type {colorType}.");
            }

            this.width = width;
            this.height = height;
            this.bitDepth = bitDepth;
            this.colorType = colorType;
            this.compressionMethod = compressionMethod;
            this.filterMethod = filterMethod;
            this.interlaceMethod = interlaceMethod;
        }

        public int Width => this.width;
        public int Height => this.height;
        public byte BitDepth => this.bitDepth;
        public ColorType ColorType => this.colorType;
        public CompressionMethod CompressionMethod => this.compressionMethod;
        public FilterMethod FilterMethod => this.filterMethod;
        public InterlaceMethod InterlaceMethod => this.interlaceMethod;

        public override string ToString()
        {
            return $"Width: {this.Width}, Height: {this.Height}, BitDepth: {this.BitDepth}, ColorType: {this.ColorType}" +
                   $"CompressionMethod: {this.CompressionMethod}, FilterMethod: {this.FilterMethod}, InterlaceMethod: {this.InterlaceMethod}";
        }
    }
}
