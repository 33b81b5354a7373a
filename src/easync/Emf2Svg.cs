/*
 * Converts an enhanced metafile into SVG text by reading the whole file into buf, checking its
 * header and then walking the records in file order. Record dispatches each record: state records
 * change the shared graphics state dc (mapping, world transform, selected pen, brush and font,
 * clip), the handle table objects, the current position cur or the path bracket. Drawing records
 * map their logical coordinates through dc in P and RectPath and are written by Shape, Attributes,
 * Clip or Text, so a pen, brush or font must be created and selected before the shapes that use
 * it. Within a path bracket, figures accumulate until EMR_ENDPATH. A later fill, stroke or
 * clip-path record then uses and clears that path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace easync
{
    /// <summary>
    /// Converts an enhanced metafile ([MS-EMF]) to one SVG file. Records are replayed against an
    /// EMFDC; points are mapped to device units, so the SVG viewBox is the header's device bounds.
    /// </summary>
    public class Emf2Svg
    {
        /// <summary>
        /// Record type numbers from [MS-EMF]; a record whose type is not listed here matches no
        /// case in Record and is skipped without effect.
        /// </summary>
        const int EMR_HEADER = 1, EMR_POLYBEZIER = 2, EMR_POLYGON = 3, EMR_POLYLINE = 4,
            EMR_POLYBEZIERTO = 5, EMR_POLYLINETO = 6, EMR_SETWINDOWEXTEX = 9, EMR_SETWINDOWORGEX = 10,
            EMR_SETVIEWPORTEXTEX = 11, EMR_SETVIEWPORTORGEX = 12, EMR_EOF = 14, EMR_SETBKMODE = 18,
            EMR_SETPOLYFILLMODE = 19, EMR_SETTEXTALIGN = 22, EMR_SETTEXTCOLOR = 24, EMR_SETBKCOLOR = 25,
            EMR_MOVETOEX = 27, EMR_INTERSECTCLIPRECT = 30, EMR_SAVEDC = 33, EMR_RESTOREDC = 34,
            EMR_SETWORLDTRANSFORM = 35, EMR_MODIFYWORLDTRANSFORM = 36, EMR_SELECTOBJECT = 37,
            EMR_CREATEPEN = 38, EMR_CREATEBRUSHINDIRECT = 39, EMR_DELETEOBJECT = 40, EMR_ELLIPSE = 42,
            EMR_RECTANGLE = 43, EMR_ROUNDRECT = 44, EMR_LINETO = 54, EMR_BEGINPATH = 59, EMR_ENDPATH = 60,
            EMR_CLOSEFIGURE = 61, EMR_FILLPATH = 62, EMR_STROKEANDFILLPATH = 63, EMR_STROKEPATH = 64,
            EMR_SELECTCLIPPATH = 67, EMR_EXTSELECTCLIPRGN = 75, EMR_BITBLT = 76,
            EMR_EXTCREATEFONTINDIRECTW = 82, EMR_EXTTEXTOUTW = 84, EMR_POLYBEZIER16 = 85,
            EMR_POLYGON16 = 86, EMR_POLYLINE16 = 87, EMR_POLYBEZIERTO16 = 88, EMR_POLYLINETO16 = 89,
            EMR_POLYPOLYLINE16 = 90, EMR_POLYPOLYGON16 = 91, EMR_EXTCREATEPEN = 95;

        const uint EmfSignature = 0x464D4520; // " EMF"
        /// <summary>
        /// Added to the strokes of one-pixel (cosmetic) pens so that their width stays one screen
        /// pixel when a viewer scales the SVG.
        /// </summary>
        const string CosmeticPen = "vector-effect=\"non-scaling-stroke\"";

        /// <summary>
        /// The whole metafile; every offset used by I32, F32 and Points is a byte index into it.
        /// </summary>
        byte[] buf = Array.Empty<byte>();
        EMFDC dc = new EMFDC();
        /// <summary>
        /// Stack of states pushed by EMR_SAVEDC and popped by EMR_RESTOREDC.
        /// </summary>
        Stack<EMFDC> saved = new Stack<EMFDC>();
        /// <summary>
        /// Handle table filled by the create records and read by EMR_SELECTOBJECT; indices with the
        /// high bit set are stock objects and never come from here.
        /// </summary>
        Dictionary<uint, EMFObject> objects = new Dictionary<uint, EMFObject>();
        StringBuilder svg = new StringBuilder();
        // Path bracket: figures collect in path while inPath; the last ended path waits in pathData.
        StringBuilder path = new StringBuilder();
        /// <summary>
        /// True between EMR_BEGINPATH and EMR_ENDPATH, so that Shape appends figures to path
        /// instead of writing elements.
        /// </summary>
        bool inPath;
        /// <summary>
        /// True while the last figure in the path ended at cur, so that a following LineTo or "To"
        /// poly record continues it without a new M.
        /// </summary>
        bool figureOpen;
        string pathData = "";
        // Current position in logical units (MoveToEx, LineTo and the "To" poly records).
        Point cur;
        /// <summary>
        /// Counter for unique clipPath ids clip1, clip2, …; reset for each conversion.
        /// </summary>
        int clipCount;

        public Emf2Svg()
        {
        }

        /// <summary>
        /// Reads the metafile at emfPath and writes the SVG to svgPath. Throws
        /// InvalidDataException when the file does not start with an EMF header.
        /// </summary>
        public void ConvertEMF(string emfPath, string svgPath)
        {
            buf = File.ReadAllBytes(emfPath);
            // 88 bytes is the fixed EMF header size; offset 40 holds the header's signature field.
            if (buf.Length < 88 || I32(0) != EMR_HEADER || (uint)I32(40) != EmfSignature)
            {
                throw new InvalidDataException(string.Format("'{0}' is not an enhanced metafile", emfPath));
            }

            // GDI defaults: white brush, black cosmetic pen, black text, alternate fill mode.
            dc = new EMFDC { fill = "fill=\"#ffffff\"", stroke = "stroke=\"#000000\" stroke-width=\"1\"",
                vectorEffect = CosmeticPen, textFill = "#000000", textBk = "#ffffff", fillRule = "evenodd" };
            // Clears everything left from an earlier conversion, so one instance can convert
            // several files one after another.
            saved.Clear();
            objects.Clear();
            path.Clear();
            inPath = figureOpen = false;
            pathData = "";
            cur = new Point(0, 0);
            clipCount = 0;

            // Bounds are inclusive device units.
            int left = I32(8), top = I32(12);
            // Example: bounds left 0 and right 99 give width 100, because the right edge is
            // included.
            int width = I32(16) - left + 1, height = I32(20) - top + 1;
            svg.Clear();
            svg.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>\n");
            svg.AppendFormat("<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" width=\"{0}\" height=\"{1}\" viewBox=\"{2} {3} {0} {1}\">\n",
                width, height, left, top);

            // pos always points at a record start; the loop needs a full type and size pair before
            // reading.
            for (int pos = 0; pos + 8 <= buf.Length;)
            {
                int type = I32(pos), size = I32(pos + 4);
                // Stopping on a size below 8 keeps pos advancing (a zero size would loop forever),
                // and stopping on an overrun keeps Record within buf.
                if (type == EMR_EOF || size < 8 || pos + size > buf.Length)
                    break;
                Record(type, pos);
                pos += size;
            }

            svg.Append("</svg>\n");
            // UTF8Encoding(false) writes no byte order mark, so the file starts with the XML
            // declaration.
            File.WriteAllText(svgPath, svg.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Dispatches one record at offset p; a and b are the first two 32-bit fields after type
        /// and size, which most records use as handle, coordinates or mode.
        /// </summary>
        void Record(int type, int p)
        {
            int a = I32(p + 8), b = I32(p + 12);
            switch (type)
            {
                // Window/viewport mapping: device = (logical - windowOrg) * viewportExt / windowExt + viewportOrg.
                case EMR_SETWINDOWORGEX:
                    // The window origin is stored negated, so the mapping adds wdTranslate before
                    // scaling.
                    dc.wdTranslate = new Point(-a, -b);
                    break;
                case EMR_SETWINDOWEXTEX:
                    // A zero extent is ignored and the previous one kept, because the mapping
                    // divides by the window extent.
                    if (a != 0 && b != 0)
                        dc.wdScale = new Point(a, b);
                    break;
                case EMR_SETVIEWPORTORGEX:
                    dc.wpTranslate = new Point(a, b);
                    break;
                case EMR_SETVIEWPORTEXTEX:
                    if (a != 0 && b != 0)
                        dc.wpScale = new Point(a, b);
                    break;
                case EMR_SETWORLDTRANSFORM:
                    dc.worldTr = Xform(p + 8);
                    break;
                case EMR_MODIFYWORLDTRANSFORM:
                    {
                        var x = Xform(p + 8);
                        // The XFORM takes 24 bytes at p+8, so the mode follows at p+32: 1 resets
                        // to identity, 2 and 3 combine with the current transform from either
                        // side, and 4 replaces it.
                        var mode = I32(p + 32);
                        if (mode == 1)
                            dc.worldTr = new float[] { 1, 0, 0, 0, 1, 0 };
                        else if (mode == 2)
                            dc.worldTr = Multiply(dc.worldTr, x); // x applies first
                        else if (mode == 3)
                            dc.worldTr = Multiply(x, dc.worldTr);
                        else if (mode == 4)
                            dc.worldTr = x;
                        break;
                    }
                case EMR_SAVEDC:
                    saved.Push(dc.Clone());
                    break;
                case EMR_RESTOREDC:
                    {
                        // Negative: relative to the current state; positive: absolute save level.
                        int n = a < 0 ? -a : saved.Count - a + 1;
                        for (; n > 0 && saved.Count > 0; n--)
                            dc = saved.Pop();
                        break;
                    }

                case EMR_CREATEPEN:
                    // LogPen follows the handle: style at p+12, width x at p+16 (the y value is
                    // not read), colour at p+24.
                    CreatePen((uint)a, (uint)b, I32(p + 16), 0, (uint)I32(p + 24), false, null);
                    break;
                case EMR_EXTCREATEPEN:
                    {
                        // LogPenEx at 28: style, width, brush style, colour, hatch, style entry count, entries.
                        var entries = new float[Math.Max(0, I32(p + 48))];
                        for (int i = 0; i < entries.Length; i++)
                            entries[i] = I32(p + 52 + 4 * i);
                        CreatePen((uint)a, (uint)I32(p + 28), I32(p + 32), I32(p + 36), (uint)I32(p + 40),
                            ((uint)I32(p + 28) & 0xF0000) == 0x10000, entries);
                        break;
                    }
                case EMR_CREATEBRUSHINDIRECT:
                    objects[(uint)a] = new EMFObject
                    {
                        type = EMFObject.Type.Brush,
                        data = b == 1 ? "fill=\"none\"" : "fill=\"" + Color((uint)I32(p + 16)) + "\""
                    };
                    break;
                case EMR_EXTCREATEFONTINDIRECTW:
                    CreateFont((uint)a, p + 12);
                    break;
                case EMR_SELECTOBJECT:
                    {
                        // A set high bit selects a stock object by its index; otherwise an unknown
                        // or deleted handle yields null and the selection is ignored, keeping the
                        // current pen, brush or font.
                        var o = ((uint)a & 0x80000000) != 0 ? Stock((uint)a & 0x7FFFFFFF) : objects.GetValueOrDefault((uint)a);
                        if (o == null)
                            break;
                        if (o.type == EMFObject.Type.Pen)
                        {
                            dc.stroke = o.data;
                            // The pen's vectorEffect travels with its stroke, so selecting a
                            // geometric pen removes the non-scaling effect of a cosmetic one.
                            dc.vectorEffect = o.vectorEffect;
                        }
                        else if (o.type == EMFObject.Type.Brush)
                            dc.fill = o.data;
                        else
                            dc.font = o.data;
                        break;
                    }
                case EMR_DELETEOBJECT:
                    // Deleting does not change dc: a pen, brush or font already selected keeps its
                    // attribute strings.
                    objects.Remove((uint)a);
                    break;

                case EMR_SETTEXTCOLOR:
                    dc.textFill = Color((uint)a);
                    break;
                case EMR_SETBKCOLOR:
                    dc.textBk = Color((uint)a);
                    break;
                case EMR_SETBKMODE:
                    // Mode 1 is TRANSPARENT; any other value makes Text paint the background
                    // rectangle.
                    dc.textBkTransparentMode = a == 1;
                    break;
                case EMR_SETPOLYFILLMODE:
                    // 2 is WINDING; every other value falls back to even-odd, the ALTERNATE rule.
                    dc.fillRule = a == 2 ? "nonzero" : "evenodd";
                    break;
                case EMR_SETTEXTALIGN:
                    dc.textAlign = (uint)a;
                    break;

                case EMR_RECTANGLE:
                    Shape(RectPath(a, b, I32(p + 16), I32(p + 20), 0, 0), true);
                    break;
                case EMR_ROUNDRECT:
                    // The record gives the corner ellipse's full width and height, so they are
                    // halved into radii.
                    Shape(RectPath(a, b, I32(p + 16), I32(p + 20), I32(p + 24) / 2, I32(p + 28) / 2), true);
                    break;
                case EMR_ELLIPSE:
                    // Radii of half the box turn the rounded rectangle into an ellipse; integer
                    // division drops an odd unit, e.g. box 0..101 gives rx 50.
                    Shape(RectPath(a, b, I32(p + 16), I32(p + 20), (I32(p + 16) - a) / 2, (I32(p + 20) - b) / 2), true);
                    break;
                case EMR_MOVETOEX:
                    cur = new Point(a, b);
                    // The next LineTo or "To" poly record then starts a new figure with an
                    // explicit M at this position.
                    figureOpen = false;
                    break;
                case EMR_LINETO:
                    {
                        // Outside a path, or at a figure's start, the segment needs its own M at
                        // cur; example: cur (10,10) and LineTo (20,10) give "M 10,10 L 20,10"
                        // after mapping.
                        var d = (inPath && figureOpen ? "" : "M " + P(cur.X, cur.Y)) + " L " + P(a, b);
                        cur = new Point(a, b);
                        // Passed as an open, continuing figure: it is drawn without fill, and
                        // inside a path the next "To" record or LineTo joins it.
                        Shape(d, false, true);
                        break;
                    }
                case EMR_POLYBEZIER:
                case EMR_POLYGON:
                case EMR_POLYLINE:
                case EMR_POLYBEZIERTO:
                case EMR_POLYLINETO:
                    // Bounds occupy p+8 to p+24, the point count is at p+24 and the points start
                    // at p+28.
                    Poly(type, Points(p + 28, I32(p + 24), false));
                    break;
                case EMR_POLYBEZIER16:
                case EMR_POLYGON16:
                case EMR_POLYLINE16:
                case EMR_POLYBEZIERTO16:
                case EMR_POLYLINETO16:
                    // The 16-bit types are numbered in the same order as the 32-bit ones, so
                    // subtracting the offset maps, say, EMR_POLYGON16 (86) to EMR_POLYGON (3).
                    Poly(type - EMR_POLYBEZIER16 + EMR_POLYBEZIER, Points(p + 28, I32(p + 24), true));
                    break;
                case EMR_POLYPOLYLINE16:
                case EMR_POLYPOLYGON16:
                    {
                        // Bounds, polygon count, total point count, per-polygon counts, points.
                        int nPolys = I32(p + 24);
                        // Example: nPolys 2 puts the two counts at p+32 and p+36, so the points
                        // begin at p+40.
                        var pts = Points(p + 32 + 4 * nPolys, I32(p + 28), true);
                        var d = new StringBuilder();
                        for (int i = 0, k = 0; i < nPolys; i++)
                        {
                            int n = I32(p + 32 + 4 * i);
                            // k runs over all polygons, and a count larger than the points read
                            // stops at the end of pts instead of failing.
                            for (int j = 0; j < n && k < pts.Count; j++, k++)
                                d.Append(j == 0 ? " M " : " L ").Append(P(pts[k].X, pts[k].Y));
                            if (type == EMR_POLYPOLYGON16)
                                d.Append(" Z");
                        }
                        Shape(d.ToString(), type == EMR_POLYPOLYGON16);
                        break;
                    }
                case EMR_EXTTEXTOUTW:
                    Text(p);
                    break;
                case EMR_BITBLT:
                    if (ProgramOptions.Self?.drawBitBlt == true)
                    {
                        int x = I32(p + 24), y = I32(p + 28);
                        var stroke = dc.stroke;
                        dc.stroke = "stroke=\"none\"";
                        Shape(RectPath(x, y, x + I32(p + 32), y + I32(p + 36), 0, 0), true);
                        dc.stroke = stroke;
                    }
                    break;

                case EMR_BEGINPATH:
                    inPath = true;
                    figureOpen = false;
                    // Any figures of an earlier unfinished bracket are discarded.
                    path.Clear();
                    break;
                case EMR_ENDPATH:
                    inPath = false;
                    // Only the last ended path is kept; ending a new path replaces an unused one.
                    pathData = path.ToString();
                    break;
                case EMR_CLOSEFIGURE:
                    if (inPath)
                    {
                        path.Append(" Z");
                        figureOpen = false;
                    }
                    break;
                case EMR_FILLPATH:
                case EMR_STROKEPATH:
                case EMR_STROKEANDFILLPATH:
                    // A fill or stroke without a preceding EMR_ENDPATH, or after the path was
                    // used, draws nothing.
                    if (pathData != "")
                    {
                        svg.AppendFormat("<path d=\"{0}\" {1}/>\n", pathData.Trim(),
                            Attributes(type != EMR_STROKEPATH, type != EMR_FILLPATH));
                    }
                    // The path is used once: a second fill or stroke record needs a new bracket.
                    pathData = "";
                    break;

                case EMR_INTERSECTCLIPRECT:
                    // An empty clip rule lets the clipPath use SVG's default rule.
                    Clip(RectPath(a, b, I32(p + 16), I32(p + 20), 0, 0), "", true);
                    break;
                case EMR_SELECTCLIPPATH:
                    // RGN_AND intersects with the current clip, the other modes replace it.
                    Clip(pathData.Trim(), dc.fillRule, a == 1);
                    pathData = "";
                    break;
                case EMR_EXTSELECTCLIPRGN:
                    // a is the region data size and b the mode; 5 is RGN_COPY, and RGN_COPY with
                    // no region data removes the clip. Other region records are ignored.
                    if (b == 5 && a == 0)
                        dc.clipPath = "";
                    break;
            }
        }

        // Poly records (32-bit type numbers): inside a path bracket they add figures, otherwise draw.
        void Poly(int type, List<Point> pts)
        {
            if (pts.Count == 0)
                return;
            var d = new StringBuilder();
            bool to = type == EMR_POLYBEZIERTO || type == EMR_POLYLINETO;
            if (to)
            {
                // Only a "To" record continuing an open figure in a path leaves out the M at cur.
                if (!(inPath && figureOpen))
                    d.Append("M ").Append(P(cur.X, cur.Y));
            }
            else
                d.Append(" M ").Append(P(pts[0].X, pts[0].Y));

            bool bezier = type == EMR_POLYBEZIER || type == EMR_POLYBEZIERTO;
            for (int i = to ? 0 : 1; i < pts.Count; i++)
            {
                if (bezier)
                    d.Append((i - (to ? 0 : 1)) % 3 == 0 ? " C " : " ");
                else
                    d.Append(" L ");
                d.Append(P(pts[i].X, pts[i].Y));
            }
            if (type == EMR_POLYGON)
                d.Append(" Z");
            if (to)
                cur = pts[pts.Count - 1];
            // Only polygons are filled; polylines and Béziers are drawn as open, stroke-only
            // shapes.
            Shape(d.ToString(), type == EMR_POLYGON, to);
        }

        // Adds the figure d to the open path, or draws it (filled when closed) with the current clip.
        void Shape(string d, bool closed, bool continues = false)
        {
            if (inPath)
            {
                path.Append(' ').Append(d.Trim());
                // An open figure that continues lets the next LineTo or "To" record extend it; a
                // closed figure, or any other figure, makes the next one start with its own M.
                figureOpen = continues;
                return;
            }
            // Outside a path bracket, each record becomes its own <path> element in file order, so
            // later shapes paint over earlier ones.
            svg.AppendFormat("<path d=\"{0}\" {1}/>\n", d.Trim(), Attributes(closed, true));
        }

        /// <summary>
        /// Builds the style attributes from dc at the moment of drawing; an unfilled or unstroked
        /// side is written as none rather than omitted.
        /// </summary>
        string Attributes(bool fill, bool stroke)
        {
            var s = new StringBuilder();
            s.Append(fill ? dc.fill : "fill=\"none\"");
            if (fill && dc.fillRule != "")
                s.Append(" fill-rule=\"").Append(dc.fillRule).Append('"');
            s.Append(' ').Append(stroke ? dc.stroke : "stroke=\"none\"");
            if (stroke && dc.vectorEffect != "")
                s.Append(' ').Append(dc.vectorEffect);
            if (dc.clipPath != "")
                s.Append(' ').Append(dc.clipPath);
            return s.ToString();
        }

        // Defines a clipPath from d; intersect keeps the previous clip by clipping the new one with it.
        void Clip(string d, string clipRule, bool intersect)
        {
            var id = "clip" + (++clipCount);
            // For an intersection the new clipPath element carries the previous clip itself, so
            // the region is the new path cut by the old one.
            svg.AppendFormat("<clipPath id=\"{0}\"{1}><path d=\"{2}\"{3}/></clipPath>\n", id,
                intersect && dc.clipPath != "" ? " " + dc.clipPath : "", d,
                clipRule != "" ? " clip-rule=\"" + clipRule + "\"" : "");
            // The clip lives in dc, so EMR_SAVEDC and EMR_RESTOREDC bring an earlier clip back.
            dc.clipPath = "clip-path=\"url(#" + id + ")\"";
        }

        // Rectangle in logical units, with corner radii rx, ry (an ellipse when they are half the size).
        string RectPath(int l, int t, int r, int b, int rx, int ry)
        {
            var p1 = dc.TransformPointF(Math.Min(l, r), Math.Min(t, b));
            var p2 = dc.TransformPointF(Math.Max(l, r), Math.Max(t, b));
            // The radii are mapped as an offset from the top-left corner, so scaling by the
            // mapping applies to them as well.
            var pr = dc.TransformPointF(Math.Min(l, r) + Math.Abs(rx), Math.Min(t, b) + Math.Abs(ry));
            float x1 = Math.Min(p1.X, p2.X), y1 = Math.Min(p1.Y, p2.Y), x2 = Math.Max(p1.X, p2.X), y2 = Math.Max(p1.Y, p2.Y);
            // Radii are clamped to half the mapped width and height; example: with a one-to-one
            // mapping a 100 by 60 box with radii 50 and 30 gives arcs that meet, with zero-length
            // H and V runs.
            float ax = Math.Min(Math.Abs(pr.X - p1.X), (x2 - x1) / 2), ay = Math.Min(Math.Abs(pr.Y - p1.Y), (y2 - y1) / 2);
            // A zero radius on either axis gives a plain rectangle instead of degenerate arcs.
            if (ax <= 0 || ay <= 0)
                return string.Format("M {0},{1} H {2} V {3} H {0} Z", F(x1), F(y1), F(x2), F(y2));
            // Flags 0 0 1 draw each quarter arc with the small-arc, positive-sweep choice, going
            // clockwise from top-left round the top edge in SVG's downward y.
            var arc = " A " + F(ax) + " " + F(ay) + " 0 0 1 ";
            return "M " + F(x1 + ax) + "," + F(y1) + " H " + F(x2 - ax) + arc + F(x2) + "," + F(y1 + ay) +
                " V " + F(y2 - ay) + arc + F(x2 - ax) + "," + F(y2) + " H " + F(x1 + ax) + arc + F(x1) + "," + F(y2 - ay) +
                " V " + F(y1 + ay) + arc + F(x1 + ax) + "," + F(y1) + " Z";
        }

        /// <summary>
        /// Stores pen index in objects as an SVG stroke string; entries is null for EMR_CREATEPEN
        /// and the user dash array for EMR_EXTCREATEPEN.
        /// </summary>
        void CreatePen(uint index, uint style, int width, int brushStyle, uint color, bool geometric, float[]? entries)
        {
            // EMR_CREATEPEN: width 0 is one device pixel; EMR_EXTCREATEPEN: PS_COSMETIC is one pixel.
            bool cosmetic = entries == null ? width == 0 : !geometric;
            var pen = new EMFObject { type = EMFObject.Type.Pen, data = "stroke=\"none\"" };
            // Stored before the early return, so a null pen still replaces whatever object had
            // this index.
            objects[index] = pen;
            // Style 5 is PS_NULL and brush style 1 is BS_NULL; both leave the stroke as none.
            if ((style & 0xF) == 5 || brushStyle == 1)
                return;
            pen.vectorEffect = cosmetic ? CosmeticPen : "";
            // A geometric pen's width is mapped to device units and kept at least 1.
            float w = cosmetic ? 1 : Math.Max(1, Math.Abs(dc.TransformWidth(width)));
            var s = new StringBuilder();
            s.Append("stroke=\"").Append(Color(color)).Append("\" stroke-width=\"").Append(F(w)).Append('"');

            float[]? dash = (style & 0xF) switch
            {
                1 => new float[] { 3, 1 },
                2 => new float[] { 1, 1 },
                3 => new float[] { 3, 1, 1, 1 },
                4 => new float[] { 3, 1, 1, 1, 1, 1 },
                8 => new float[] { 1f / 3, 1f / 3 },
                _ => null
            };
            // Preset patterns are in multiples of the stroke width; example: a geometric PS_DASH
            // pen of mapped width 4 gives "12,4", and a cosmetic one gives "9,3".
            float unit = cosmetic ? 3 : w;
            if ((style & 0xF) == 7 && entries != null && entries.Length > 0)
            {
                dash = entries;
                // Style 7 is PS_USERSTYLE; its entries are in logical units, so they are scaled by
                // dc.ScaleFactor() unless the pen is cosmetic.
                unit = cosmetic ? 1 : Math.Abs(dc.ScaleFactor());
            }
            if (dash != null)
            {
                s.Append(" stroke-dasharray=\"");
                for (int i = 0; i < dash.Length; i++)
                    s.Append(i > 0 ? "," : "").Append(F(dash[i] * unit));
                s.Append('"');
            }
            if (!cosmetic)
            {
                // Geometric pens: end cap and join from the style; CreatePen pens are round.
                uint cap = entries == null ? 0 : style & 0xF00, join = entries == null ? 0 : style & 0xF000;
                // 0x100 is PS_ENDCAP_SQUARE and 0x200 PS_ENDCAP_FLAT; 0x1000 is PS_JOIN_BEVEL and
                // 0x2000 PS_JOIN_MITER; anything else keeps the round default.
                s.Append(" stroke-linecap=\"").Append(cap == 0x100 ? "square" : cap == 0x200 ? "butt" : "round").Append('"');
                s.Append(" stroke-linejoin=\"").Append(join == 0x1000 ? "bevel" : join == 0x2000 ? "miter" : "round").Append('"');
            }
            pen.data = s.ToString();
        }

        // LogFont at o: height, width, escapement, orientation, weight, italic, underline, strike out, ..., face name.
        void CreateFont(uint index, int o)
        {
            // The face name is a 32-character UTF-16 field, so at most 64 bytes are read, fewer if
            // the buffer ends first.
            var face = Encoding.Unicode.GetString(buf, o + 28, Math.Min(64, Math.Max(0, buf.Length - o - 28)));
            int nul = face.IndexOf('\0');
            if (nul >= 0)
                face = face.Substring(0, nul);
            var s = new StringBuilder();
            s.Append("font-family=\"").Append(Escape(face)).Append('"');
            // The sign of the height is dropped and its size is scaled by the current mapping; a
            // height of 0 leaves the font size to the viewer.
            int height = Math.Abs(I32(o));
            if (height != 0)
                s.Append(" font-size=\"").Append(F(Math.Abs(height * dc.ScaleFactor()))).Append('"');
            int weight = I32(o + 16);
            if (weight != 0)
                s.Append(" font-weight=\"").Append(weight).Append('"');
            // The italic, underline and strike-out flags are single bytes right after the weight;
            // underline wins when both decorations are set.
            if (buf[o + 20] != 0)
                s.Append(" font-style=\"italic\"");
            if (buf[o + 21] != 0 || buf[o + 22] != 0)
                s.Append(" text-decoration=\"").Append(buf[o + 21] != 0 ? "underline" : "line-through").Append('"');
            objects[index] = new EMFObject { type = EMFObject.Type.Font, data = s.ToString() };
        }

        /// <summary>
        /// Maps a stock object index to a new object; indices without a case return null, so
        /// selecting them changes nothing.
        /// </summary>
        static EMFObject? Stock(uint n)
        {
            string[] brushes = { "#ffffff", "#c0c0c0", "#808080", "#404040", "#000000" };
            if (n <= 4 || n == 18)
                return new EMFObject { type = EMFObject.Type.Brush, data = "fill=\"" + brushes[n == 18 ? 0 : n] + "\"" };
            if (n == 5)
                return new EMFObject { type = EMFObject.Type.Brush, data = "fill=\"none\"" };
            if (n == 6 || n == 7 || n == 19)
                return new EMFObject { type = EMFObject.Type.Pen, vectorEffect = CosmeticPen,
                    data = "stroke=\"" + (n == 6 ? "#ffffff" : "#000000") + "\" stroke-width=\"1\"" };
            if (n == 8)
                return new EMFObject { type = EMFObject.Type.Pen, data = "stroke=\"none\"" };
            if (n >= 10 && n <= 17 && n != 15)
                return new EMFObject { type = EMFObject.Type.Font,
                    data = "font-family=\"" + (n == 10 || n == 11 || n == 16 ? "monospace" : "sans-serif") + "\"" };
            return null;
        }

        // EMR_EXTTEXTOUTW: bounds, graphics mode, x/y scale, then EmrText: reference, chars, string offset,
        // options, rectangle, dx offset.
        void Text(int p)
        {
            int n = I32(p + 44), off = I32(p + 48);
            // A non-positive length or a string running past the buffer skips the record; the
            // string offset is counted from the record start.
            if (n <= 0 || p + off + 2 * n > buf.Length)
                return;
            var text = Encoding.Unicode.GetString(buf, p + off, 2 * n);
            var pt = dc.TransformPointF(I32(p + 36), I32(p + 40));

            // The background rectangle uses the record's bounds, which are already device units,
            // so they are not mapped; empty bounds draw no background.
            if (!dc.textBkTransparentMode && I32(p + 16) >= I32(p + 8) && I32(p + 20) >= I32(p + 12))
            {
                svg.AppendFormat("<rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" fill=\"{4}\"{5}/>\n",
                    I32(p + 8), I32(p + 12), I32(p + 16) - I32(p + 8) + 1, I32(p + 20) - I32(p + 12) + 1, dc.textBk,
                    dc.clipPath != "" ? " " + dc.clipPath : "");
            }

            // TA_RIGHT 2, TA_CENTER 6; TA_BOTTOM 8, TA_BASELINE 24 (TA_TOP 0 puts the reference on the cell top).
            var s = new StringBuilder();
            s.AppendFormat("<text x=\"{0}\" y=\"{1}\" xml:space=\"preserve\"", F(pt.X), F(pt.Y));
            uint h = dc.textAlign & 6, v = dc.textAlign & 24;
            if (h == 2 || h == 6)
                s.Append(" text-anchor=\"").Append(h == 2 ? "end" : "middle").Append('"');
            if (v != 24)
                s.Append(" dy=\"").Append(v == 8 ? "-0.2em" : "0.9em").Append('"');
            if (dc.font != "")
                s.Append(' ').Append(dc.font);
            s.Append(" fill=\"").Append(dc.textFill).Append('"');
            if (dc.clipPath != "")
                s.Append(' ').Append(dc.clipPath);
            s.Append('>').Append(Escape(text)).Append("</text>\n");
            svg.Append(s);
        }

        /// <summary>
        /// Maps one logical point through dc and formats it as "x,y" for path data.
        /// </summary>
        string P(int x, int y)
        {
            var p = dc.TransformPointF(x, y);
            return F(p.X) + "," + F(p.Y);
        }

        List<Point> Points(int o, int count, bool short16)
        {
            var pts = new List<Point>();
            int step = short16 ? 4 : 8;
            // Points that would run past the buffer are dropped, so the list can be shorter than
            // count.
            for (int i = 0; i < count && o + (i + 1) * step <= buf.Length; i++)
            {
                int q = o + i * step;
                // 16-bit points are signed, so negative coordinates survive.
                pts.Add(short16 ? new Point(BitConverter.ToInt16(buf, q), BitConverter.ToInt16(buf, q + 2))
                    : new Point(I32(q), I32(q + 4)));
            }
            return pts;
        }

        // XFORM (eM11, eM12, eM21, eM22, eDx, eDy) as worldTr rows: x' = m11 x + m21 y + dx, y' = m12 x + m22 y + dy.
        float[] Xform(int o)
        {
            // Example: a pure translation with eDx 10 and eDy 5 gives {1, 0, 10, 0, 1, 5}.
            return new float[] { F32(o), F32(o + 8), F32(o + 16), F32(o + 4), F32(o + 12), F32(o + 20) };
        }

        // The transform that applies b first and then a.
        static float[] Multiply(float[] a, float[] b)
        {
            // Example: a = translate (10,0) and b = scale 2 give {2, 0, 10, 0, 2, 0}, so a point
            // is doubled before it is moved.
            return new float[]
            {
                a[0] * b[0] + a[1] * b[3], a[0] * b[1] + a[1] * b[4], a[0] * b[2] + a[1] * b[5] + a[2],
                a[3] * b[0] + a[4] * b[3], a[3] * b[1] + a[4] * b[4], a[3] * b[2] + a[4] * b[5] + a[5]
            };
        }

        int I32(int o)
        {
            // Reads outside the buffer yield 0, so a truncated record reads zero fields instead of
            // throwing.
            return o >= 0 && o + 4 <= buf.Length ? BitConverter.ToInt32(buf, o) : 0;
        }

        float F32(int o)
        {
            return o >= 0 && o + 4 <= buf.Length ? BitConverter.ToSingle(buf, o) : 0;
        }

        static string F(double v)
        {
            // Two decimals with a dot and no trailing zeros: 3.14159 gives "3.14", 2.50 gives
            // "2.5", 2.0 gives "2".
            return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }

        static string Color(uint c)
        {
            // A COLORREF keeps red in the lowest byte, so 0x0000FF becomes "#ff0000".
            return string.Format("#{0:x2}{1:x2}{2:x2}", c & 0xFF, (c >> 8) & 0xFF, (c >> 16) & 0xFF);
        }

        // XML-escapes text; control characters are not allowed in XML and are dropped.
        static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s)
            {
                if (c == '&') sb.Append("&amp;");
                else if (c == '<') sb.Append("&lt;");
                else if (c == '>') sb.Append("&gt;");
                else if (c == '"') sb.Append("&quot;");
                else if (c >= ' ' || c == '\t') sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
