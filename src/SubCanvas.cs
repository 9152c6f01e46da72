/*
 * Draws new content onto a single PDF page through the PdfEdit bindings, letting callers work in
 * y-down coordinates measured from the top-left of the page as it is displayed. The constructor
 * reads the crop box and page rotation once and keeps them in readonly fields. Rect, Line, Text
 * and Logo turn caller coordinates into PDF space with Map, while ToVisual and MakeRoom go the
 * other way with Unmap. Highlight takes rectangles already in PDF space. MakeRoom shrinks the
 * existing page content to free bands at the top and bottom, and the drawing helpers then create
 * page objects and insert them into the page.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace CyreVan.AISearch
{
    // Drawing helpers for added page content: rotation-aware mapping from
    // visible page coordinates (y-down, inside the CropBox) to PDF space,
    // plus text, shapes, highlight and logo emit helpers.
    internal class SubCanvas
    {
        /// <summary>
        /// Raw handles to the document and page. The document handle is needed to create text and
        /// image objects, and the page handle is where every new object is inserted.
        /// </summary>
        public readonly IntPtr Doc, Page;
        public readonly float W, H;               // visible size after rotation
        /// <summary>
        /// Page rotation in quarter turns, normalised to 0..3. It selects the branch taken by Map,
        /// Unmap and the Text matrix.
        /// </summary>
        private readonly int rot;
        /// <summary>
        /// Crop box edges (left, bottom, right, top) in PDF space, stored so that bl &lt;= br and
        /// bb &lt;= bt whatever order the file gave them in.
        /// </summary>
        private readonly float bl, bb, br, bt;     // crop box

        public SubCanvas(IntPtr doc, IntPtr page)
        {
            Doc = doc; Page = page;
            float cl, cb, cr, ct;
            // A zero return means the box could not be read. The media box is tried next, and if
            // that also fails a 612 x 792 point box at the origin is used.
            if (PdfEdit.FPDFPage_GetCropBox(page, out cl, out cb, out cr, out ct) == 0 &&
                PdfEdit.FPDFPage_GetMediaBox(page, out cl, out cb, out cr, out ct) == 0)
                { cl = 0; cb = 0; cr = 612; ct = 792; }           // Letter fallback
            // Min/Max normalisation keeps the width and height below non-negative even if a box is
            // stored with swapped corners.
            bl = Math.Min(cl, cr); br = Math.Max(cl, cr);
            bb = Math.Min(cb, ct); bt = Math.Max(cb, ct);
            // The double modulo wraps any integer into 0..3. For example, -1 becomes ((-1 % 4) +
            // 4) % 4 = 3.
            rot = ((PdfEdit.FPDFPage_GetRotation(page) % 4) + 4) % 4;
            float w = br - bl, h = bt - bb;
            // A quarter-turned page swaps visible width and height. A 612 x 792 crop box with rot
            // 1 gives W = 792 and H = 612.
            W = (rot % 2 == 0) ? w : h;
            H = (rot % 2 == 0) ? h : w;
        }

        // visible page coords (y-down) → PDF space
        private void Map(float vx, float vy, out float x, out float y)
        {
            // Each case flips visual y-down into PDF y-up and rotates by the page rotation. With
            // rot 0 and crop 0,0..612,792, visual (10, 20) maps to PDF (10, 772).
            switch (rot)
            {
                case 1: x = bl + vy; y = bb + vx; break;
                case 2: x = br - vx; y = bb + vy; break;
                case 3: x = br - vy; y = bt - vx; break;
                default: x = bl + vx; y = bt - vy; break;
            }
        }

        /// <summary>
        /// Exact inverse of Map for the same rot, so Unmap(Map(p)) returns p. MakeRoom relies on
        /// this to express its transform in PDF space.
        /// </summary>
        private void Unmap(float x, float y, out float vx, out float vy)
        {
            switch (rot)
            {
                case 1: vx = y - bb; vy = x - bl; break;
                case 2: vx = br - x; vy = y - bb; break;
                case 3: vx = bt - y; vy = br - x; break;
                default: vx = x - bl; vy = bt - y; break;
            }
        }

        // Rect (PDF space) → visible coords, bounding box if rotated
        public float[] ToVisual(float[] r)
        {
            // Because rotations are multiples of 90 degrees, an axis-aligned rectangle stays
            // axis-aligned. Unmapping two opposite corners and taking min/max yields the exact
            // visual box, whatever corner order results from the rotation.
            float a1, b1, a2, b2;
            Unmap(r[0], r[1], out a1, out b1);
            Unmap(r[2], r[3], out a2, out b2);
            return new[] { Math.Min(a1, a2), Math.Min(b1, b2), Math.Max(a1, a2), Math.Max(b1, b2) };
        }

        // Make room: uniformly shrink the existing content to fit inside the
        // region left between top and bottom (in page points) by mapping it
        // through an affine transform built from three transformed corners.
        // Annotations are transformed the same way.
        public bool MakeRoom(float top, float bottom)
        {
            // Uniform scale factor that leaves top + bottom points free. For H = 792, top = 40 and
            // bottom = 20, s = 732 / 792, about 0.924.
            float s = (H - top - bottom) / H;
            // Horizontal offset that centres the shrunk content. With W = 612 and the s above, ox
            // is about (612 - 565.6) / 2 = 23.2.
            float ox = (W - s * W) / 2.0f;          // slim pages: centre, not clip width
            // Tr composes Unmap, the visual scale-and-shift, and Map. Each of these steps is
            // affine, so the whole transform in PDF space is affine too.
            Func<float, float, float[]> Tr = delegate (float x, float y)
            {
                float ux, uy;
                Unmap(x, y, out ux, out uy);        // original visual coordinate
                float rx, ry;
                Map(ox + s * ux, top + s * uy, out rx, out ry);  // scaled about top-left + shifted
                return new[] { rx, ry };
            };
            // The images of (0,0), (1,0) and (0,1) fully determine an affine map. The origin's
            // image gives the translation e,f, and the two differences give the linear columns a,b
            // and c,d.
            float[] c00 = Tr(0f, 0f), c10 = Tr(1f, 0f), c01 = Tr(0f, 1f);
            PdfEdit.FsMatrix m = new PdfEdit.FsMatrix();
            m.a = c10[0] - c00[0]; m.b = c10[1] - c00[1];
            m.c = c01[0] - c00[0]; m.d = c01[1] - c00[1];
            m.e = c00[0]; m.f = c00[1];
            PdfEdit.FsRect clip = new PdfEdit.FsRect();
            // The clip is the whole crop box in PDF space, so content is clipped to the visible
            // area once it has been transformed.
            clip.left = bl; clip.top = bt; clip.right = br; clip.bottom = bb;
            // If the content transform fails, the method returns before touching annotations, so
            // they are never moved without the content.
            if (PdfEdit.FPDFPage_TransFormWithClip(Page, ref m, ref clip) == 0) return false;
            // Annotations get the same matrix so links and markup stay over the content they
            // belonged to.
            PdfEdit.FPDFPage_TransformAnnots(Page, m.a, m.b, m.c, m.d, m.e, m.f);
            return true;
        }

        // A filled/stroked rectangle given visible top-left x,y (y-down).
        public void Rect(float vx, float vy, float w, float h,
                         int fill, int stroke = -1, float lineW = 0.6f)
        {
            // Both corners are mapped and then ordered with Min/Abs. Under any rotation, the
            // mapped corners can land in any order, and this still yields a positive width and
            // height.
            float x0, y0, x1, y1;
            Map(vx, vy, out x0, out y0);
            Map(vx + w, vy + h, out x1, out y1);
            IntPtr o = PdfEdit.FPDFPageObj_CreateNewRect(
                Math.Min(x0, x1), Math.Min(y0, y1), Math.Abs(x1 - x0), Math.Abs(y1 - y0));
            // Colours are 0xRRGGBB integers split into bytes. For example, 0x336699 gives r =
            // 0x33, g = 0x66, b = 0x99. A negative value means no fill or no stroke.
            if (fill >= 0)
                PdfEdit.FPDFPageObj_SetFillColor(o, (uint)((fill >> 16) & 0xFF), (uint)((fill >> 8) & 0xFF), (uint)(fill & 0xFF), 255);
            if (stroke >= 0)
            {
                PdfEdit.FPDFPageObj_SetStrokeColor(o, (uint)((stroke >> 16) & 0xFF), (uint)((stroke >> 8) & 0xFF), (uint)(stroke & 0xFF), 255);
                PdfEdit.FPDFPageObj_SetStrokeWidth(o, lineW);
            }
            // The fill and stroke flags follow the same negative-means-off rule used above, so a
            // call with fill = -1 and no stroke produces an object that is neither filled nor
            // stroked.
            PdfEdit.FPDFPath_SetDrawMode(o, fill >= 0 ? 1 : 0, stroke >= 0 ? 1 : 0);
            PdfEdit.FPDFPage_InsertObject(Page, o);
        }

        /// <summary>
        /// A single straight stroked segment between two visual points, drawn with the same colour
        /// packing and width handling as Rect.
        /// </summary>
        public void Line(float vx1, float vy1, float vx2, float vy2, int color, float lineW = 0.6f)
        {
            float x0, y0, x1, y1;
            Map(vx1, vy1, out x0, out y0);
            Map(vx2, vy2, out x1, out y1);
            // The path starts at the first mapped point and gets one LineTo. With draw mode (0, 1)
            // it is stroked only, never filled.
            IntPtr o = PdfEdit.FPDFPageObj_CreateNewPath(x0, y0);
            PdfEdit.FPDFPath_LineTo(o, x1, y1);
            PdfEdit.FPDFPageObj_SetStrokeColor(o, (uint)((color >> 16) & 0xFF), (uint)((color >> 8) & 0xFF), (uint)(color & 0xFF), 255);
            PdfEdit.FPDFPageObj_SetStrokeWidth(o, lineW);
            PdfEdit.FPDFPath_SetDrawMode(o, 0, 1);
            PdfEdit.FPDFPage_InsertObject(Page, o);
        }

        // Visual x is the text's left edge; the matrix maps the text's local
        // x-axis (left→right) onto the visual left→right direction.
        // Returns the advance width.
        public float Text(float vx, float vy, string s, bool bold, float size, int color)
        {
            // Strings that are empty after cleaning create no object and report zero width, so
            // callers can advance by the result unconditionally.
            s = SubFont.Clean(s);
            if (s.Length == 0) return 0f;
            // Helvetica and Helvetica-Bold are standard PDF fonts, so no font data has to be
            // embedded for them.
            IntPtr o = PdfEdit.FPDFPageObj_NewTextObj(Doc, bold ? "Helvetica-Bold" : "Helvetica", size);
            PdfEdit.FPDFText_SetText(o, s);
            PdfEdit.FPDFPageObj_SetFillColor(o, (uint)((color >> 16) & 0xFF), (uint)((color >> 8) & 0xFF), (uint)(color & 0xFF), 255);
            float x, y;
            Map(vx, vy, out x, out y);
            double a = 1, b = 0, c = 0, d = 1;
            // The linear part turns the glyphs by the page rotation so the text reads upright in
            // the displayed page. With rot 1, the local x axis (1,0) goes to (0,1), matching Map,
            // where visual x grows along PDF y.
            switch (rot)
            {
                case 1: a = 0; b = 1; c = -1; d = 0; break;
                case 2: a = -1; b = 0; c = 0; d = -1; break;    // 180°
                case 3: a = 0; b = -1; c = 1; d = 0; break;
            }
            // The translation is the mapped point, so (vx, vy) is where the text origin lands.
            // Para passes a y one font size below the line top for this reason.
            PdfEdit.FPDFPageObj_Transform(o, a, b, c, d, x, y);
            PdfEdit.FPDFPage_InsertObject(Page, o);
            // The returned width comes from SubFont's measurement of the cleaned string, not from
            // the inserted object.
            return SubFont.Width(s, bold, size);
        }

        // Right-aligned text ending at visual x = rightX; returns the width.
        public float TextRight(float rightX, float vy, string s, bool bold, float size, int color)
        {
            // Width is measured on the cleaned string, which is the same text Text will draw after
            // cleaning it again. For rightX = 500 and w = 40, drawing starts at 460.
            float w = SubFont.Width(SubFont.Clean(s), bold, size);
            Text(rightX - w, vy, s, bold, size, color);
            return w;
        }

        // Centred single-line text around visual x = cx; returns the width.
        public float TextCenter(float cx, float vy, string s, bool bold, float size, int color)
        {
            // Half the measured width is subtracted so the string is centred. For cx = 300 and w =
            // 80, the left edge is at 260.
            float w = SubFont.Width(SubFont.Clean(s), bold, size);
            Text(cx - w / 2, vy, s, bold, size, color);
            return w;
        }

        // Word-wrapped paragraph in a visual width; returns the y after it.
        public float Para(float vx, float vy, float width, string s, bool bold, float size, int color, float lead)
        {
            // Each wrapped line is drawn and then vy moves down by size * lead. For size 10 and
            // lead 1.2 that is 12 points per line. If Wrap yields no lines, vy comes back
            // unchanged.
            foreach (var line in SubFont.Wrap(s, bold, size, width))
            {
                Text(vx, vy + size, line, bold, size, color);   // vy = line top
                vy += size * lead;
            }
            return vy;
        }

        // Yellow highlighter over a text rect (PDF space): translucent
        // Multiply fill plus a thin orange outline.
        public void Highlight(float[] r)
        {
            // Padding of 1.2 points on every side, so the box grows by 2.4 points in each
            // dimension. The rectangle is used in PDF space as given, with no Map step.
            float pd = 1.2f;
            IntPtr o = PdfEdit.FPDFPageObj_CreateNewRect(
                r[0] - pd, r[1] - pd, (r[2] - r[0]) + 2 * pd, (r[3] - r[1]) + 2 * pd);
            // Alpha 0x73 is 115 of 255, about 45 percent opacity. Multiply blending darkens the
            // text beneath instead of covering it.
            PdfEdit.FPDFPageObj_SetFillColor(o, 0xFF, 0xE2, 0x00, 0x73);
            PdfEdit.FPDFPageObj_SetBlendMode(o, "Multiply");
            PdfEdit.FPDFPath_SetDrawMode(o, 1, 0);
            PdfEdit.FPDFPage_InsertObject(Page, o);

            // The outline is a separate opaque object inserted after the fill. This keeps the
            // Multiply blend on the fill only and draws the outline on top.
            IntPtr line = PdfEdit.FPDFPageObj_CreateNewRect(
                r[0] - pd, r[1] - pd, (r[2] - r[0]) + 2 * pd, (r[3] - r[1]) + 2 * pd);
            PdfEdit.FPDFPageObj_SetStrokeColor(line, 0xE6, 0x8C, 0x00, 0xFF);
            PdfEdit.FPDFPageObj_SetStrokeWidth(line, 0.6f);
            PdfEdit.FPDFPath_SetDrawMode(line, 0, 1);
            PdfEdit.FPDFPage_InsertObject(Page, line);
        }

        // Logo as an image object: a grayscale bitmap decompressed from a
        // base64/GZip payload, placed with its top-left at visual (vx, vy).
        public void Logo(float vx, float vy, float width)
        {
            const string P =
"H4sIAFt7/GoC/+2diXsURdrA/6YvVdXdk5mQRJIlESLBcCRCWLLIEUQ/ZRdWXMSLQ8UTFF0UVEDAE0GFICqIXCvIIveRGwIh5IJAksl01/u91V3V0zPTcyRKdp/nSz08YTLdXdevq+q9qgLATXiOkazkiZBGGIDdGstKmygpCwMHiMA7jCbNj80HC28CE76Kz5Swhfi1TBY8QYlTg2b8xSdF4FUnB0rLI6Jg+e3zWnzplE7pdW8wYZesHmWXAD5K0zSSZZxxyreg1iDJ+orQUY14B4e7Aecepr2MdUlIJt8sq0fYKaxLGaWpO5W9gHedp1kkZSVZwW9O13ErXG1sFp9WBVbjb/A2S/3koPlacCKbJs+T0E2WAOzL989RkpnwXeN0FSGhOyn5EprT5OZhwnanYJI1uo1nwves/Szn8JcU7aK0sovjPZFyhy+lD/Zw7lPtSocoJeM7MN/0fJ/PgC92QeFpG7AFp7TPb/+4e9dReCkbR+87WroHB8mX864KmipPqn0t+suPLwlcdDFYsCANXwsuGHazCdFvK76cm3MTixdjJcp3g/MCUG0p9GfAV7fHLzf5Cyx1ux7F4RKBD2WGhP2WWG8L6oJO9ai2ACI8A77PYo0vpuOLr3C+mA7w3/+Ww9cTDv2k10YCA7BK17P+UL6WBVNTzwiUGs3YET58sc3fcTNjvhzCOc5YIfSgusWCjkLiw/esZ2ZQI0h7Hvoy5mvCmjR9xdgnYJqww2CyMU9GVxt3zuFrZHmUbcBXJkO+F2ja3id0tBjBJlS+a32zuLO9/Lw5G9YwmwWhyRMTfGsMw/udF5bnTjYR+cLranUjPsnp7EfEcPDjy6o843dRWr59o+VcqK1Uax0ukj5rJGGvqDw4DOTKepA92LQo32Q9YK+/FpwfpZNk7XKWCZYrZgmrWL4+bBbwhCrfLVAjkbQLQSTK179wXY+dn6kvKzlFY/HId7VVU7ju7ak3I7MlCuLPwkmsHjvha5wI4zE5eXqfZOPCACeJnB6Rd0JyrhBtca8VifLFKstHaMEdnjFfTLOdpjEv3/poj6mqYNdXRgf4JUcCwoF528s3eR8IavxuEVVyUXzLKFM1Hd2CMJ5Xv2XXx1fcggaSJaecx02xXLt8k5SdpS3GLOsVX+I/FGWWCHgAFj0I258CKDsxkC3xElIyNkkaVzzxGo/A4QfHeb+M8s0vKSoqLCwcUyi+LnkeX583FcQplYlptJpPm7EiiXwJZT+pOS0DvhasZpLviijfL7wjQvFFCZsr+eufUirLMrpj+Bb69sK4sRVXxEC75qybhIzxadcEOY/gMjAA+zUlntfEV9yEf8ru0fU3QAj9ZWrwkeKxxaIrCwuLisaILrX/G1N8/wZ8qokpvsXlkyZPnjypbELphDLxSaTyCar7SnDh+0WrvbgP4Lv+1zSF/eStrm7/dKtjwJ5k7nRGv+u4tUGJgMVXbrXfvHHjRtsN/L7rlui9tXYDKC3xI7JT6QbXPHxJcPq8YjXRvsGtjPlG4DMpCdNqLmVVE+apF4xVLZg/Rs41VDsqM4nAaqVVlQ3gb5IvYU/c6Oz264bOfntibQmJrFBUr/OpyQ3nxaXsAq6w56X6INS2eL4Dj8raUXLMVqdcvtu7OjtFV95o7ehoE11682ab6NiboiskX0rKO/FdwzTQ3x+O2J9ECq903j06GpeH8BJjXWd7Z8sS9k/5lo+HdCluHWmUfOmU+NtMl+9EMK24NGD9qFSXlihfqj0LcJVKSdjVdNLLVwhnq6vptMt7TKhmcpX/B/56TKoHTKuRE4PQqpiSXLjLl2lrk64CXNTmatDhm9dtRRLa1fWAvQRTel6sgE+qN4z+GCth4fQsJxdK54lsPXxbk/e9y5ewJX6VNOGwPevjCixeGdgymhKDFu4DWVSJ+yL4Jal2RJPJzyi+ZZbJnTbKW1HhknzLEoQLvLg3CV8rUqJk2s2ySzLgi5qs6knSKO+xYK7i+xWE+UmX7/cyXw5LNTmpb4CIh++r1kDyHrCgWfLN705omAWdJVG+FhyXEibTtsXx5UclX6Z/JTQFD99aHu3KmLcHvHyf9KufxX+M8hV6ev/xD7ZcQFlX8n0ABpUsOKf4TkxcYN5Oxff7JHz7YataSZ/NnC+HjgIpupIG5x4OPaVKfD2KZTTnqJVxs7rh7gTiy/d1P3NTtM1XJN/RvT58u2L4doxRJo6H4ztgkXz5SN4lW6mO8q1POn14+S4G7nd9v4cvRCWYe8F3zVD4DkBPnt1DJKugW1kD0/LFEibI7qEb1FNnpShC2SHR1/8rZUi6yKmPBa2yCkxbnznf6Ppb0J+GLzZzsWtXu+292eJt96ulebx94d7wRbOkadsI7w1fOni+KNxWKyH/7CD48slqsD7mvLUmHHLV7xM47cNCJqv6oFrW25RIHTwrbvhD+HZ71l9szGpNKYJbvJla2GSlYy2z5ch7xFclxddKlYaFr8l3K6PhIodUJnwteEbewx42uVPEQQV0ar+FfbhDVbVIPfKTnDxJsS1tuXxfs8LJm5+Gb8dYD18LrimLlvait+ocJsmXj9DTEMf3coLYJpZi63fxlXNF6X98fo6Y8Iu0OrCHLStzvl8rFV4/Z99k8ZVMTs+PYnnR0Upy2+wKReAp+SKR+3kM37dSKxAp+bYVefiiwDtbUSu4G72bQ5cSF+hDfTxufr6eqsNdvgsHx9fRmrI3Xb54OWkKD47v2iHxRU2lXIIJODNVJnxxNnZtCUfiBgRbYPO97loov7DnhQg8KRdHOhfvdvlSWnXh4qWExl+6bMXz7fPhe9PLN6qC4e0XonU34Qel/GrV0pvnVpe+cflCYt/X3nCUM8UXtSoYBN9iQlNaXm2rckOikS0VX1c/siJmXAqbe5PydR2VhH0+CL4HXL7HHHm01+lprMAGeyj1jFMmzPX2UujypfiFFeUrCvaz/bE98r1x+faa8Q0bMFtj+JqwX1osKfubFfVoW8+r6ZntiuOLFfSxLBOtcsDy6r/0Ue6zhESsI7IJBbEd1ZCjhJqU/oUh8Z3oB2R/Cr7nlaRbPgi+x1xj9/dOz+6lygR6XPDl8IRSvD4SfFF7r2LS//4d3u7hq49DO3JC6/ExM4Zvvl9dbhd6+WIar/Q2VutxbISUY2OsnASifEluiPiUXnbHa9/ASca/Iz533ETx4xdO5FCS3j84BL7oyt20p2bPnppv9uCPb/fYqWZPFU06P0PLffKdNw6JLs3Ev8D53UlqOl7l8P1EzYy00ZkqX1PWqhXOVNeSq9TfXV6+VFt++0VdS3Rmbo7hK5yKol0xqWbPq0qoc/iafJvyAtJfoo6Nc4aywr7sGlvc+fl045gEvyqlk2L44n3zn3vmmaUvrPSmFSuXhujO1uutrcKYGUvjnFT2/2i+dgcmJresBL745CpNDqxN3Mxs/OJD0lqF0RPc5vu5u/LVOXxda/OkAburTrPoiDe98tWbAK9oJB1f/3YpF4Xkiz4q5YNkS1XlI/Cuqx0d41YcX+zma9PiBxt2cBxfX68cY1n04yT9U5c8pGhofNeymJpQ94f9ITlfzq8qJ+GMTOVn4W1WBoMpYFvyNijnUPZ1h+8b0kRNgt12V53VpHp0f7dXvkL9lw/A0vjAMR++JKnfMzo/WzBFrXyTw8rmwOcxWRWipGoP3zrUsorinP1+fP3diJStBeFvSDTRn8zx9ymSIfJ9i5H0oR5+fKG3VJqwQtfsRmXE163KuF67cY8rg8ciZ6aEg86CTIhx2851kxTjaKXD32PfGLBghabHer/Zpni+KUNTFF/+pDJxoGAv9flflReU/W3ASuAr3OwNKALElj6xJ45v0ugNutG3lyy4WMySRVoMhe8aRofEN6pVOKJuhnwvq/WL/iC8tP3K9KstxxLsGB41U9LDtsJUqfjO4vF8I7guvKjHzoD61iHxhROuKrSNS6PwYlfW36msWrH2KxOuT9G8xVO9tD8zvsLx/zGY3M/JdmrSmOL4NKZAV7LekPkmf2l8+ZqwRVeiDrcy5Xs1lCVX7S9E86I0t0gu/fmuUMOFGDdNqWErE8ZvRMjbL1VXz46mOdWt0lAc5Zu8XR6+NwqVj6FKisrh2coWE2pyowFj7ZMmtMyZ4yl97ty3wes/SlU6TtGbEuO97H7tvX6zLTbdbG05kCPjFQbNV5bnRpR4KkJS8AXok3CycvtF5G4GfBFoJZV8d6DDGZpVRKXWrvzIU5XncZm44Uy2EnxqfPimtV/5dnAWiV9/8We1MqPkX3cE9zpNCXYlnmxj7c88tf3K6dXE8mVJbItvBkmCX5ySB81XmSlQQzIY0Q1vSiVficYtVs/+JFw/GcRfYXlLlblinQheXK9yCPQoDfNleQMtFeFWu3UVvXraly+6XmITj+OLC3liSuAb4RuVJ19bbasDfL07Y7+rYlQS/Qs8rnQrni/2alzSjSwplhP2qS9gH5uIafVMGBpfqf/S+w60X6k7V98STVevXV6QVP+1n/1ETdALMuXrRrNjfI1nR0PUgmDCF65GfBkL/d7l++8hjV+qfdh6pSU2XW37iNJYvmhrzslSfgwn6r9CSdQFUVfRYP1HtPDgzavxpV8/VibVb5LTl6EPAWNPJ/4evqhu+mV7REvB1+InRkltJ9AgfOEZ8X1GuQvGmVFrBoqowCXfTxVRKkTUnYp24MJQ+KJ90u9y39g4+xUqK8vUq0auiLpcH6OiaOdGm5MpXxnfTthTvjeod5zmXk8yxSe2JzLl9/F90BO3I1PE+i4VX8yrSmV8kGfG14IaZQnMFzLZQmV8/EDmKcavMrJfBHe3FWGz7blvCHx7eXw4k8k7Hojna8GPbpzf+8L/ud81bnxlDZrvecV3sZUYSzVgPaXiCXJah43vIP1HzgCukSGduHMkwjPhy6FdjsesUAtAb5kyPm5035mrecrjsBMXooqofhwZGt+08RvygR6mQoMWiXV0ucv3HPwOvj78IrDEjRe5FnM9uVPftMLDzxeDjPNloGdpDzp6MuLbaah4nK3c6tRJ3Pj1xPCwZfhdsdKX3wUrI/++4+LPlK/LDmcrZWwn9JppNivbM63osrgP31o//749Aw6Gb0uG4xdTudPVrGnY+NrBy05Nte3QPU7NvCn59j4ghycuuXDclXFPuxMlr1ZIKyJQn6cMc03xfH+Pf78zYfxizlJaxG93AAoGSpxe7pknMvXvZ8o3J3b8nk6afjv9SUAyrB9OviuUfpNTOdY1J6Tiy/mjrim1vDJXDZKxntp+66plZZX5rgm/NZYvpdP+feqUb19cGMr8jG05GVRvW7CyMqSMk+Qwt3z40pexz33SmTPtzv6yTMevt6tYiqTmloo78Vbre8fXgkbXSMRIJnyFwh313kTt/OM8Nxx1+bo3oDTWKcN1PP59mqQnGoTlc7B8RfiE6y5gUaO83gU+fJM5hhgJrMKuOqfW7jR8c9tjrpNUycFrXEroXPTB3CO+qJVVuFaiqJkzFd8IrHc3ALqGQkLnQHSf2nHvhjN1Q2UkgW8SzwwxTg2JL8du91g01Q7Yp3l0+Y3h61+8jlvnTGhkmY3fvK6Y6+n3lN5/2G+P8pF7xBf/X5awaTQd33cTN/AS9pZnnykK0AluXbbcsdVGMtn/e1ZYW1R8e8Z8xcSR4BSgxrHYiMr0+3+fSxc/6eXbORi+lJQ2+5isLdhzr/iaUJPQ3tR80e0WSMRnx96oFdqanhCkwrQ1TpmRDPd3YxcHBjt+eWdpfPAEIUVxYlsm+7vvEV+cm0746YQWBjn94fGT7ga1onhaqfniMwU+fPdG30sT5rNEvq9lzpeeFHwbU43f9mKf9deEh/X4gAztxZiA8kz5Nrv7jwbFl6ROD/zL1+GEW0wZdYIGyhP5YhCKfWmyH98fDMfXTAXfHbrtS2e4Qz0SPV7m/TgPO2aVhi8q6vF70j3jFz/M0Wj8moreI8l3o66n7ARcs38R6++VkCgGd6D7xce2FVOn1Rdi+H7GElbTHTFdymEioymLZ5qYn68Y9kZ6qj3ly3epbhdEaX56vq6kwoqv+uK1Qx2z5Ib9RL6va/JpP741ulMEvYJ8v3DebqIvjvIVx78keFUbU/HF41L0+OrT0TejpZuwUksQnoywc0NEPR0vCHk+k8OC71XDAZHrxxf3/9pD3XvMB07QPcXx4T6512K0EQ6lNKlkJwGLAK5G56b/QceLH9+FqgeCsXzzQzkJKRQMhkL4fajkWBKDHU4X98l7lyTqxt/kiwuhbJ83zYKT94sSDb28A33t+/KxLEz5G2Peo6pQnpN7rn01aIy5kYovziajc0Oe6gcCOdnLPU+gOlcQ38jg9LByP+zMt4sLBQJGIBCyc0CnW8AI2t/qgaBRUCf8A50l4ptRwYpw4qkavKfKCBqBnFBBg/eiCe9nY2ZB16UX0hfFNoXDDCMUyEmeQjnGm5hPe4l9U25ojU9X4BuemysujwqV34mp3NWGxvjU1CAS/l/fkcIgeqWhyb7XzyPdJK7V1/k7q2/UNTU21V2y1zCrqa4eU11T7C1d9c1NThJX6xswhj+NrfyKpxkNmGFDXazKzlviW1kX3TZiNsnn6urq6u1GiU91taIVTQ219XW1Lc6NrfbVug5/K+llfLqpoSW2zTx8uRa/tzO006VwfKfcuGyXmjTVX7Id2Tftm5rqwv72R8muvmtw+4wGu68/yVc+F/kgC/qPJp62Xf8NFfQjOLiNg4kP8uTXeIoHZVCEf0F8MBVJ0gye+Q3cSpsgRW1VLqbvxfjMEwPgLDNN4c4jVspeTXd5JI2kkTSSRtJI+v+XOE8qpLkn5MgfnkWUyw9yUZeZcPejb74j6+9/RLhVhBI9ramVF+6chSNA28c02T/E+UmmpfLl4qr9tZWQ/UgalmQl3/14fWZ5+eQpd5vLH6pYC0vKK6aUl0/f0SuIYSzKcZvh9V8v+g1M+2yJRA1phPCwj97j02dsAN7/+LwzcGDuOQ8BE2qLxY5ydmefTrRTnUQcwcuI8Q5a4XnjTE2f28r7Xiow2Cu98M3MWUeBPzvzkS5YNeuhPy88C7B7WtVJgEN/ebwd1s0ML5t7DDoee8Qa6fHhTSZuQDbmgNWXm/0u3xI66vUPNxdR3E6GZ3Gs0DTS3oqs8/4UIqy4T5wCG5gw1XgbDhjGtJDxE7xn6CsASgwM05qizx9vFA3wcs14D+AzHQ/4XWAMvBT6GA5nvwwjgIeb7yJWPGOA9xfpxfBl9jFv3MEDIp5EuCqnUTrHxKAJ+mvfrRmE7sGpd57W1GkQeCt7m7k5+wNYrxcXQ/d4ltMGlaOAz9BOQIFhrAc8oVFfgzsT+Umjmu/NPurvERpJ927xherAWozwuVtI9BM12Z7TGm7gyS+sHH2KezFUFeNJ5rGswnY8SkPLEbGfM0kfrHyCzzK+g736Elinr86D/cVjaStMDVnwpH6gTq+qnI+nIRNWHlnM+ptGE5he2DMiYg033vbCos2BY9BTQPWv9rt88eCm+6mufbZPz8qBSyGK58vjmVnzUSmar5UJQXgmuSVQPWzs4nv1f8D6rJ2jYXP5o0TwNeHv+q/bg98uY7fgM5LHmlewdtxteSu3dGR6Hna+/zZe+BRjIPuCU6es3av4mnAVD8wl2+ANlpULezSGOyZn4UYHKxLJ08qFyjOL9IjTMacbu0Hw/YBtDfZtnPM0vYl8gVewa19mX1mut8KX2oLciytYFz+S9Rjbxkf4Djffs4HtZ/Qy6GePLSreGviXPDXiWgnVQt+B9ScR6olHM+q3OwsJexqgM4+9KfjORb44jGdJvh/p3+QfKp+3mLbBDPbC1MB4+DC7eUVgHXxpvD3+w+WsG7oLxK68Eb7DzfdQ4CugD0Ivm/tp8BPjX3I/finV2YLOlotBwtbBe3iymvkbnr71zo1jCzVqh2s+QnvAjMBfFF/jyPgt+R8sQr5VLFi68CQs0W+9l/00bDfeqqheiRM1PGvM6BtZfoed7xta0RRaMhA2qvqDc+1TFDGcuRB1IZaHwRkoPm/nVTQrzzqBcX6sIItO2s7FjqN5yBfTTMl3Y6D20bn5V/5G2mBasAP/YkB/KZ1YhJGJXwbWf1tYTbsBXg/8fUR6Hnb1iM9iBXkM9wzqD4mTTQ+LU1QuFVI9CwdwQUEu8v0MRmexNRzPLSF46h3+ah/+NY92WxtX4vz8rfUd8t2U3bJCp20LkO/UHLG7+I5h5OXTatgZeKdrFGUd4u/R/XWE7/CrvxPzABahloOxpqs1egTCcEaYNei0Dd/iaV2MhGp7R2dpH8J4PNEYnmW0qN0+Yng+DcMEBk8E9sH3gWXI9+oKPdRj8w2JY4Nv0Sfgpl4QrjFW4R8UM5Dvq4GFI3yH2zpphcdVoJEptBuMafCzYRwFOFVIDVZ1IGz/sZkAe1DECbPdvUVMfxVuz2DscXQcmfBYYNe5+ybARmNV8wrjS9gUalkerITHUH6uzBWvzbbshXD3If36D8HX+JN6CPm+Hlw0wnfYh+/+4HNoJM5ZD3QC3CXZB+FznJj1jXg2VyTCwxWGMYG/HmDk7o4AyX4F4DJuctsnDop5K4B/OG0n1FI8P4VegPdHNWzNWQjTtRYoJfaxFDm4HXZJ6NqunOWwP0DRMLI8Z/4I32EXrxq3oPvn6uZzsG0XRL7adA1+/ungz4ccnx+EDx74+Rz8umnrF3Du/U3vn0SJeTkjk8Rf6YSP/7pgN0Zbnl4z7+1zAGe29HRvPgjfrL8D+z4X8tevH+Pftj2xpff65t+gY+snvbjZ95PDI+rRfwt37h8BycXJwuwx073Of5fX7/8AKkngjOB5AAA=";
            // The payload is decoded from base64 and then gunzipped into raw bytes. At least pw *
            // ph bytes are needed, since the loop below reads one byte per pixel.
            byte[] gz = Convert.FromBase64String(P);
            byte[] raw;
            using (GZipStream g = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream()) { g.CopyTo(ms); raw = ms.ToArray(); }

            // The bitmap is 480 x 65 pixels with 4 bytes per pixel, so the buffer holds 124800
            // bytes and each row is 1920 bytes.
            const int pw = 480, ph = 65;
            byte[] px = new byte[pw * ph * 4];
            for (int i = 0; i < pw * ph; i++)
            {
                // Each gray byte is copied into the three colour channels, and the fourth byte is
                // set to 255, giving an opaque gray pixel.
                px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = raw[i];
                px[i * 4 + 3] = 255;
            }
            // The managed buffer is pinned so its address stays fixed while the native bitmap
            // points at it. The finally block unpins it even if a PdfEdit call throws.
            GCHandle h = GCHandle.Alloc(px, GCHandleType.Pinned);
            try
            {
                // Format 3 selects a 4-byte-per-pixel layout, and pw * 4 is the stride matching
                // the buffer filled above.
                IntPtr bmp = PdfEdit.FPDFBitmap_CreateEx(pw, ph, 3, h.AddrOfPinnedObject(), pw * 4);
                IntPtr img = PdfEdit.FPDFPageObj_NewImageObj(Doc);
                // The bitmap is attached to the image object with the page passed in a one-element
                // array and a count of 1.
                PdfEdit.FPDFImageObj_SetBitmap(new[] { Page }, 1, img, bmp);
                float wpt = width;
                // Height keeps the pixel aspect ratio. A width of 120 points gives 120 * 65 / 480
                // = 16.25 points.
                float hpt = width * ph / pw;
                // matrix maps the unit square (bottom-left origin): its origin
                // goes to visual (vx, vy + hpt).
                float bxL, byB;
                // Image space has its origin at the bottom-left, so the visual bottom-left corner
                // (vy + hpt) becomes the anchor. Its x and y axes go to the visual bottom-right and
                // top-left corners, so the logo turns with the page as the text does.
                Map(vx, vy + hpt, out bxL, out byB);
                // The other two corners are the images of the unit square's x and y axes. Their
                // differences from the anchor form the matrix columns.
                float rxX, rxY, upX, upY;
                Map(vx + wpt, vy + hpt, out rxX, out rxY);
                Map(vx, vy, out upX, out upY);
                // With rot 0, crop 0,0..612,792, vx = 20, vy = 30 and width = 120, the anchor is
                // (20, 745.75), a,b = (120, 0), c,d = (0, 16.25), and the translation is (20,
                // 745.75).
                PdfEdit.FPDFImageObj_SetMatrix(img, rxX - bxL, rxY - byB, upX - bxL, upY - byB, bxL, byB);
                PdfEdit.FPDFPage_InsertObject(Page, img);
                // The native bitmap is destroyed before the finally block unpins the buffer it was
                // created on.
                PdfEdit.FPDFBitmap_Destroy(bmp);
            }
            finally { h.Free(); }
        }
    }
}
