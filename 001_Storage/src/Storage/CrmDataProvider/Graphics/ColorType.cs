/*
 * Byte flags combined bitwise: palette is 1, color 2, alpha 4, and None is 0.
 */
namespace Storage.CrmDataProvider.Graphics
{
    using System;

    [Flags]
    public enum ColorType : byte
    {
        None = 0x0,
        PaletteUsed = 0x1,
        ColorUsed = 0x2,
        AlphaChannelUsed = 0x4,
    }
}
