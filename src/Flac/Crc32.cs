/*
 * Computes the standard reflected CRC-32 (polynomial 0xEDB88320, start value and final inversion
 * all ones) over a whole byte array, using a 256-entry table built once.
 */
using System;

namespace Lyriclib.Flac;

public static class Crc32
{
    private static uint[] BuildTable()
    {
        uint[] t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320u : (c >> 1);
            }
            t[i] = c;
        }
        return t;
    }

    private static readonly uint[] Table = BuildTable();

    public static uint Calculate(byte[] data)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        uint crc = 0xFFFFFFFFu;
        for (int i = 0; i < data.Length; i++)
        {
            // The low byte of crc XOR the input byte picks the table entry that replaces the eight
            // bits shifted out.
            crc = (crc >> 8) ^ Table[(crc ^ data[i]) & 0xFF];
        }
        return ~crc;
    }
}
