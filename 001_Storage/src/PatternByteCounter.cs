/*
 * Holds, for each group, the offsets within every eight-pixel block that the group covers, as a
 * vertical table and a horizontal table built once. These tables are used to count how many rows
 * and columns a group has for an image's height and width. They also map a group-local row and
 * column back to image coordinates.
 */
using System.Collections.Generic;
using Storage.CrmDataProvider.Graphics;

internal static class PatternByteCounter
{
    private static readonly IReadOnlyDictionary<int, int[]> VerticalPixelOrderContent;
    private static readonly IReadOnlyDictionary<int, int[]> HorizontalPixelOrderContent;

    static PatternByteCounter()
    {
        var verticalPixelOrder = new Dictionary<int, int[]>
        {
            {1, new[] {0} },
            {2, new[] {0} },
            {3, new[] {4} },
            {4, new[] {0,4} },
            {5, new[] {2,6} },
            {6, new[] {0,2,4,6} },
            {7, new[] {1,3,5,7} },
        };

        var horizontalPixelOrder = new Dictionary<int, int[]>
        {
            {1, new[] {0} },
            {2, new[] {4} },
            {3, new[] {0,4} },
            {4, new[] {2,6} },
            {5, new[] {0,2,4,6} },
            {6, new[] {1,3,5,7} },
            {7, new[] {0,1,2,3,4,5,6,7} },
        };
        VerticalPixelOrderContent = verticalPixelOrder;
        HorizontalPixelOrderContent = horizontalPixelOrder;
    }

    public static int CountHeightBytes(ImageHeader header, int group)
    {
        // The group is zero-based while the tables are keyed 1 to 7, so only groups 0 to 6 are
        // found; any other group throws KeyNotFoundException.
        var pixelGroupStartPos = VerticalPixelOrderContent[group + 1];
        var remainder = header.Height % 8;
        if (remainder == 0)
        {
            return pixelGroupStartPos.Length * (header.Height / 8);
        }

        // A partial block adds one row for each offset below the leftover height. For group 3
        // (offsets 0,4) with height 13: 13/8 gives one full block, so 2 rows, and the remainder 5
        // adds 2, for 4 rows (0, 4, 8 and 12).
        var sum = 0;
        for (var i = 0; i < pixelGroupStartPos.Length; i++)
        {
            if (pixelGroupStartPos[i] < remainder)
                sum++;
        }
        return pixelGroupStartPos.Length * (header.Height / 8) + sum;
    }

    public static int CountWidthBytes(ImageHeader header, int group)
    {
        var pixelGroupStartPos = HorizontalPixelOrderContent[group + 1];
        var remainder = header.Width % 8;

        if (remainder == 0)
        {
            return pixelGroupStartPos.Length * (header.Width / 8);
        }

        // This works like the height count, but against the horizontal offsets and the image
        // width.
        var sum = 0;
        for (var i = 0; i < pixelGroupStartPos.Length; i++)
        {
            if (pixelGroupStartPos[i] < remainder)
                sum++;
        }

        return pixelGroupStartPos.Length * (header.Width / 8) + sum;
    }

    public static PNGPoint MapToPngPoint(ImageHeader header, int group, int rowIndex, int columnIndex)
    {
        var pixelGroupXarr = HorizontalPixelOrderContent[group + 1];
        var pixelGroupYarr = VerticalPixelOrderContent[group + 1];
        var rowOffsetIndex = rowIndex % pixelGroupYarr.Length;
        var columnOffsetIndex = columnIndex % pixelGroupXarr.Length;
        // The index picks an offset within the block and the quotient picks the block. For group 3
        // (horizontal 2,6; vertical 0,4), row 3 and column 5 map to 16+6 and 8+4, giving (22, 12).
        var part = 8 * (rowIndex / pixelGroupYarr.Length);
        return new PNGPoint((8 * (columnIndex / pixelGroupXarr.Length)) + pixelGroupXarr[columnOffsetIndex], part +  pixelGroupYarr[rowOffsetIndex]);
    }
}
