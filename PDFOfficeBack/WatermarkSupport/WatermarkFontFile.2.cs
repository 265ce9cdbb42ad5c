/*
 * Extracts one face from a TrueType/OpenType font file, or from a file holding several faces, as a
 * standalone font that keeps every table, but only after the embedding flags allow it.
 * ReadEmbeddableFace checks each offset with Range and copies the header and every table into a
 * new buffer, padding each table to 4 bytes. It then recomputes each table checksum with Sum and
 * writes the whole-file adjustment word last. U16, U32 and Put32 read and write big-endian
 * integers, as the format requires.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WatermarkSupport
{
    public static class WatermarkFontFile
    {
        private static ushort U16(byte[] b, int p)
        {
            return (ushort)((b[p] << 8) | b[p + 1]);
        }

        private static uint U32(byte[] b, int p)
        {
            return ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3];
        }

        private static void Put32(byte[] b, int p, uint n)
        {
            for (int i = 3; i >= 0; i--) { b[p + i] = (byte)n; n >>= 8; }
        }

        private static void Range(byte[] b, int p, int count)
        {
            // Comparing p with b.Length - count avoids the overflow p + count could hit. Any
            // failure throws InvalidDataException.
            if (p < 0 || count < 0 || p > b.Length - count) throw new InvalidDataException("Invalid font table.");
        }

        /// <summary>
        /// Adds the bytes as big-endian 32-bit words with wraparound, zero-padding a short final
        /// word. Example: 5 bytes give the first word plus the fifth byte shifted left 24 bits.
        /// </summary>
        private static uint Sum(byte[] b, int p, int count)
        {
            uint s = 0;
            for (int i = 0; i < count; i += 4)
            {
                uint x = 0;
                for (int j = 0; j < 4; j++) x = (x << 8) | (i + j < count ? b[p + i + j] : (byte)0);
                unchecked { s += x; }
            }
            return s;
        }

        public static byte[] ReadEmbeddableFace(string path, int faceIndex)
        {
            byte[] b = System.IO.File.ReadAllBytes(path);
            Range(b, 0, 12);
            int font = 0;
            // When the file has several faces, the face count sits at offset 8 and face offsets
            // follow from 12, 4 bytes each. A single-face file accepts only index 0, starting at
            // offset 0.
            if (U32(b, 0) == 0x74746366)
            {
                int n = checked((int)U32(b, 8));
                if (faceIndex < 0 || faceIndex >= n) throw new InvalidDataException("Invalid font face index.");
                Range(b, 12, checked(n * 4));
                font = checked((int)U32(b, 12 + faceIndex * 4));
            }
            else if (faceIndex != 0) throw new InvalidDataException("Invalid font face index.");

            Range(b, font, 12);
            uint v = U32(b, font);
            if (v != 0x00010000 && v != 0x4F54544F && v != 0x74727565) throw new InvalidDataException("Unsupported font format.");
            int tables = U16(b, font + 4);
            Range(b, font + 12, checked(tables * 16));
            var source = new List<(uint tag, int off, int len)>();
            bool ok = false;
            for (int i = 0; i < tables; i++)
            {
                int r = font + 12 + i * 16; uint tag = U32(b, r); int off = checked((int)U32(b, r + 8)), len = checked((int)U32(b, r + 12));
                Range(b, off, len); source.Add((tag, off, len));
                if (tag == 0x4F532F32)
                {
                    if (len < 10) throw new InvalidDataException("Invalid font embedding information.");
                    ushort version = U16(b, off); ushort flags = U16(b, off + 8); int type = flags & 0xF;
                    // Embedding is accepted when the low 4 flag bits are 0 or 8, or, for version 2
                    // and below, when bit 3 is set. From version 2 on, the 0x300 bits must also be
                    // clear. Example: version 3 with flags 0x0008 passes, while flags 0x0208
                    // fails.
                    bool editable = ((type == 0 || type == 8) || (version <= 2 && ((type & 8) != 0))) && (version <= 1 || (flags & 0x300) == 0);
                    ok = editable;
                }
            }
            if (!ok) throw new InvalidDataException("The font does not allow editable/installable outline embedding with subsetting.");
            // Size is the 12-byte header, 16 bytes per table record, then each table rounded up to
            // a multiple of 4, so a 13-byte table takes 16.
            int outputSize = 12 + tables * 16;
            foreach (var t in source) outputSize = checked(outputSize + ((t.len + 3) & ~3));
            byte[] o = new byte[outputSize];
            // The chosen face's 12-byte header is copied unchanged, so its table count matches the
            // directory written below.
            System.Buffer.BlockCopy(b, font, o, 0, 12);
            int offset = 12 + tables * 16, head = -1;
            for (int i = 0; i < source.Count; i++)
            {
                var t = source[i];
                int pos = 12 + i * 16;
                System.Buffer.BlockCopy(b, t.off, o, offset, t.len);
                // This table's word at offset 8 is zeroed before its checksum is taken, and its
                // position is kept for the final adjustment.
                if (t.tag == 0x68656164 && t.len >= 12) { head = offset; Put32(o, offset + 8, 0); }
                Put32(o, pos, t.tag); Put32(o, pos + 4, Sum(o, offset, t.len)); Put32(o, pos + 8, (uint)offset); Put32(o, pos + 12, (uint)t.len);
                offset += ((t.len + 3) & ~3);
            }
            // With all tables in place, that word becomes the constant minus the sum of the whole
            // output.
            if (head >= 0) Put32(o, head + 8, unchecked(0xB1B0AFBAu - Sum(o, 0, o.Length)));
            return o;
        }
    }
}
