/*
 * Three standalone helpers whose only shared state is a cached CRC table. Zip writes an
 * uncompressed archive from in-memory name/content pairs. Ics builds the text of a one-event
 * iCalendar file with two display reminders. WebPdf downloads an https link into memory and passes
 * the bytes to Keep, which places them at the destination only after a PDF check passes. WebPdf
 * reports failure as false plus a plain reason in why, while Zip and Ics let exceptions from bad
 * input propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CyreVan.AISearch
{
    // A .zip file is small and regular enough to write directly: each file is stored raw (no
    // compression) inside a "local file" record, and the records are listed again at the end.
    static class Zip
    {
        /// <summary>
        /// Built on first use from the reflected CRC-32 polynomial 0xEDB88320; the null check is
        /// not locked, so two threads may both build it, and the table is only shared once it
        /// is complete.
        /// </summary>
        static uint[] table;
        /// <summary>
        /// Table-driven CRC-32 as zip expects: start at all ones, fold in each byte through the
        /// table, then invert; an empty array gives 0.
        /// </summary>
        static uint Crc(byte[] b)
        {
            if (table == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    // Eight shift steps, one per bit, XOR in the polynomial whenever the bit
                    // shifted out is 1.
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                table = t;
            }
            uint crc = 0xFFFFFFFF;
            foreach (byte x in b) crc = table[(crc ^ x) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }

        // Each entry is a name (inside the archive) and its full contents.
        public static void Write(Stream s, List<KeyValuePair<string, byte[]>> entries)
        {
            // The writers are never disposed, so the caller's stream stays open; offsets are taken
            // from s.Position, so the stream must report its position.
            BinaryWriter w = new BinaryWriter(s);
            // Directory entries are gathered in memory during the same loop because they must
            // follow every file record.
            MemoryStream cd = new MemoryStream();
            BinaryWriter wc = new BinaryWriter(cd);
            DateTime now = DateTime.Now;
            // DOS time packs hour, minute and halved seconds, so 14:37:45 gives
            // (14<<11)|(37<<5)|22 = 29878.
            ushort tm = (ushort)((now.Hour << 11) | (now.Minute << 5) | (now.Second / 2));
            // Years since 1980 go in the top seven bits, then month and day; every entry gets this
            // same stamp.
            ushort dt = (ushort)(((now.Year - 1980) << 9) | (now.Month << 5) | now.Day);

            foreach (KeyValuePair<string, byte[]> e in entries)
            {
                byte[] name = Encoding.UTF8.GetBytes(e.Key);
                uint crc = Crc(e.Value);
                // Sizes and offsets are written as 32-bit fields and counts as 16-bit fields.
                uint offset = (uint)s.Position;

                // Local file record.
                w.Write(0x04034B50u);
                w.Write((ushort)20);                 // version needed
                w.Write((ushort)0x0800);             // file names are UTF-8
                w.Write((ushort)0);                  // stored, not compressed
                w.Write(tm);
                w.Write(dt);
                w.Write(crc);
                w.Write((uint)e.Value.Length);       // compressed size
                w.Write((uint)e.Value.Length);       // uncompressed size
                w.Write((ushort)name.Length);
                w.Write((ushort)0);                  // no extra fields
                w.Write(name);
                w.Write(e.Value);

                // Matching entry for the directory at the end.
                wc.Write(0x02014B50u);
                wc.Write((ushort)20);                // version made by
                wc.Write((ushort)20);                // version needed
                wc.Write((ushort)0x0800);
                wc.Write((ushort)0);
                wc.Write(tm);
                wc.Write(dt);
                wc.Write(crc);
                wc.Write((uint)e.Value.Length);
                wc.Write((uint)e.Value.Length);
                wc.Write((ushort)name.Length);
                wc.Write((ushort)0);                 // no extra fields
                wc.Write((ushort)0);                 // no comment
                wc.Write((ushort)0);                 // starts on disk 0
                wc.Write((ushort)0);                 // internal flags
                wc.Write((uint)0);                   // external flags
                wc.Write(offset);
                wc.Write(name);
            }
            // Flushing before reading Position makes the directory offset count every byte written
            // so far.
            w.Flush();
            uint cdOffset = (uint)s.Position;
            byte[] central = cd.ToArray();
            w.Write(central);
            w.Write(0x06054B50u);
            w.Write((ushort)0);
            w.Write((ushort)0);
            // The on-disk count and the total count are equal because the archive is a single
            // piece.
            w.Write((ushort)entries.Count);
            w.Write((ushort)entries.Count);
            w.Write((uint)central.Length);
            w.Write(cdOffset);
            w.Write((ushort)0);
            w.Flush();
        }
    }

    static class Ics
    {
        // Escape text for iCalendar: backslash, semicolon, comma, newlines.
        static string E(string s)
        {
            // Backslashes are doubled first, so the backslashes added for other characters are not
            // doubled again; "a,b;c" becomes "a\,b\;c", CR is dropped and LF becomes the two
            // characters \n.
            return (s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r", "").Replace("\n", "\\n");
        }

        // iCalendar lines are folded at 75 bytes, continuation lines start with a space.
        static string Fold(string line)
        {
            StringBuilder sb = new StringBuilder();
            // With 73 bytes per chunk, the first line has at most 73 bytes and each continuation
            // line, with its leading space, at most 74, both under 75; CRLF is not counted. An
            // empty line returns "".
            int i = 0, limit = 73;
            while (i < line.Length)
            {
                int n = 0, bytes = 0;
                while (i + n < line.Length)
                {
                    // A surrogate pair is measured and kept as one character, so a fold never
                    // splits it.
                    int u = char.IsHighSurrogate(line[i + n]) && i + n + 1 < line.Length ? 2 : 1;
                    // Bytes are counted in UTF-8, so a chunk of three-byte characters holds only
                    // 24 of them.
                    int b = Encoding.UTF8.GetByteCount(line.Substring(i + n, u));
                    if (bytes + b > limit) break;
                    bytes += b; n += u;
                }
                if (sb.Length > 0) sb.Append("\r\n ");
                sb.Append(line.Substring(i, n));
                i += n;
            }
            return sb.ToString();
        }

        /// <summary>
        /// ymd must be yyyy-MM-dd and hhmm must be empty or H:mm/HH:mm, or ParseExact throws; hhmm
        /// and source must not be null because their Length is read.
        /// </summary>
        public static string Event(string job, string what, string ymd, string hhmm, string source)
        {
            DateTime day = DateTime.ParseExact(ymd, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // A fresh random UID on each call means two calls for the same deadline produce two
            // distinct events.
            string uid = Guid.NewGuid().ToString("N") + "@aisearch.cyrevan";
            List<string> L = new List<string>
            {
                "BEGIN:VCALENDAR",
                "VERSION:2.0",
                "PRODID:-//CyreVan & Company//AI Search 1.37.0//EN",
                "CALSCALE:GREGORIAN",
                "METHOD:PUBLISH",
                "BEGIN:VEVENT",
                "UID:" + uid,
                "DTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture)
            };
            if (hhmm.Length > 0)
            {
                // "9:30" has length 4 and is padded to "09:30" to fit HH:mm.
                DateTime start = DateTime.ParseExact(ymd + " " + (hhmm.Length == 4 ? "0" + hhmm : hhmm), "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                // The times carry neither Z nor TZID, so they are floating local times.
                L.Add("DTSTART:" + start.ToString("yyyyMMdd'T'HHmmss", System.Globalization.CultureInfo.InvariantCulture));
                L.Add("DTEND:" + start.AddMinutes(30).ToString("yyyyMMdd'T'HHmmss", System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                L.Add("DTSTART;VALUE=DATE:" + day.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
                // The all-day end is the next day because DTEND is exclusive.
                L.Add("DTEND;VALUE=DATE:" + day.AddDays(1).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
            }
            L.Add("SUMMARY:" + E(job + ": " + what));
            L.Add("DESCRIPTION:" + E((source.Length > 0 ? "Source: " + source + "\n" : "") + "AI Search tool created by QuaveVan, made for CyreVan & Company."));
            L.Add("TRANSP:TRANSPARENT");
            L.Add("BEGIN:VALARM");
            L.Add("ACTION:DISPLAY");
            L.Add("DESCRIPTION:" + E(job + ": " + what));
            // The first reminder fires two days before the start.
            L.Add("TRIGGER:-P2D");
            L.Add("END:VALARM");
            L.Add("BEGIN:VALARM");
            L.Add("ACTION:DISPLAY");
            L.Add("DESCRIPTION:" + E(job + ": " + what));
            // Timed events get a second reminder two hours before the start; all-day events get
            // one eight hours after the day's start, at 08:00.
            L.Add(hhmm.Length > 0 ? "TRIGGER:-PT2H" : "TRIGGER:PT8H");
            L.Add("END:VALARM");
            L.Add("END:VEVENT");
            L.Add("END:VCALENDAR");
            // Every line is folded, the lines are joined with CRLF, and the text ends with a final
            // CRLF.
            return string.Join("\r\n", Enumerable.Select<string, string>(L, Fold)) + "\r\n";
        }
    }

    // Fetch a PDF from an https link and keep it once it is checked to be a readable PDF.
    // A link that returns a web page instead is refused.
    static class WebPdf
    {
        /// <summary>
        /// Returns true only when dest now holds a checked PDF; every exception, including those
        /// from Keep, is caught and turned into the why text.
        /// </summary>
        public static bool Fetch(string url, string dest, out string why)
        {
            why = null;
            Uri uri;
            // Only absolute https links pass; http links and relative paths stop here.
            if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                why = "give a full https:// link to the PDF";
                return false;
            }
            try
            {
                // This ORs TLS 1.2 into a process-wide setting, so any protocols already enabled
                // stay on and later requests in the process are affected too.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                req.Timeout = 45000;
                req.ReadWriteTimeout = 45000;
                req.AllowAutoRedirect = true;
                req.MaximumAutomaticRedirections = 5;
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) AI-Search/1.37.0";
                req.Accept = "application/pdf,*/*";
                // GetResponse throws WebException on an error status, and the handler below turns
                // that into the status code and text.
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (Stream data = resp.GetResponseStream())
                using (MemoryStream mem = new MemoryStream())
                {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = data.Read(buf, 0, buf.Length)) > 0)
                    {
                        mem.Write(buf, 0, n);
                        // The cap is checked after each 64 KB read, so up to 41,943,040 bytes plus
                        // one buffer are held before the download is refused.
                        if (mem.Length > 40L * 1024 * 1024) { why = "the file is over 40 MB"; return false; }
                    }
                    return Keep(mem.ToArray(), dest, out why);
                }
            }
            catch (System.Net.WebException e)
            {
                // Response is null when no answer arrived at all, for example on a timeout.
                System.Net.HttpWebResponse hr = e.Response as System.Net.HttpWebResponse;
                why = hr != null ? "the site answered " + ((int)hr.StatusCode).ToString() + " " + hr.StatusDescription
                                 : "the download failed (" + e.Message + ")";
                return false;
            }
            catch (Exception e)
            {
                why = "the download failed (" + e.Message + ")";
                return false;
            }
        }

        /// <summary>
        /// On any failure dest is left as it was and the temporary file is removed where possible.
        /// </summary>
        public static bool Keep(byte[] data, string dest, out string why)
        {
            why = null;
            int at = -1;
            // Look for "%PDF" near the start of the data.
            for (int i = 0; i + 4 < Math.Min(data.Length, 1024); i++)
            {
                // The marker must start at offset 0 to 1019 and have at least one byte after it,
                // because the loop keeps i + 4 below the 1024-byte window.
                if (data[i] == 0x25 && data[i + 1] == 0x50 && data[i + 2] == 0x44 && data[i + 3] == 0x46) { at = i; break; }
            }
            if (at < 0)
            {
                why = "the link did not return a PDF (it is probably a web page: find the direct PDF link)";
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // Writing to dest + ".part" first means dest never holds bytes that failed the check.
            string tmp = dest + ".part";
            File.WriteAllBytes(tmp, data);
            try
            {
                using (Pdfium.Doc d = new Pdfium.Doc(tmp))
                    if (d.Pages < 1) why = "the PDF has no pages";
                // This runs after the using block has disposed the document, so the temporary file
                // is deleted only once the document is closed.
                if (why != null) { try { File.Delete(tmp); } catch { } return false; }
            }
            catch (Exception e)
            {
                try { File.Delete(tmp); } catch { }
                why = "the PDF cannot be read (" + e.Message + ")";
                return false;
            }
            // File.Move does not overwrite an existing file, so any earlier copy is removed first;
            // dest is briefly absent between the two calls.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
            return true;
        }
    }
}
