/*
 * Turns the bytes of a zip archive into a map from entry name to unpacked bytes, looked up without
 * regard to case. Read finds the end-of-central-directory record, walks the central directory from
 * it, and follows each entry to its local header for the data. FactsJobs.FromWorkbook uses the map
 * to read the parts of a workbook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace CyreVan.AISearch
{
    // Read() takes the entry list from the table of contents at the END of the zip
    // (an xlsx workbook is one), then unpacks each stored or deflated entry,
    // the deflated ones with DeflateStream.
    internal static class MiniZip
    {
        public static Dictionary<string, byte[]> Read(byte[] z)
        {
            var r = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            int eocd = -1;
            // The record is at least 22 bytes and its comment at most 65535, so scanning back
            // 70000 bytes covers it. Input shorter than 22 bytes never enters the loop and is
            // reported as not a zip.
            for (int i = z.Length - 22; i >= Math.Max(0, z.Length - 70000); i--)
                if (BitConverter.ToUInt32(z, i) == 0x06054b50) { eocd = i; break; }
            if (eocd < 0) throw new InvalidDataException("not a zip file");
            // Offset 10 holds the total entry count and offset 16 the start of the central
            // directory.
            int n = BitConverter.ToUInt16(z, eocd + 10);
            int p = (int)BitConverter.ToUInt32(z, eocd + 16);
            // Each central entry is 46 fixed bytes plus its name, extra field and comment. The
            // walk stops at the count, at the end of the data, or at the first record without the
            // central signature.
            for (int k = 0; k < n && p >= 0 && p + 46 <= z.Length; k++)
            {
                if (BitConverter.ToUInt32(z, p) != 0x02014b50) break;
                // Central header fields: method at 10, compressed size at 20, uncompressed size at
                // 24, name, extra and comment lengths at 28, 30 and 32, and local header offset at
                // 42. Values above int.MaxValue turn negative here, and such entries are skipped
                // below.
                int how = BitConverter.ToUInt16(z, p + 10), csz = (int)BitConverter.ToUInt32(z, p + 20),
                    usz = (int)BitConverter.ToUInt32(z, p + 24),
                    nl = BitConverter.ToUInt16(z, p + 28), xl = BitConverter.ToUInt16(z, p + 30),
                    cm = BitConverter.ToUInt16(z, p + 32), lh = (int)BitConverter.ToUInt32(z, p + 42);
                if (p + 46 + nl > z.Length) break;
                string name = Encoding.UTF8.GetString(z, p + 46, nl);
                // p moves on before the checks below, so a skipped entry does not end the walk.
                p += 46 + nl + xl + cm;
                if (lh < 0 || lh > z.Length - 30 || csz < 0 || usz < 0) continue;
                if (BitConverter.ToUInt32(z, lh) != 0x04034b50) continue;
                // Data starts after the local header's 30 fixed bytes plus its own name and extra
                // lengths, which can differ from the central ones.
                int data = lh + 30 + BitConverter.ToUInt16(z, lh + 26) + BitConverter.ToUInt16(z, lh + 28);
                if (data > z.Length || csz > z.Length - data) continue;
                // Method 0 is stored as is and method 8 is deflate; any other method is left out
                // of the result. A repeated name keeps the last entry.
                if (how == 0) { var raw = new byte[csz]; Buffer.BlockCopy(z, data, raw, 0, csz); r[name] = raw; }
                else if (how == 8)
                    using (var ds = new DeflateStream(new MemoryStream(z, data, csz), CompressionMode.Decompress))
                    using (var ms = new MemoryStream(Math.Max(16, Math.Min(usz, csz))))
                    {
                        var buf = new byte[81920];
                        int got;
                        bool over = false;
                        while ((got = ds.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Output beyond the entry's uncompressed size stops inflating and
                            // drops the entry, so memory for one entry stays within that size.
                            if (got > usz - ms.Length) { over = true; break; }
                            ms.Write(buf, 0, got);
                        }
                        if (!over) r[name] = ms.ToArray();
                    }
            }
            return r;
        }
    }
}
