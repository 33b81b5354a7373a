/*
 * Builds small EMF byte streams in memory, converts each with Emf2Svg.ConvertEMF in a temporary
 * folder, and checks parts of the SVG text that comes out. The nested Emf builder writes a fixed
 * header record in its constructor. Callers then chain records onto it, and Bytes adds the
 * trailing record. Convert writes t.emf, converts it to t.svg and parses the result, so malformed
 * XML fails the test. Two tests go through the command line instead, using Easync.Run with the emf
 * verb.
 */
using System.Xml.Linq;
using Xunit;

namespace easync.Tests
{
    public class Emf2SvgTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("emf2svg").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // Writes records (type, size, data) after a header whose bounds are 0,0,99,99.
        class Emf
        {
            readonly MemoryStream ms = new MemoryStream();
            readonly BinaryWriter w;

            public Emf()
            {
                w = new BinaryWriter(ms);
                Rec(1, 0, 0, 99, 99, 0, 0, 2646, 2646, 0x464D4520, 0x10000, 0, 0, 0, 0, 0, 0, 1024, 768, 270, 203);
            }

            public Emf Rec(int type, params int[] data)
            {
                w.Write(type);
                // The size counts the 4-byte type and size fields plus 4 bytes per value, so
                // Rec(10, 100, 100) writes 16 bytes.
                w.Write(8 + 4 * data.Length);
                foreach (var d in data)
                    w.Write(d);
                return this;
            }

            // XFORM (eM11, eM12, eM21, eM22, eDx, eDy) followed by an optional mode.
            public Emf Xform(int type, float[] m, params int[] mode)
            {
                // Floats are passed as their raw bit patterns so that Rec writes them unchanged;
                // 2f becomes 0x40000000.
                return Rec(type, m.Select(BitConverter.SingleToInt32Bits).Concat(mode).ToArray());
            }

            // EMR_EXTTEXTOUTW at x,y; the string starts at offset 76 and is padded to 4 bytes.
            public Emf Text(int x, int y, string s, params int[] bounds)
            {
                // Two UTF-16 units are packed into each int, with the first in the low half,
                // matching the little-endian layout BinaryWriter writes. An odd length gets a
                // trailing NUL so the last pair is full, so "x" becomes one int holding 'x' and 0.
                var chars = (s + (s.Length % 2 == 1 ? "\0" : "")).Select(c => (int)c).Chunk(2).Select(p => p[0] | p[1] << 16);
                var b = bounds.Length == 4 ? bounds : new[] { 0, 0, -1, -1 };
                // The 76 equals the bytes before the string: 8 header bytes plus 17 ints (4 bounds
                // and 13 fixed values) make 76. Without four bounds, 0,0,-1,-1 is written.
                return Rec(84, b.Concat(new[] { 2, 0, 0, x, y, s.Length, 76, 0, 0, 0, 0, 0, 0 }).Concat(chars).ToArray());
            }

            public byte[] Bytes()
            {
                // Each call adds another trailing record, so each builder here is passed to
                // Convert only once.
                Rec(14, 0, 0, 20);
                return ms.ToArray();
            }
        }

        string Convert(Emf emf)
        {
            var emfPath = Path.Combine(dir, "t.emf");
            var svgPath = Path.Combine(dir, "t.svg");
            File.WriteAllBytes(emfPath, emf.Bytes());
            new Emf2Svg().ConvertEMF(emfPath, svgPath);
            var svg = File.ReadAllText(svgPath);
            // Parsing throws on malformed XML, so every Convert also checks that the SVG is well
            // formed; each call overwrites t.emf and t.svg.
            XDocument.Parse(svg);
            return svg;
        }

        [Fact]
        public void EmfJobConvertsLibreOfficeDrawing()
        {
            var outPath = Path.Combine(dir, "drawing.svg");
            // The sample drawing is read from the data folder under the test's base directory;
            // exit code 0 means the conversion completed.
            Assert.Equal(0, Easync.Run("emf", "-i", Path.Combine(AppContext.BaseDirectory, "data", "drawing.emf"), "-o", outPath).code);

            var svg = File.ReadAllText(outPath);
            var root = XDocument.Parse(svg).Root!;
            Assert.Equal("0 0 188 108", root.Attribute("viewBox")!.Value);
            // The blue rectangle, mapped from 1/100 mm to pixels without truncation, its border
            // polygons keep their width, and the text with its font.
            Assert.Contains("<path d=\"M 43.96,53.93 L 3.97,53.93 L 3.97,3.97 L 83.94,3.97 L 83.94,53.93 L 43.96,53.93 Z\" fill=\"#3366cc\"", svg);
            Assert.Contains("<path d=\"M 4.99,53.93 L 3.97,53.93 L 2.95,53.93 L 2.95,3.97 L 3.97,3.97 L 4.99,3.97 L 4.99,53.93 Z\" fill=\"#000000\"", svg);
            Assert.Contains("fill=\"#33aa33\"", svg);
            Assert.Contains("<text x=\"13.95\" y=\"93.92\" xml:space=\"preserve\" font-family=\"DejaVu Sans\" font-size=\"15.99\"", svg);
            Assert.Contains("fill=\"#cc0000\" clip-path=\"url(#clip1)\">Hi &amp; EMF</text>", svg);
        }

