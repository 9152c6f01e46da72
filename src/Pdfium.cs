/*
 * Unpacks a gzip-compressed pdfium.dll embedded in the program, checks it by SHA-256, loads it by
 * full path, and wraps the library to read page text, pick out a drawing's sheet number and render
 * part of a page as a grayscale PNG. Init must finish before any native call, and the Doc
 * constructor runs it first. A Doc keeps a pinned copy of the file's bytes for as long as its
 * native handle is open. Render turns the native BGRA bitmap into one gray byte per pixel and
 * hands it to Png.Gray, which writes the PNG by hand with its own CRC-32 and Adler-32.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyreVan.AISearch
{
    internal static class Pdfium
    {
        // pdfium.dll now lives inside the program. It is pulled out of the .exe
        // once, checked against its own SHA-256, and loaded by full path, so
        // nothing else on the PC is picked up in its place.
        private const string Dll = "pdfium.dll";
        public static readonly object Gate = new object(); // the library is not thread safe
        /// <summary>
        /// Set only after the library has loaded and been initialised; read and written under gate,
        /// so concurrent first calls initialise only once.
        /// </summary>
        private static bool ready;
        private static readonly object gate = new object();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void FPDF_InitLibrary();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size, [MarshalAs(UnmanagedType.LPStr)] string password);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern uint FPDF_GetLastError();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void FPDFText_ClosePage(IntPtr tp);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int FPDFText_CountChars(IntPtr tp);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int FPDFText_GetText(IntPtr tp, int start, int count, [Out] ushort[] result);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern uint FPDFText_GetUnicode(IntPtr tp, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern double FPDFText_GetFontSize(IntPtr tp, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int FPDFBitmap_FillRect(IntPtr bmp, int left, int top, int width, int height, uint color);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void FPDF_RenderPageBitmap(IntPtr bmp, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bmp);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int FPDFBitmap_GetStride(IntPtr bmp);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void FPDFBitmap_Destroy(IntPtr bmp);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryW(string path);

        /// <summary>
        /// Hashes the file and compares it as lowercase hex, the same form Init builds. Any I/O
        /// failure, such as a missing or locked file, counts as a mismatch.
        /// </summary>
        private static bool SameFile(string path, string sha256Hex)
        {
            try
            {
                using (SHA256 hash = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                    return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == sha256Hex;
            }
            catch { return false; }
        }

        public static void Init()
        {
            lock (gate)
            {
                if (ready) return;
                byte[] bytes;
                // The resource name must match exactly; GetManifestResourceStream returns null
                // when it is absent, which the next line turns into an error.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("pdfium.dll.gz"))
                {
                    if (stream == null) throw new Exception("PDF engine missing from the program");
                    using (GZipStream gz = new GZipStream(stream, CompressionMode.Decompress))
                    using (MemoryStream ms = new MemoryStream()) { gz.CopyTo(ms); bytes = ms.ToArray(); }
                }
                string hex;
                using (SHA256 hash = SHA256.Create()) hex = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();

                // The folder is named by the first 12 hex digits of the hash, so each different
                // embedded build gets its own folder and never overwrites another's copy.
                string dir = Path.Combine(U.AppData, "engine", hex.Substring(0, 12));
                string path = Path.Combine(dir, Dll);
                // The name contains its own SHA-256, so the file on disk must hash to the same
                // thing. If a copy that is there does not, that copy has been changed by another
                // program: set it aside and write a good one.
                if (File.Exists(path) && !SameFile(path, hex))
                {
                    U.Note("PDF engine on disk did not match; replacing it");
                    // Attributes are cleared first so a read-only copy can still be deleted. If
                    // deletion fails, the file stays and the check after writing throws.
                    try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } catch (Exception ex) { U.Note("replace PDF engine", ex); }
                }
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(dir);
                    // A random suffix keeps two processes from writing the same temporary file.
                    string tmp = path + "." + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(tmp, bytes);
                    // Another copy of the program may be writing the same file at the same time.
                    // If the file is already there when the move is tried, theirs is kept.
                    try { if (!File.Exists(path)) File.Move(tmp, path); } catch { }
                    // The temporary file remains only if the move was skipped or failed, and it is
                    // removed here.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
                // Checked again after writing, which catches a bad copy that could not be deleted
                // or a copy written by another process.
                if (!SameFile(path, hex))
                    throw new Exception("the PDF engine file was changed by another program and could not be replaced (" + path + ")");

                // Once a module named pdfium.dll is loaded from this path, Windows binds the
                // DllImport calls above to it instead of searching for the bare name.
                if (LoadLibraryW(path) == IntPtr.Zero)
                    throw new Exception("could not load the PDF engine (" + Marshal.GetLastWin32Error() + ")");
                FPDF_InitLibrary();
                ready = true;
            }
        }

        /// <summary>
        /// One open PDF. Create it, call Text or Render per page, then Dispose. Neither method
        /// takes a lock itself.
        /// </summary>
        public class Doc : IDisposable
        {
            public IntPtr H;
            /// <summary>
            /// FPDF_LoadMemDocument64 reads from the caller's buffer and does not copy it, so the
            /// bytes stay pinned until the document is closed.
            /// </summary>
            GCHandle pin;
            public int Pages;
            public string Path;

            public Doc(string path)
            {
                Pdfium.Init(); // the first drawing or PDF call takes care of this
                Path = path;
                byte[] file = File.ReadAllBytes(path);
                pin = GCHandle.Alloc(file, GCHandleType.Pinned);
                H = FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (UIntPtr)(ulong)file.Length, null);
                if (H == IntPtr.Zero)
                {
                    uint err = FPDF_GetLastError();
                    pin.Free();
                    // Dispose is never reached when a constructor throws, so the pin is released
                    // here. Error 4 is reported as a password and error 3 as an unreadable file.
                    throw new Exception(err == 4 ? "password protected" : err == 3 ? "not a readable PDF" : "PDF engine error " + err);
                }
                Pages = FPDF_GetPageCount(H);
            }

            public void Dispose()
            {
                // A second Dispose does nothing, because H is zeroed and the pin is freed only
                // while allocated.
                if (H != IntPtr.Zero) { FPDF_CloseDocument(H); H = IntPtr.Zero; }
                if (pin.IsAllocated) pin.Free();
            }

            /// <summary>
            /// Returns the page's text, or "" when the page or its text layer can't load or has no
            /// characters. sheet is set only for pages big enough to be drawings.
            /// </summary>
            public string Text(int index, out string sheet)
            {
                sheet = null;
                IntPtr page = FPDF_LoadPage(H, index);
                if (page == IntPtr.Zero) return "";
                try
                {
                    // Page sizes are in points (1/72 inch), so the threshold is about 17.4 inches.
                    // A letter page (612×792) is not a drawing; a 24×36 inch sheet (1728×2592) is.
                    bool drawing = Math.Max(FPDF_GetPageWidthF(page), FPDF_GetPageHeightF(page)) > 1250f;
                    IntPtr text = FPDFText_LoadPage(page);
                    if (text == IntPtr.Zero) return "";
                    try
                    {
                        int n = FPDFText_CountChars(text);
                        if (n <= 0) return "";
                        // Capping the count keeps the buffer to at most about 6 MB of UTF-16.
                        if (n > 3000000) n = 3000000;
                        // The extra slot holds the terminating zero that FPDFText_GetText writes
                        // and counts in its return value. So for 5 characters got is 6 and 5 are
                        // appended; got of 0 appends nothing.
                        ushort[] buf = new ushort[n + 1];
                        int got = FPDFText_GetText(text, 0, n, buf);
                        StringBuilder sb = new StringBuilder(n);
                        for (int i = 0; i < Math.Max(0, got - 1); i++) sb.Append((char)buf[i]);
                        if (drawing) sheet = SheetNumber(text, n);
                        return FontShift.Fix(sb.ToString());
                    }
                    finally { FPDFText_ClosePage(text); }
                }
                finally { FPDF_ClosePage(page); }
            }

            // a drawing may write its sheet number in its own font, where the letters are shifted.
            // The biggest run of text that looks like a sheet number is taken.
            static string SheetNumber(IntPtr tp, int n)
            {
                // A word's size is the largest font size among its characters.
                string best = null; double bestSize = 0;
                StringBuilder word = new StringBuilder();
                double size = 0; bool symbol = false;
                for (int i = 0; i <= n; i++)
                {
                    uint u = i < n ? FPDFText_GetUnicode(tp, i) : ' ';
                    char c = u < 0x10000 ? (char)u : ' ';
                    // Code points above 0xFFFF cannot fit in one char, so they become a space and
                    // also end the word.
                    bool sep = u == 0 || u == 3 || u == '\t' || u == '\n' || u == '\r' || char.IsWhiteSpace(c) || u >= 0x10000;
                    if (!sep && u < 32) symbol = true; // a character this file numbers inside a symbol font
                    if (sep)
                    {
                        // Only words of 2 to 12 characters are tried, after shifting symbol-font
                        // text and trimming brackets and punctuation.
                        if (word.Length >= 2 && word.Length <= 12)
                        {
                            string s = (symbol ? FontShift.Shift(word.ToString()) : word.ToString()).Trim('(', ')', ',', ':', ';');
                            // Because of >=, a later match of equal size replaces an earlier one.
                            // Example: "A-101" at 24 pt beats "S2" at 12 pt, and text under 9 pt
                            // is never taken.
                            if (SheetRx.IsMatch(s) && s.Any(char.IsDigit) && size >= bestSize && size >= 9) { best = s; bestSize = size; }
                        }
                        word.Clear(); size = 0; symbol = false;
                    }
                    else { word.Append(c); double charSize = FPDFText_GetFontSize(tp, i); if (charSize > size) size = charSize; }
                }
                return best;
            }

            /// <summary>
            /// Accepts 1–3 capitals, an optional '-' or '.', 1–4 digits, an optional decimal part
            /// of 1–3 digits with an optional letter, and an optional final letter. "A-101", "M1.2"
            /// and "E2.01A" all match.
            /// </summary>
            static readonly Regex SheetRx = new Regex(@"^[A-Z]{1,3}[-.]?\d{1,4}(?:\.\d{1,3}[A-Z]?)?[A-Z]?$", RegexOptions.Compiled);

            /// <summary>
            /// x, y, cw and ch are fractions of the page giving the crop's top-left corner and
            /// size. longEdge is the target pixel length of the crop's longer side.
            /// </summary>
            public byte[] Render(int index, double x, double y, double cw, double ch, int longEdge, out int outW, out int outH)
            {
                IntPtr page = FPDF_LoadPage(H, index);
                if (page == IntPtr.Zero) throw new Exception("page could not be opened");
                try
                {
                    double pw = FPDF_GetPageWidthF(page), ph = FPDF_GetPageHeightF(page);
                    // Example: a whole 2592×1728 page with longEdge 2000 gives scale 0.772, so the
                    // output is 2000×1333.
                    double scale = longEdge / Math.Max(cw * pw, ch * ph);
                    // 600/72 is 600 dpi. A 0.1×0.1 crop of a 612×792 page asking for 2000 would
                    // need 25.3 pixels per point; it is capped to 8.33, so the full page is
                    // 5100×6600 and the crop is 510×660.
                    scale = Math.Min(scale, 600.0 / 72.0); // no drawn input needs more, and it is far faster
                    int fullW = (int)Math.Round(pw * scale), fullH = (int)Math.Round(ph * scale);
                    // Math.Max keeps the bitmap at least 1×1 even for a zero-size crop.
                    outW = Math.Max(1, (int)Math.Ceiling(cw * fullW));
                    outH = Math.Max(1, (int)Math.Ceiling(ch * fullH));
                    IntPtr bmp = FPDFBitmap_Create(outW, outH, 0); // BGRA
                    if (bmp == IntPtr.Zero) throw new Exception("not enough memory for this image");
                    try
                    {
                        // Areas the page does not paint come out white instead of holding whatever
                        // the new buffer contained.
                        FPDFBitmap_FillRect(bmp, 0, 0, outW, outH, 0xFFFFFFFF);
                        // The whole page is laid out at full size with a negative offset, so the
                        // crop's corner lands at the bitmap origin and everything outside is
                        // clipped.
                        FPDF_RenderPageBitmap(bmp, page, -(int)Math.Round(x * fullW), -(int)Math.Round(y * fullH), fullW, fullH, 0, 1);
                        // Rows can be padded beyond outW*4 bytes, so each row is read from its
                        // stride offset.
                        int stride = FPDFBitmap_GetStride(bmp);
                        byte[] raw = new byte[stride * outH];
                        Marshal.Copy(FPDFBitmap_GetBuffer(bmp), raw, 0, raw.Length);
                        byte[] gray = new byte[outW * outH];
                        for (int row = 0; row < outH; row++)
                        {
                            // Luma weights 0.299, 0.587 and 0.114 are applied in thousandths. Pure
                            // red (R 255) becomes 255*299/1000 = 76.
                            int src = row * stride, dst = row * outW;
                            for (int col = 0; col < outW; col++, src += 4)
                                gray[dst + col] = (byte)((raw[src + 2] * 299 + raw[src + 1] * 587 + raw[src] * 114) / 1000); // BGRA order
                        }
                        return Png.Gray(gray, outW, outH);
                    }
                    finally { FPDFBitmap_Destroy(bmp); }
                }
                finally { FPDF_ClosePage(page); }
            }
        }
    }

    internal static class Png
    {
        /// <summary>
        /// Built on the first Crc call and kept for later calls.
        /// </summary>
        static uint[] crcTable;

        /// <summary>
        /// Uses the reflected CRC-32 polynomial that PNG uses. The running value is passed in and
        /// returned, so the caller can continue it across the type and data and must apply the
        /// initial all-ones value and the final XOR itself.
        /// </summary>
        static uint Crc(byte[] data, int off, int len, uint crc)
        {
            if (crcTable == null)
            {
                uint[] t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            for (int i = 0; i < len; i++) crc = crcTable[(crc ^ data[off + i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            // PNG stores lengths big-endian; reversing turns BitConverter's little-endian bytes
            // around.
            byte[] len = BitConverter.GetBytes(data.Length); Array.Reverse(len);
            s.Write(len, 0, 4);
            byte[] t = Encoding.ASCII.GetBytes(type);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            // The CRC covers the type and data but not the length.
            uint crc = Crc(t, 0, 4, 0xFFFFFFFFu);
            crc = Crc(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            byte[] c = BitConverter.GetBytes(crc); Array.Reverse(c);
            s.Write(c, 0, 4);
        }

        // 8-bit grayscale. Nearly every pixel of a drawing is white, which PNG packs into
        // almost nothing, so it is the compact choice; filter 1 (sub) ahead of the deflate
        // packs the fine strokes better. Far faster than Bitmap.GetPixel/.Save.
        public static byte[] Gray(byte[] px, int w, int h)
        {
            MemoryStream raw = new MemoryStream();
            // Each stored row is one filter-type byte followed by w pixels.
            byte[] row = new byte[w + 1];
            for (int y = 0; y < h; y++)
            {
                row[0] = 1;
                int src = y * w;
                row[1] = px[src];
                // Each byte is stored minus its left neighbour, wrapping mod 256; the first pixel
                // is kept as is. Example: 255,255,0 becomes 255,0,1.
                for (int x = 1; x < w; x++) row[x + 1] = (byte)(px[src + x] - px[src + x - 1]);
                raw.Write(row, 0, row.Length);
            }
            byte[] pixels = raw.ToArray();
            MemoryStream z = new MemoryStream();
            // DeflateStream writes raw deflate, so the zlib header is added here and the Adler-32
            // appended after. leaveOpen keeps z usable once disposing d flushes the final block.
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (DeflateStream d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(pixels, 0, pixels.Length);
            uint a = 1, b = 0;
            // Adler-32 runs over the uncompressed filtered rows, modulo 65521.
            foreach (byte v in pixels) { a = (a + v) % 65521; b = (b + a) % 65521; }
            // Written big-endian with b in the high half and a in the low half.
            byte[] adler = BitConverter.GetBytes(b << 16 | a); Array.Reverse(adler);
            z.Write(adler, 0, 4);

            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            byte[] header = new byte[13];
            byte[] widthBytes = BitConverter.GetBytes(w); Array.Reverse(widthBytes); Buffer.BlockCopy(widthBytes, 0, header, 0, 4);
            byte[] heightBytes = BitConverter.GetBytes(h); Array.Reverse(heightBytes); Buffer.BlockCopy(heightBytes, 0, header, 4, 4);
            // Bit depth 8, colour type 0 (grayscale), then default compression and filter methods
            // and no interlace.
            header[8] = 8; header[9] = 0; header[10] = 0; header[11] = 0; header[12] = 0;
            Chunk(png, "IHDR", header);
            // All compressed data goes into a single IDAT chunk.
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
    }
}
