/*
 * Declares P/Invoke bindings to Pdfium's C API and wraps three of its operations in managed
 * helpers. Documents, pages, text pages and search handles all travel as raw IntPtr handles, and
 * each one opened must be released with its matching close call; Find does this with try/finally
 * for its text page and search handle. Save drives Pdfium's streaming writer through a managed
 * callback, Import forwards page indices, and Find turns each text match into rectangles in page
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace CyreVan.AISearch {
    // PDF package editing through the Pdfium engine (pdfium.dll): create a package,
    // import pages, find text on a page, save.
    static class PdfEdit
    {
        /// <summary>
        /// Every import below names this library and uses Cdecl, so the DLL must be loadable when
        /// the first call runs or that call throws DllNotFoundException.
        /// </summary>
        const string Dll = "pdfium.dll";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDF_CreateNewDocument();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFPage_New(IntPtr doc, int index, double width, double height);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_GetRotation(IntPtr page);
        /// <summary>
        /// Both box getters write left, bottom, right, top in that order and return zero when the
        /// box is not defined.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_GetCropBox(IntPtr page, out float l, out float b, out float r, out float t);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_GetMediaBox(IntPtr page, out float l, out float b, out float r, out float t);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_GenerateContent(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_InsertObject(IntPtr page, IntPtr obj);
        /// <summary>
        /// The font name goes out as a narrow ANSI string, while FPDFText_SetText below sends
        /// UTF-16 text.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFPageObj_NewTextObj(IntPtr doc, [MarshalAs(UnmanagedType.LPStr)] string font, float size);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFText_SetText(IntPtr textObj, [MarshalAs(UnmanagedType.LPWStr)] string text);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPageObj_SetFillColor(IntPtr obj, uint r, uint g, uint b, uint a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPageObj_SetStrokeColor(IntPtr obj, uint r, uint g, uint b, uint a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPageObj_SetStrokeWidth(IntPtr obj, float w);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFPageObj_Transform(IntPtr obj, double a, double b, double c, double d, double e, double f);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFPageObj_CreateNewRect(float x, float y, float w, float h);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFPageObj_CreateNewPath(float x, float y);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPath_LineTo(IntPtr path, float x, float y);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPath_SetDrawMode(IntPtr path, int fillmode, int stroke);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFPageObj_SetBlendMode(IntPtr obj, [MarshalAs(UnmanagedType.LPStr)] string mode);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFPageObj_NewImageObj(IntPtr doc);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFImageObj_SetBitmap(IntPtr[] pages, int count, IntPtr imageObj, IntPtr bitmap);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFImageObj_SetMatrix(IntPtr imageObj, double a, double b, double c, double d, double e, double f);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFBitmap_CreateEx(int w, int h, int format, IntPtr firstScan, int stride);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFBitmap_Destroy(IntPtr bmp);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFText_ClosePage(IntPtr tp);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFText_FindNext(IntPtr sch);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFText_GetSchResultIndex(IntPtr sch);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFText_GetSchCount(IntPtr sch);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFText_FindClose(IntPtr sch);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFText_CountRects(IntPtr tp, int start, int count);
        /// <summary>
        /// Outputs come in left, top, right, bottom order, unlike the l, b, r, t box getters and
        /// the l, r, b, t order of FPDFText_GetCharBox. The index refers to the rectangles computed
        /// by the latest FPDFText_CountRects on this text page.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFText_GetRect(IntPtr tp, int index, out double l, out double t, out double r, out double b);
        /// <summary>
        /// The search string is sent as UTF-16, and start is the character index where searching
        /// begins.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFText_FindStart(IntPtr tp, [MarshalAs(UnmanagedType.LPWStr)] string what, uint flags, int start);

        /// <summary>
        /// Sequential layout mirrors the native write struct, so the field order must not change;
        /// version must be 1 for this callback shape.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct FileWrite { public int version; public IntPtr writeBlock; }
        /// <summary>
        /// indices are zero-based pages of src and length is their count. index is the position in
        /// dest where the copies go. A zero return means failure.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDF_ImportPagesByIndex(IntPtr dest, IntPtr src, int[] indices, uint length, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_TransFormWithClip(IntPtr page, ref FsMatrix m, ref FsRect clip);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern void FPDFPage_TransformAnnots(IntPtr page, double a, double b, double c, double d, double e, double f);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDF_SaveAsCopy(IntPtr doc, ref FileWrite fw, uint flags);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFText_CountChars(IntPtr tp);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern uint FPDFText_GetUnicode(IntPtr tp, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFText_GetCharBox(IntPtr tp, int index, out double l, out double r, out double b, out double t);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_CountObjects(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFFormObj_CountObjects(IntPtr form);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr FPDFFormObj_GetObject(IntPtr form, uint index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPageObj_GetType(IntPtr obj);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPageObj_GetBounds(IntPtr obj, out float l, out float b, out float r, out float t);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPageObj_GetMatrix(IntPtr obj, out FsMatrix m);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] public static extern int FPDFPage_Flatten(IntPtr page, int flag);

        [StructLayout(LayoutKind.Sequential)] public struct FsMatrix { public float a, b, c, d, e, f; }
        /// <summary>
        /// Field order is left, top, right, bottom, which differs from the l, b, r, t order of the
        /// box getters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct FsRect { public float left, top, right, bottom; }

        // Native file-write callback used when saving into a managed stream.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int WriteBlock(IntPtr self, IntPtr data, uint size);

        /// <summary>
        /// Pdfium calls the callback once per chunk while it serializes the document, and each
        /// chunk is copied into the MemoryStream. After a successful call the stream holds the
        /// whole file, and ToArray returns it.
        /// </summary>
        public static byte[] Save(IntPtr doc)
        {
            var ms = new MemoryStream();
            WriteBlock cb = (self, data, size) => {
                int n = (int)size; var buf = new byte[n];
                // Returning 1 reports the chunk as written, and a zero return would signal a write
                // error to Pdfium.
                Marshal.Copy(data, buf, 0, n); ms.Write(buf, 0, n); return 1;
            };
            var fw = new FileWrite { version = 1, writeBlock = Marshal.GetFunctionPointerForDelegate(cb) };
            int ok = FPDF_SaveAsCopy(doc, ref fw, 2);
            // GetFunctionPointerForDelegate does not keep the delegate reachable, so this keeps cb
            // alive until the native save returns. Without it, the collector could free the
            // delegate while Pdfium is still calling through the pointer.
            GC.KeepAlive(cb);
            if (ok == 0) throw new Exception("the PDF engine could not save the package");
            return ms.ToArray();
        }

        /// <summary>
        /// The array length is passed as the count, so every entry is imported. A null indices
        /// array throws NullReferenceException before the native call. Pdfium's nonzero-on-success
        /// result is returned unchanged.
        /// </summary>
        public static int Import(IntPtr dest, IntPtr src, int[] indices, int at)
        {
            return FPDF_ImportPagesByIndex(dest, src, indices, (uint)indices.Length, at);
        }

        // Finds the text on a page (as written, then without spaces) and returns up to
        // max hit rectangles as {left, bottom, right, top}.
        public static List<float[]> Find(IntPtr page, string text, int max)
        {
            var hits = new List<float[]>();
            // Trims the text and collapses each whitespace run into one space, with null treated
            // as empty; for example "  supply \n fan " becomes "supply fan".
            string want = Regex.Replace((text ?? "").Trim(), @"\s+", " ");
            // Queries under two characters, including null or empty text, return an empty list
            // without touching the page.
            if (want.Length < 2) return hits;
            IntPtr tp = FPDFText_LoadPage(page);
            if (tp == IntPtr.Zero) return hits;
            try
            {
                // Tries the normalized text first, then the same text with spaces removed.
                // Distinct drops the second form when it equals the first, so "damper" is searched
                // only once.
                foreach (string what in new[] { want, want.Replace(" ", "") }.Distinct())
                {
                    // Flags 0 and start 0 search the whole page from its first character. A null
                    // search handle moves on to the next variant.
                    IntPtr sch = FPDFText_FindStart(tp, what, 0, 0);
                    if (sch == IntPtr.Zero) continue;
                    try
                    {
                        // The max check runs after each FindNext, so the loop ends once the limit
                        // is reached, and FindClose still runs in the finally.
                        while (FPDFText_FindNext(sch) != 0 && hits.Count < max)
                        {
                            int start = FPDFText_GetSchResultIndex(sch);
                            int count = FPDFText_GetSchCount(sch);
                            // CountRects lays out the rectangles for this match's character range,
                            // and a match broken across lines can give several. The GetRect calls
                            // below read exactly those rectangles, so they must follow this call.
                            int rects = FPDFText_CountRects(tp, start, count);
                            for (int i = 0; i < rects; i++)
                            {
                                double l, t, r, b;
                                // Min and max reorder the native left, top, right, bottom into
                                // left, bottom, right, top whatever the sign; for example l 100, t
                                // 700, r 180, b 688 becomes {100, 688, 180, 700}. Rectangles the
                                // call fails to return are skipped.
                                if (FPDFText_GetRect(tp, i, out l, out t, out r, out b) != 0)
                                    hits.Add(new float[] { (float)Math.Min(l, r), (float)Math.Min(b, t), (float)Math.Max(l, r), (float)Math.Max(b, t) });
                            }
                        }
                    }
                    finally { FPDFText_FindClose(sch); }
                    // Any hit from the spaced form stops the loop, so the space-free form is tried
                    // only when the first form found nothing.
                    if (hits.Count > 0) break;
                }
            }
            finally { FPDFText_ClosePage(tp); }
            return hits;
        }
    }
}