        [Fact]
        public void NonEmfAndMissingFileExitWithOne()
        {
            var txt = Path.Combine(dir, "a.emf");
            File.WriteAllText(txt, new string('x', 200));
            // The command returns 1 both for 200 'x' characters and for a missing file, while the
            // direct call below lets InvalidDataException escape, so the entry point turns the
            // failure into the exit code.
            Assert.Equal(1, Easync.Run("emf", "-i", txt, "-o", Path.Combine(dir, "a.svg")).code);
            Assert.Equal(1, Easync.Run("emf", "-i", Path.Combine(dir, "missing.emf"), "-o", Path.Combine(dir, "b.svg")).code);
            Assert.Throws<InvalidDataException>(() => new Emf2Svg().ConvertEMF(txt, Path.Combine(dir, "c.svg")));
        }

        [Fact]
        public void WindowViewportMappingAndWorldTransform()
        {
            // Window 100,100 + 200x200 onto viewport 10,10 + 100x100 halves and shifts.
            var svg = Convert(new Emf().Rec(10, 100, 100).Rec(9, 200, 200).Rec(12, 10, 10).Rec(11, 100, 100)
                .Rec(43, 100, 100, 300, 200));
            // Traced: x' = (x − 100) · 100/200 + 10, so the rectangle 100,100,300,200 maps to
            // 10,10 and 110,60.
            Assert.Contains("d=\"M 10,10 H 110 V 60 H 10 Z\"", svg);

            // Set scale 2 and offset 5; left-multiplied translation 10 applies first; identity resets.
            svg = Convert(new Emf().Xform(35, new float[] { 2, 0, 0, 2, 5, 5 })
                .Xform(36, new float[] { 1, 0, 0, 1, 10, 0 }, 2).Rec(27, 0, 0).Rec(54, 10, 10)
                .Xform(36, new float[] { 1, 0, 0, 1, 0, 0 }, 1).Rec(54, 1, 2));
            // With left multiplication, the point 10,10 first becomes 20,10 and then 2·20+5,
            // 2·10+5 = 45,25; the move to 0,0 gives 25,5 in the same way.
            Assert.Contains("d=\"M 25,5 L 45,25\"", svg);
            // The new line starts at 10,10, the last logical point, which now passes through the
            // identity instead of the earlier transform.
            Assert.Contains("d=\"M 10,10 L 1,2\"", svg);
        }

        [Fact]
        public void RestoreDCReturnsToSavedState()
        {
            // Brush 1 is selected and saved, then brush 2 and a window origin of -50,0 follow, so
            // the first rectangle lands at 50..60 with brush 2. Restoring -1 brings back brush 1
            // and origin 0. Colors have red in the low byte, so 0xFF0000 gives #0000ff.
            var svg = Convert(new Emf().Rec(39, 1, 0, 0x0000FF, 0).Rec(39, 2, 0, 0xFF0000, 0).Rec(37, 1)
                .Rec(33).Rec(37, 2).Rec(10, -50, 0).Rec(43, 0, 0, 10, 10).Rec(34, -1).Rec(43, 0, 0, 10, 10));
            Assert.Contains("d=\"M 50,0 H 60 V 10 H 50 Z\" fill=\"#0000ff\"", svg);
            Assert.Contains("d=\"M 0,0 H 10 V 10 H 0 Z\" fill=\"#ff0000\"", svg);
        }

        [Fact]
        public void PathBracketIsDrawnOnceWithFillRule()
        {
            // Only the final stroke-and-fill draws, so the move and lines inside the bracket add
            // no element of their own, and the closed figure ends in Z. Fill mode 2 becomes
            // fill-rule nonzero, while the other tests, which leave it unset, get evenodd.
            var svg = Convert(new Emf().Rec(19, 2).Rec(59).Rec(27, 0, 0).Rec(54, 10, 0).Rec(54, 10, 10).Rec(61)
                .Rec(60).Rec(63, 0, 0, -1, -1));
            Assert.Single(XDocument.Parse(svg).Root!.Elements());
            Assert.Contains("<path d=\"M 0,0 L 10,0 L 10,10 Z\" fill=\"#ffffff\" fill-rule=\"nonzero\" stroke=\"#000000\"", svg);
        }

