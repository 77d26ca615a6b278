/*
 * Shared helpers for the self-test checks, grouped into pixel probes, geometry readers, synthetic
 * artwork builders and licence-key builders. Most pixel probes read a PDF into memory, render its
 * first page with PDFtoImage at a fixed dpi, and then scan the bitmap to produce a number, a
 * bounding box or a single colour. Results are compared with Near or NearLoose, or with the colour
 * predicates. The builders make ImageMagick images from circles or per-pixel functions. The probes
 * keep no state between calls, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;

namespace ArtworkFixPro.Services;

public static partial class SelfTest
{
    /// <summary>
    /// Catches every exception type, so true means only that something was thrown, not which
    /// exception.
    /// </summary>
    internal static bool Throws(Action a)
    {
        try { a(); return false; } catch { return true; }
    }

    /// <summary>
    /// Builds a 100 by 100 sheet with 1 by 1 items and n default PlacedItem entries; zero or a
    /// negative n leaves Items empty.
    /// </summary>
    internal static ImpositionLayout LayoutWithItems(int n)
    {
        var l = new ImpositionLayout { ItemWmm = 1, ItemHmm = 1, SheetWmm = 100, SheetHmm = 100 };
        for (int i = 0; i < n; i++) l.Items.Add(new PlacedItem());
        return l;
    }

    /// <summary>
    /// Applies the affine matrix [A C E; B D F] to a point; for example, A=2, D=2, E=10 and the
    /// rest 0 map (1,1) to (12,2).
    /// </summary>
    internal static (double X, double Y) TransformPoint(VectorLayer v, double x, double y)
        => (v.A * x + v.C * y + v.E, v.B * x + v.D * y + v.F);

    /// <summary>
    /// Latin1 maps each byte to exactly one char, so any byte sequence decodes without loss and
    /// ASCII tokens in the file can be found by ordinary string search.
    /// </summary>
    internal static string ReadPdfText(string pdfPath) =>
        System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(pdfPath));

    // ---- pixel helpers ------------------------------------------------------

    internal static double MeanRgbDiff(string a, string b)
    {
        // Each file is copied into a MemoryStream before rendering; only page 0 is rendered. Both
        // renders are assumed to have the same size, since pixels of imgB are read at coordinates
        // taken from imgA.
        using (var ra = new MemoryStream(File.ReadAllBytes(a)))
        using (var rb = new MemoryStream(File.ReadAllBytes(b)))
        using (var imgA = PDFtoImage.Conversion.ToImage(ra, 0, options: new PDFtoImage.RenderOptions(Dpi: 72)))
        using (var imgB = PDFtoImage.Conversion.ToImage(rb, 0, options: new PDFtoImage.RenderOptions(Dpi: 72)))
        {
            // n grows by three per sampled pixel, so the result is the mean difference per
            // channel, from 0 to 255; a zero-size render makes n zero and the result NaN.
            double sum = 0; int n = 0;
            // Only every third row and column is sampled, which covers about one ninth of the
            // pixels.
            for (int y = 0; y < imgA.Height; y += 3)
                for (int x = 0; x < imgA.Width; x += 3)
                {
                    var p = imgA.GetPixel(x, y);
                    var q = imgB.GetPixel(x, y);
                    sum += Math.Abs(p.Red - q.Red) + Math.Abs(p.Green - q.Green) + Math.Abs(p.Blue - q.Blue);
                    n += 3;
                }
            return sum / n;
        }
    }

    /// <summary>
    /// Unlike MeanRgbDiff, this renders at 144 dpi and compares every pixel, but only the red
    /// channel, reading imgB at imgA's coordinates.
    /// </summary>
    internal static double MeanRedDiff(string a, string b)
    {
        using (var ra = new MemoryStream(File.ReadAllBytes(a)))
        using (var rb = new MemoryStream(File.ReadAllBytes(b)))
        using (var imgA = PDFtoImage.Conversion.ToImage(ra, 0, options: new PDFtoImage.RenderOptions(Dpi: 144)))
        using (var imgB = PDFtoImage.Conversion.ToImage(rb, 0, options: new PDFtoImage.RenderOptions(Dpi: 144)))
        {
            double sum = 0; int n = 0;
            for (int y = 0; y < imgA.Height; y++)
                for (int x = 0; x < imgA.Width; x++)
                {
                    sum += Math.Abs(imgA.GetPixel(x, y).Red - imgB.GetPixel(x, y).Red);
                    n++;
                }
            return sum / n;
        }
    }

    /// <summary>
    /// The test is strict: 10.0 and 10.99 count as near, 10.0 and 11.0 do not.
    /// </summary>
    internal static bool Near(double a, double b) => Math.Abs(a - b) < 1.0;

    /// <summary>
    /// Returns the inclusive pixel bounding box, at 72 dpi, of all pixels the predicate accepts.
    /// </summary>
    internal static (int xMin, int yMin, int xMax, int yMax)? InkBox(string pdf, Func<byte, byte, byte, bool> test)
    {
        using var ms = new MemoryStream(File.ReadAllBytes(pdf));
        using var bmp = PDFtoImage.Conversion.ToImage(ms, 0, options: new PDFtoImage.RenderOptions(Dpi: 72));
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                var p = bmp.GetPixel(x, y);
                if (!test(p.Red, p.Green, p.Blue)) continue;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
        // Any accepted pixel sets maxX to at least zero, so a negative maxX means nothing matched
        // and null is returned.
        return maxX < 0 ? null : (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Each colour predicate needs one channel high and the other two below 60; IsGreen accepts a
    /// lower dominant value (above 150) than red and blue (above 200).
    /// </summary>
    internal static bool IsRed(byte r, byte g, byte b) => r > 200 && g < 60 && b < 60;
    internal static bool IsBlue(byte r, byte g, byte b) => b > 200 && r < 60 && g < 60;
    internal static bool IsGreen(byte r, byte g, byte b) => g > 150 && r < 60 && b < 60;

    // ---- output.pdf geometry readers ---

    internal static (int xMin, int yMin, int xMax, int yMax)? OutputInkBox(string pdf, Func<byte, byte, byte, bool> test)
    {
        // Same scan and result as InkBox: first page, 72 dpi, null when no pixel matches.
        using var ms = new MemoryStream(File.ReadAllBytes(pdf));
        using var bmp = PDFtoImage.Conversion.ToImage(ms, 0, options: new PDFtoImage.RenderOptions(Dpi: 72));
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                var p = bmp.GetPixel(x, y);
                if (!test(p.Red, p.Green, p.Blue)) continue;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
        return maxX < 0 ? null : (minX, minY, maxX, maxY);
    }

    internal static bool IsOutputRed(byte r, byte g, byte b) => r > 200 && g < 60 && b < 60;
    internal static bool IsOutputBlue(byte r, byte g, byte b) => b > 200 && r < 60 && g < 60;
    internal static bool IsOutputGreen(byte r, byte g, byte b) => g > 150 && r < 60 && b < 60;

    /// <summary>
    /// Allows a gap below 1.5 instead of Near's 1.0, so values 1.4 apart still count as near.
    /// </summary>
    internal static bool NearLoose(double a, double b) => Math.Abs(a - b) < 1.5;

    /// <summary>
    /// Both row bounds are inclusive, and a pixel counts as dark only when all three channels are
    /// below 100.
    /// </summary>
    internal static (int count, int sumX) DarkPixelsInRows(string pdf, int rowFrom, int rowTo)
    {
        using var ms = new MemoryStream(File.ReadAllBytes(pdf));
        using var bmp = PDFtoImage.Conversion.ToImage(ms, 0, options: new PDFtoImage.RenderOptions(Dpi: 72));
        int cnt = 0;
        int sum = 0;
        for (int y = rowFrom; y <= rowTo; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                var p = bmp.GetPixel(x, y);
                if (p.Red < 100 && p.Green < 100 && p.Blue < 100) { cnt++; sum += x; }
            }
        // sumX divided by count gives the mean x of the dark pixels; callers must check count
        // first, since zero dark pixels gives (0, 0).
        return (cnt, sum);
    }

    internal static (int xMin, int yMin, int xMax, int yMax)? MarkInkBox(string pdf, Func<byte, byte, byte, bool> test)
    {
        using var ms = new MemoryStream(File.ReadAllBytes(pdf));
        using var bmp = PDFtoImage.Conversion.ToImage(ms, 0, options: new PDFtoImage.RenderOptions(Dpi: 72));
        // Same scan as InkBox, with the same null result when nothing matches.
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                var p = bmp.GetPixel(x, y);
                if (!test(p.Red, p.Green, p.Blue)) continue;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
        return maxX < 0 ? null : (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Yellow needs red and green both above 220 and blue below 90.
    /// </summary>
    internal static bool IsYellow(byte r, byte g, byte b) => r > 220 && g > 220 && b < 90;

    // ---- synthetic artwork helpers --------------------------------

    /// <summary>A filled circle, optionally with a hole, on a transparent or white canvas.</summary>
    internal static ImageMagick.MagickImage CircleImage(int w, int h, double cx, double cy, double r, bool alpha,
        double hole = 0)
    {
        // Opaque white is the background without alpha and fully transparent the background with
        // it.
        var img = new ImageMagick.MagickImage(alpha ? ImageMagick.MagickColors.Transparent : ImageMagick.MagickColors.White,
            (uint)w, (uint)h);
        // The circle is given by its centre and a perimeter point, so (cx + r, cy) makes the
        // radius r.
        var draw = new ImageMagick.Drawing.Drawables()
            .FillColor(ImageMagick.MagickColors.RoyalBlue)
            .Circle(cx, cy, cx + r, cy);
        // The hole is painted over the filled disc in white; with alpha, transparent paint would
        // change nothing, so the hole is cut out of the disc instead and the image reads as a ring.
        if (hole > 0 && !alpha)
            draw.FillColor(ImageMagick.MagickColors.White)
                .Circle(cx, cy, cx + hole, cy);
        img.Draw(draw);
        if (hole > 0 && alpha)
        {
            // DstOut keeps the destination only where the source is transparent, so the black
            // disc's coverage, not its colour, decides what is removed.
            using var cut = new ImageMagick.MagickImage(ImageMagick.MagickColors.Transparent, (uint)w, (uint)h);
            cut.Draw(new ImageMagick.Drawing.Drawables().FillColor(ImageMagick.MagickColors.Black).Circle(cx, cy, cx + hole, cy));
            img.Composite(cut, ImageMagick.CompositeOperator.DstOut);
        }
        return img;
    }

    /// <summary>Smallest and largest distance of the flattened cut contour from a centre point.</summary>
    internal static (double minDist, double maxDist) RadialExtent(CutPath path, double cx, double cy)
    {
        // The path is flattened to polylines with tolerance 0.4 before distances are measured.
        var rings = path.Flatten(0.4);
        // An empty path leaves the extremes untouched and returns (double.MaxValue, 0).
        double min = double.MaxValue, max = 0;
        foreach (var ring in rings)
            foreach (var (x, y) in ring)
            {
                double d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                min = Math.Min(min, d);
                max = Math.Max(max, d);
            }
        return (min, max);
    }

    /// <summary>
    /// Counts only uppercase M, L and C characters in the SVG text, so lowercase commands are not
    /// counted.
    /// </summary>
    internal static int SvgCommandCount(CutPath p)
        => p.ToSvgPath().Count(ch => ch == 'M' || ch == 'L' || ch == 'C');

    /// <summary>Build an image from a per-pixel color function (RGBA).</summary>
    internal static ImageMagick.MagickImage ImageFromPixels(int w, int h, Func<int, int, (byte R, byte G, byte B, byte A)> f)
    {
        // The buffer is row-major RGBA with four bytes per pixel; for w = 600, pixel (2,1) starts
        // at index (600 + 2) * 4 = 2408.
        var data = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (r, g, b, a) = f(x, y);
                int i = (y * w + x) * 4;
                data[i] = r; data[i + 1] = g; data[i + 2] = b; data[i + 3] = a;
            }
        // The transparent canvas only sets the size, and ImportPixels then overwrites every pixel
        // with the buffer.
        var img = new ImageMagick.MagickImage(ImageMagick.MagickColors.Transparent, (uint)w, (uint)h);
        img.ImportPixels(data, new ImageMagick.PixelImportSettings((uint)w, (uint)h,
            ImageMagick.StorageType.Char, ImageMagick.PixelMapping.RGBA));
        return img;
    }

    /// <summary>
    /// Opaque dark red left of x = 300 and opaque dark blue from 300 on; y plays no part.
    /// </summary>
    internal static (byte, byte, byte, byte) SplitRedBlue(int x) => x < 300 ? ((byte, byte, byte, byte))(200, 30, 30, 255) : ((byte, byte, byte, byte))(30, 30, 200, 255);

    /// <summary>
    /// Half-open rectangle: x from 100 to 499 and y from 80 to 319 inclusive.
    /// </summary>
    internal static bool InCentralRect(int x, int y) => x >= 100 && x < 500 && y >= 80 && y < 320;

    internal static int RingLevel(int x, int y)
    {
        // d is the squared distance from (300,110), and 3025 and 3600 are 55 squared and 60
        // squared.
        int d = (x - 300) * (x - 300) + (y - 110) * (y - 110);
        // Returns 2 inside radius 55, 1 in the band from 55 up to 60, and 0 outside; for example,
        // (300,165) gives d = 3025 and so level 1.
        return d < 3600 ? d < 3025 ? 2 : 1 : 0;
    }

    /// <summary>
    /// Two discs of radius 10, since 100 is 10 squared, centred at (280,100) and (320,100).
    /// </summary>
    internal static bool InTwinDots(int x, int y) => (x - 280) * (x - 280) + (y - 100) * (y - 100) < 100 ||
                                     (x - 320) * (x - 320) + (y - 100) * (y - 100) < 100;

    private static (int r, int g, int b, int a) PixelAt(int x, int y, byte[] px)
    {
        // The index assumes an RGBA buffer whose rows are 600 pixels wide.
        int i = (y * 600 + x) * 4;
        return (px[i], px[i + 1], px[i + 2], px[i + 3]);
    }

    /// <summary>Read one rendered pixel of the first page at 300 dpi.</summary>
    internal static (int r, int g, int b) RenderedPixel(string pdfPath, int x, int y)
    {
        // The whole page is rendered at 300 dpi for each call, so one call reads only one pixel.
        using var ms = new MemoryStream(File.ReadAllBytes(pdfPath));
        using var bmp = PDFtoImage.Conversion.ToImage(ms, 0, options: new PDFtoImage.RenderOptions(Dpi: 300));
        var p = bmp.GetPixel(x, y);
        return (p.Red, p.Green, p.Blue);
    }

    /// <summary>Sample one row of a rendered page across an mm x-range.</summary>
    private static (byte r, byte g, byte b)[] SampleRow(int page, double fromMm, double toMm, double yMm, string panels)
    {
        using var ms = new MemoryStream(File.ReadAllBytes(panels));
        using var bmp = PDFtoImage.Conversion.ToImage(ms, page, options: new PDFtoImage.RenderOptions(Dpi: 36));
        // At 36 dpi one millimetre is about 1.417 pixels, and 15 mm is added to both coordinates
        // before converting.
        double pxPerMm = 36.0 / 25.4;
        int y = (int)((15 + yMm) * pxPerMm);
        var row = new List<(byte, byte, byte)>();
        // Samples every 4 mm while below toMm; from 0 to 10 this reads 0, 4 and 8 mm, where 4 mm
        // lands at (int)(19 * 1.417) = 26.
        for (double mm = fromMm; mm < toMm; mm += 4.0)
        {
            var c = bmp.GetPixel((int)((15 + mm) * pxPerMm), y);
            row.Add((c.Red, c.Green, c.Blue));
        }
        return row.ToArray();
    }

    /// <summary>Is the working canvas pixel strongly red?</summary>
    internal static bool IsRedPixel(ArtworkDocument d, int x, int y)
    {
        // The pixel is read from the Working image of the document.
        var px = d.Working.GetPixels().GetPixel(x, y);
        var c = px.ToColor();
        // Working pixels are read as 8-bit channels (0–255), so these bounds mean roughly above
        // 92% red and below 9% green.
        return c is not null && c.R > 234 && c.G < 23;
    }

    // ---- licensing helpers ----

    internal static string Base64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // Builds a test licence key signed with the given key.
    private static string MakeLicenseKey(string machine, string exp, System.Security.Cryptography.ECDsa key,
        string product = "artworkfix")
    {
        // The expiry field x is added only when exp is not null.
        var payload = "{\"v\":1,\"p\":\"" + product + "\",\"m\":\"" + machine + "\",\"n\":\"Test Shop\",\"i\":\"2026-10-13\""
                    + (exp != null ? ",\"x\":\"" + exp + "\"" : "") + "}";
        string p64 = Base64Url(System.Text.Encoding.UTF8.GetBytes(payload));
        // The signature covers the Base64Url text of the payload, not the raw JSON, and uses
        // fixed-length r-and-s concatenation instead of DER.
        byte[] sig = key.SignData(System.Text.Encoding.UTF8.GetBytes(p64),
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The key is the "AFP1-" prefix, then the encoded payload, a dot and the encoded
        // signature.
        return "AFP1-" + p64 + "." + Base64Url(sig);
    }

    // Runs an async function on the thread pool and blocks until its result is available.
    internal static T RunSync<T>(Func<Task<T>> f) => Task.Run(f).GetAwaiter().GetResult();
}
