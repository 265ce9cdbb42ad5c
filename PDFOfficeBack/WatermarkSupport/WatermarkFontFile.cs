/*
 * Copies one face out of a font file or font collection into a standalone font image, and throws
 * if the face's embedding word does not permit the required embedding. It reads the face's table
 * directory with bounds-checked big-endian helpers, then copies each table to a new 4-byte-aligned
 * position in directory order. Finally it recomputes every table checksum and the whole-file
 * adjustment word.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WatermarkSupport
{
    // Extracts a single face as a standalone font file, once its embedding
    // rights allow editable/installable embedding with subsetting.
    public static class WatermarkFontFile
    {
        public static byte[] ReadEmbeddableFace(string path, int faceIndex)
        {
            var data = File.ReadAllBytes(path);
            Range(data, 0, 12);
            int offset = 0;
            // A collection holds a face count at byte 8 and a 4-byte offset per face from byte 12,
            // while a single font accepts only face 0, starting at offset 0.
            if (U32(data, 0) == 0x74746366)
            {
                int count = checked((int)U32(data, 8));
                if (faceIndex < 0 || faceIndex >= count) throw new InvalidDataException("Invalid font face index.");
                Range(data, 12, checked(count * 4));
                offset = checked((int)U32(data, 12 + faceIndex * 4));
            }
            else if (faceIndex != 0) throw new InvalidDataException("Invalid font face index.");

            Range(data, offset, 12);
            var version = U32(data, offset);
            if (version != 0x00010000 && version != 0x74727565 && version != 0x4F54544F) throw new InvalidDataException("Unsupported font format.");
            int tables = U16(data, offset + 4);
            Range(data, offset + 12, checked(tables * 16));
            var records = new List<(uint Tag, int Offset, int Length)>();
            bool editable = false;
            for (int i = 0; i < tables; i++)
            {
                int p = offset + 12 + i * 16;
                var tag = U32(data, p); int start = checked((int)U32(data, p + 8)), length = checked((int)U32(data, p + 12));
                Range(data, start, length); records.Add((tag, start, length));
                if (tag != 0x4F532F32) continue;
                if (length < 10) throw new InvalidDataException("Invalid font embedding information.");
                // The embedding word is at byte 8 of the checked table. Its low four bits must be
                // 0 or 8, or have bit 8 set on revisions up to 2, and from revision 2 onward bits
                // 0x300 must be clear. If that table is absent, editable stays false.
                var revision = U16(data, start); var rights = U16(data, start + 8); int usage = rights & 0xF;
                editable = (usage is 0 or 8 || revision <= 2 && (usage & 8) != 0) && (revision <= 1 || (rights & 0x300) == 0);
            }
            if (!editable) throw new InvalidDataException("The font does not allow editable/installable outline embedding with subsetting.");

            // Size is the 12-byte header plus 16 bytes per directory record plus each table
            // rounded up to a multiple of 4, and the padding stays zero.
            int total = 12 + tables * 16;
            foreach (var record in records) total = checked(total + ((record.Length + 3) & ~3));
            var output = new byte[total];
            Buffer.BlockCopy(data, offset, output, 0, 12);
            int dataOffset = 12 + tables * 16; int head = -1;
            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i]; int position = 12 + i * 16;
                Buffer.BlockCopy(data, record.Offset, output, dataOffset, record.Length);
                // This word is zeroed before the table's checksum is taken, and later it is set so
                // that the whole output sums to the fixed constant.
                if (record.Tag == 0x68656164 && record.Length >= 12) { head = dataOffset; Put32(output, dataOffset + 8, 0); }
                Put32(output, position, record.Tag); Put32(output, position + 4, Sum(output, dataOffset, record.Length)); Put32(output, position + 8, (uint)dataOffset); Put32(output, position + 12, (uint)record.Length);
                dataOffset += (record.Length + 3) & ~3;
            }
            if (head >= 0) Put32(output, head + 8, 0xB1B0AFBA - Sum(output, 0, output.Length));
            return output;
        }
        // Reads a 16-bit big-endian word.
        private static ushort U16(byte[] b, int p) => (ushort)((b[p] << 8) | b[p + 1]);
        private static uint U32(byte[] b, int p) => ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3];
        private static void Put32(byte[] b, int p, uint n) { for (int i = 3; i >= 0; i--) { b[p + i] = (byte)n; n >>= 8; } }
        /// <summary>
        /// Comparing p with b.Length - n avoids overflowing p + n.
        /// </summary>
        private static void Range(byte[] b, int p, int n) { if (p < 0 || n < 0 || p > b.Length - n) throw new InvalidDataException("Invalid font table."); }
        /// <summary>
        /// Sums big-endian 32-bit words, padding a final partial word with zeros.
        /// </summary>
        private static uint Sum(byte[] b, int p, int n) { uint s = 0; for (int i = 0; i < n; i += 4) { uint v = 0; for (int j = 0; j < 4; j++) v = (v << 8) | (i + j < n ? b[p + i + j] : 0u); s += v; } return s; }
    }
}
