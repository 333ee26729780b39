/*
 * Reads and writes 32-bit integers with the most significant byte first, either from a stream or
 * from a byte-array offset, and reads fixed eight-byte blocks. Single-byte stream reads go through
 * a helper that throws, showing the stream position, when the stream has ended.
 */
using System;
using System.IO;

internal static class BigEndianIO
{
    public static int ReadInt32(Stream st)
    {
        // C# evaluates operands left to right, so the first byte read lands in the top eight bits;
        // bytes 00 00 01 02 give 258.
        return (Read(st) << 24) + (Read(st) << 16) + (Read(st) << 8) + Read(st);
    }

    public static int ReadInt32At(byte[] arr, int pos)
    {
        return (arr[pos] << 24) + (arr[1 + pos] << 16) + (arr[2 + pos] << 8) + (arr[3 + pos]);
    }

    public static void WriteInt32(Stream st, int value)
    {
        st.WriteByte((byte)(value >> 24));
        st.WriteByte((byte)(value >> 16));
        st.WriteByte((byte)(value >> 8));
        st.WriteByte((byte)(value));
    }

    private static byte Read(Stream st)
    {
        var value = st.ReadByte();
        if (value == -1)
        {
            throw new InvalidOperationException(string.Format("Can't read data at {0}", st.Position));
        }
        return (byte)value;
    }

    public static bool TryReadEightBytes(Stream st, out byte[] bytes)
    {
        bytes = new byte[8];
        // Returns false when fewer than eight bytes arrive in this one Read call.
        return st.Read(bytes,0,8) == 8;
    }
}