        [Fact]
        public void ClipRectAndPathApplyUntilCleared()
        {
            // The rectangle clip covers the 0..90 rectangle. The path, which has no Z because it
            // was never closed, is then combined with mode 1, so clip2 refers to clip1. The last
            // record, with mode 5, removes the clip, so the 3..4 rectangle has no clip-path.
            var svg = Convert(new Emf().Rec(30, 0, 0, 50, 50).Rec(43, 0, 0, 90, 90)
                .Rec(59).Rec(27, 0, 0).Rec(54, 20, 0).Rec(54, 0, 20).Rec(60).Rec(67, 1).Rec(43, 1, 1, 2, 2)
                .Rec(75, 0, 5).Rec(43, 3, 3, 4, 4));
            Assert.Contains("<clipPath id=\"clip1\"><path d=\"M 0,0 H 50 V 50 H 0 Z\"/></clipPath>", svg);
            Assert.Contains("H 90 V 90 H 0 Z\" fill=\"#ffffff\" fill-rule=\"evenodd\" stroke=\"#000000\" stroke-width=\"1\" vector-effect=\"non-scaling-stroke\" clip-path=\"url(#clip1)\"/>", svg);
            // RGN_AND intersects the path with the rectangle clip.
            Assert.Contains("<clipPath id=\"clip2\" clip-path=\"url(#clip1)\"><path d=\"M 0,0 L 20,0 L 0,20\" clip-rule=\"evenodd\"/></clipPath>", svg);
            Assert.Contains("H 2 V 2 H 1 Z\" fill=\"#ffffff\" fill-rule=\"evenodd\" stroke=\"#000000\" stroke-width=\"1\" vector-effect=\"non-scaling-stroke\" clip-path=\"url(#clip2)\"/>", svg);
            Assert.Contains("H 4 V 4 H 3 Z\" fill=\"#ffffff\" fill-rule=\"evenodd\" stroke=\"#000000\" stroke-width=\"1\" vector-effect=\"non-scaling-stroke\"/>", svg);
        }

        [Fact]
        public void PenBrushAndFontBecomeAttributes()
        {
            // Font: height -20, weight 700, italic, face "Arial" (64 bytes of UTF-16).
            var face = "Arial".PadRight(32, '\0').Select(c => (int)c).Chunk(2).Select(p => p[0] | p[1] << 16);
            // Index 3 is the font's object slot. Its height of -20 becomes font-size 10 through
            // the window-to-viewport mapping of 2x2 onto 1x1, which also halves the 0..4 rectangle
            // to 0..2.
            var font = new[] { 3, -20, 0, 0, 0, 700, 1, 0 }.Concat(face).ToArray();
            var svg = Convert(new Emf().Rec(9, 2, 2).Rec(11, 1, 1)
                .Rec(38, 1, 1, 8, 0, 0x0000FF).Rec(39, 2, 1, 0, 0).Rec(82, font)
                .Rec(37, 1).Rec(37, 2).Rec(37, 3).Rec(42, 0, 0, 20, 20).Rec(24, 0x00FF00).Text(0, 0, "x")
                .Rec(37, unchecked((int)0x80000008)).Rec(37, unchecked((int)0x80000004)).Rec(43, 0, 0, 2, 2)
                .Rec(40, 2).Rec(37, 2).Rec(43, 0, 0, 4, 4));
            // Dashed red pen 8 wide (4 after the 1:2 mapping), null brush.
            Assert.Contains("fill=\"none\" fill-rule=\"evenodd\" stroke=\"#ff0000\" stroke-width=\"4\" stroke-dasharray=\"12,4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>", svg);
            Assert.Contains("font-family=\"Arial\" font-size=\"10\" font-weight=\"700\" font-style=\"italic\" fill=\"#00ff00\">x</text>", svg);
            // Stock null pen and black brush; a deleted brush cannot be selected again.
            Assert.Contains("d=\"M 0,0 H 1 V 1 H 0 Z\" fill=\"#000000\" fill-rule=\"evenodd\" stroke=\"none\"/>", svg);
            Assert.Contains("d=\"M 0,0 H 2 V 2 H 0 Z\" fill=\"#000000\"", svg);
        }

        [Fact]
        public void TextIsEscapedAlignedAndOpaque()
        {
            // Background mode 2 with 0xFFFF00 paints #00ffff behind the first string, and the
            // inclusive bounds 30..69 and 30..44 give a width of 40 and a height of 15. Mode 1
            // then turns this off, so only one rect appears.
            var svg = Convert(new Emf().Rec(18, 2).Rec(25, 0xFFFF00).Rec(22, 6 | 24).Text(50, 40, "a<&b", 30, 30, 69, 44)
                .Rec(18, 1).Rec(22, 2 | 8).Text(90, 90, "r").Rec(22, 0).Text(0, 0, "t"));
            Assert.Contains("<rect x=\"30\" y=\"30\" width=\"40\" height=\"15\" fill=\"#00ffff\"/>", svg);
            // Alignment 6|24 yields text-anchor middle with no dy, 2|8 gives end with dy -0.2em,
            // and 0 gives no anchor with dy 0.9em.
            Assert.Contains("<text x=\"50\" y=\"40\" xml:space=\"preserve\" text-anchor=\"middle\" fill=\"#000000\">a&lt;&amp;b</text>", svg);
            Assert.Contains("<text x=\"90\" y=\"90\" xml:space=\"preserve\" text-anchor=\"end\" dy=\"-0.2em\" fill=\"#000000\">r</text>", svg);
            Assert.Contains("<text x=\"0\" y=\"0\" xml:space=\"preserve\" dy=\"0.9em\" fill=\"#000000\">t</text>", svg);
            Assert.Single(XDocument.Parse(svg).Root!.Elements(), e => e.Name.LocalName == "rect");
        }
    }
}
