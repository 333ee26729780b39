/*
 * Computes a 32-bit CRC from a 256-entry lookup table. The static constructor fills the table
 * once, before first use. Each Calculate overload starts from all one bits, folds in one byte at a
 * time through the table, and inverts the bits at the end. An empty input therefore gives 0, since
 * 0xffffffff XOR 0xffffffff is 0. A null argument throws NullReferenceException.
 */
using System.Collections.Generic;

namespace Storage.CrmDataProvider.Graphics
{
    /// <summary>
    /// Provides CRC32 calculation routines
    /// </summary>
    public static class Crc32
    {
        private static readonly uint[] Table;

        /// <summary>
        /// Initializes static members of the <see cref="Crc32"/> class
        /// </summary>
        static Crc32()
        {
            Table = new uint[256];

            // http://www.w3.org/TR/PNG/#D-CRCAppendix
            for (uint n = 0; n < 256; n++)
            {
                // Each entry shifts its index right eight times, XORing in the fixed constant
                // whenever the bit shifted out is 1. Index 0 never has a set bit, so Table[0] is
                // 0.
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    if ((c & 1) != 0)
                    {
                        c = ((c >> 1) ^ 0xedb88320u);
                    }
                    else
                    {
                        c = c >> 1;
                    }
                }

                Table[n] = c;
            }
        }

        /// <summary>
        /// Calculates the CRC32 of the given data
        /// </summary>        
        public static uint Calculate(byte[] data)
        {
            uint c = 0xffffffffu;
            for (int n = 0; n < data.Length; n++)
            {
                // The low byte of the running value XOR the input byte picks the entry. For
                // example, a start value of 0xffffffff and a byte of 0x00 give index 0xff.
                uint index = (c ^ data[n]) & 0xff;
                // The running value shifts right by one byte and takes on the table entry. This
                // handles eight bits per step.
                c = (c >> 8) ^ Table[index];
            }

            return c ^ 0xffffffffu;
        }

        /// <summary>
        /// Calculates the CRC32 of the given data
        /// </summary>        
        public static uint Calculate(List<byte> data)
        {
            uint c = 0xffffffffu;
            for (int n = 0; n < data.Count; n++)
            {
                uint index = (c ^ data[n]) & 0xff;
                c = (c >> 8) ^ Table[index];
            }

            return c ^ 0xffffffffu;
        }


        /// <summary>
        /// Calculates the CRC32 of the given data
        /// </summary>        
        public static uint Calculate(byte[] data, byte[] followingData)
        {
            uint c = 0xffffffffu;
            // The running value carries straight from the first array into the second. The result
            // therefore equals Calculate over the two arrays joined end to end, with no combined
            // array built.
            uint index = 0;
            for (int n = 0; n < data.Length; n++)
            {
                index = (c ^ data[n]) & 0xff;
                c = (c >> 8) ^ Table[index];
            }

            for (int n = 0; n < followingData.Length; n++)
            {
                index = (c ^ followingData[n]) & 0xff;
                c = (c >> 8) ^ Table[index];
            }

            return c ^ 0xffffffffu;
        }
    }
}
