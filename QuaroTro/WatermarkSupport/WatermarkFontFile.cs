/*
 * Reads a font file, finds one face's table directory through the collection header when present,
 * checks every table's bounds and the OS/2 embedding rights, then rebuilds that face alone. Tables
 * are copied in directory order on 4-byte boundaries, entries get new offsets and checksums, and
 * the head adjustment is set last.
 */
using System.Collections.Generic;
using System.IO;

namespace WatermarkSupport;

/// <summary>
/// Extracts a single font face from a TrueType/OpenType font or font collection
/// as a standalone font file with recomputed table checksums.
/// Fonts whose OS/2 embedding rights do not allow editable/installable embedding
/// with subsetting are rejected.
/// </summary>
public static class WatermarkFontFile
{
    private static ushort U16(byte[] b, int p) { return (ushort)((b[p] << 8) | b[p + 1]); }
    private static uint U32(byte[] b, int p) { return (uint)((b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]); }
    private static void Put32(byte[] b, int p, uint n) { for (int i = 3; i >= 0; i--) { b[p + i] = (byte)n; n >>= 8; } }
    /// <summary>
    /// Written as p &gt; Length - count so a large p plus count cannot overflow; a zero count at
    /// the buffer end passes.
    /// </summary>
    private static void Range(byte[] b, int p, int count) { if (p < 0 || count < 0 || p > b.Length - count) throw new InvalidDataException("Invalid font table."); }

    /// <summary>
    /// Adds big-endian 32-bit words and pads a short tail with zeros, so count 6 sums bytes 0–3 as
    /// one word and bytes 4, 5, 0, 0 as another.
    /// </summary>
    private static uint Sum(byte[] b, int p, int count)
    {
        uint s = 0;
        for (int i = 0; i < count; i += 4)
        {
            uint v = 0;
            for (int j = 0; j < 4; j++) v = (v << 8) | (i + j < count ? b[p + i + j] : 0u);
            s += v;
        }
        return s;
    }

    public static byte[] ReadEmbeddableFace(string path, int faceIndex)
    {
        byte[] bytes = File.ReadAllBytes(path);
        Range(bytes, 0, 12);

        int sfnt = 0;
        uint magic = U32(bytes, 0);
        if (magic == 0x74746366) // ttcf
        {
            int count = checked((int)U32(bytes, 8));
            if (faceIndex < 0 || faceIndex >= count) throw new InvalidDataException("Invalid font face index.");
            Range(bytes, 12, checked(count * 4));
            // Offset of the chosen face's own table directory; a single-face file keeps its
            // directory at 0.
            sfnt = checked((int)U32(bytes, 12 + faceIndex * 4));
        }
        else if (faceIndex != 0) throw new InvalidDataException("Invalid font face index.");

        Range(bytes, sfnt, 12);
        uint flavor = U32(bytes, sfnt);
        if (flavor is not (0x00010000 or 0x74727565 or 0x4F54544F)) throw new InvalidDataException("Unsupported font format.");

        int n = U16(bytes, sfnt + 4);
        Range(bytes, sfnt + 12, checked(n * 16));
        var rows = new List<(uint Tag, int Offset, int Length)>();
        bool embeddingAllowed = false;
        for (int i = 0; i < n; i++)
        {
            int r = sfnt + 12 + i * 16;
            uint t = U32(bytes, r);
            int offset = checked((int)U32(bytes, r + 8)), length = checked((int)U32(bytes, r + 12));
            Range(bytes, offset, length);
            rows.Add((t, offset, length));
            if (t == 0x4F532F32)
            {
                if (length < 10) throw new InvalidDataException("Invalid font embedding information.");
                ushort version = U16(bytes, offset);
                ushort fsType = U16(bytes, offset + 8);
                int permission = fsType & 0xF;
                // Accepts permission 0 or 8, and versions 0–2 also accept any value with bit 8
                // set, so 12 passes at version 2 but fails at version 3.
                bool rightsOk = permission == 0 || permission == 8 || (version <= 2 && (permission & 8) != 0);
                embeddingAllowed = rightsOk && (version <= 1 || (fsType & 0x300) == 0);
            }
        }
        // A face with no OS/2 table leaves this false and is rejected as well.
        if (!embeddingAllowed) throw new InvalidDataException("The font does not allow editable/installable outline embedding with subsetting.");

        int fileLength = 12 + n * 16;
        // Each table is padded to a multiple of 4, so a 13-byte table takes 16.
        foreach (var r in rows) fileLength = checked(fileLength + ((r.Length + 3) & ~3));
        var result = new byte[fileLength];
        Buffer.BlockCopy(bytes, sfnt, result, 0, 12);
        int dataOffset = 12 + n * 16, head = -1;
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i]; int r = 12 + i * 16;
            Buffer.BlockCopy(bytes, row.Offset, result, dataOffset, row.Length);
            // The field at offset 8 of this table is zeroed before its checksum is taken, and its
            // position is kept for the final adjustment.
            if (row.Tag == 0x68656164 && row.Length >= 12) { head = dataOffset; Put32(result, dataOffset + 8, 0); }
            Put32(result, r, row.Tag); Put32(result, r + 4, Sum(result, dataOffset, row.Length)); Put32(result, r + 8, (uint)dataOffset); Put32(result, r + 12, (uint)row.Length);
            dataOffset += (row.Length + 3) & ~3;
        }
        // Runs after all tables and entries are written, so the whole-file sum includes them while
        // the adjustment field is still zero.
        if (head >= 0) Put32(result, head + 8, 0xB1B0AFBA - Sum(result, 0, result.Length));
        return result;
    }
}
