/*
 * Exercises the program's layout, export, colour, cut-contour, editing, licence and update code on
 * pictures and keys made on the spot in a throwaway work folder. Run asks Checks for a list of
 * named closures, calls each in order, and turns each returned pass flag and measured figure, or
 * any exception, into one log line. Once every check has run, it deletes the work folder and
 * writes the log to the app-data folder. Most checks export the shared red-blue picture to PDF and
 * compare rendered ink positions with trim positions worked out from the same preset. The update
 * check is answered from memory by Served, so no network is needed.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using ArtworkFixPro.Models;
using ImageMagick;

namespace ArtworkFixPro.Services
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Each Run overwrites this file, so it only ever holds the latest run's result.
        /// </summary>
        public static string ResultPath => Path.Combine(SettingsService.AppDataDir, "selftest-result.txt");

        /// <summary>
        /// Runs every check on input it makes itself, writes one PASS/FAIL line per check with what
        /// it measured and a summary to <see cref="ResultPath"/>, and returns 0 when all pass.
        /// A check that throws counts as failed.
        /// </summary>
        public static int Run()
        {
            // The first 8 hex digits of a hyphen-free GUID keep repeated runs from sharing a
            // folder.
            string work = Path.Combine(SettingsService.TempDir, "selftest-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(work);
            var log = new StringBuilder();
            int fails = 0;
            // Checks writes the shared red-blue picture into work, so the folder must exist before
            // this call.
            var checks = Checks(work);
            try
            {
                foreach (var (name, check) in checks)
                {
                    string line;
                    try
                    {
                        // The figure is what the check measured, logged on pass as well as fail so
                        // a near miss can be judged.
                        var (ok, figure) = check();
                        line = (ok ? "PASS  " : "FAIL  ") + name + ": " + figure;
                        if (!ok) fails++;
                    }
                    catch (Exception ex) { fails++; line = "FAIL  " + name + ": " + ex.GetType().Name + ": " + ex.Message; }
                    log.AppendLine(line);
                }
            }
            finally { try { Directory.Delete(work, true); } catch { } }
            // With the 18 checks listed in Checks, two failures give "SELF TEST FAILED (2 of 18
            // checks)".
            log.AppendLine(fails == 0 ? $"SELF TEST PASSED ({checks.Count} checks)" : $"SELF TEST FAILED ({fails} of {checks.Count} checks)");
            // The app-data folder may not exist yet on a fresh install, and creating it is
            // harmless if it does.
            Directory.CreateDirectory(SettingsService.AppDataDir);
            File.WriteAllText(ResultPath, log.ToString());
            return fails == 0 ? 0 : 1;
        }

        // 2 × 4/3 in at 300 DPI: 600 × 400 px, the size of the synthetic pictures.
        private const double TrimW = 50.8, TrimH = 400 / 300.0 * 25.4;
        /// <summary>
        /// Converts millimetres to 72-DPI pixels (points): 25.4 mm gives 72, so the 50.8 mm trim is
        /// 144 px wide.
        /// </summary>
        private static double Px72(double mm) => mm * 72 / 25.4;

        /// <summary>A picture file at 300 DPI made from a pixel function.</summary>
        private static string Picture(string dir, string name, int w, int h, Func<int, int, (byte R, byte G, byte B, byte A)> f)
        {
            // The density is set so the loaded picture measures 600 px = 50.8 mm, matching TrimW.
            using var img = ImageFromPixels(w, h, f);
            img.Density = new Density(300, 300, DensityUnit.PixelsPerInch);
            string path = Path.Combine(dir, name);
            // PNG is written whatever the name's extension says.
            img.Write(path, MagickFormat.Png);
            return path;
        }

        /// <summary>
        /// The closures share dir, the preset, the red-blue picture and the trim positions; none of
        /// them runs until Run calls it.
        /// </summary>
        private static List<(string Name, Func<(bool Ok, string Figure)> Check)> Checks(string dir)
        {
            // The trim is exactly the synthetic picture's size, with the standard bleed and safe
            // margins at 300 DPI.
            var preset = PresetService.Custom(TrimW, TrimH, PresetService.StdBleedMm, PresetService.StdSafeMm, 300, false);
            // Columns 0 to 299 are opaque red and 300 to 599 opaque blue, so the colour boundary
            // sits at the trim's horizontal middle.
            string redBlue = Picture(dir, "red-blue.png", 600, 400, (x, _) => x < 300 ? ((byte)255, (byte)0, (byte)0, (byte)255) : ((byte)0, (byte)0, (byte)255, (byte)255));
            // A fresh document is loaded per export, so an edit such as Flip in one check cannot
            // leak into another.
            string Export(string name, PdfExportOptions o, Action<ArtworkDocument>? edit = null)
            {
                using var doc = ArtworkDocument.Load(redBlue);
                edit?.Invoke(doc);
                string path = Path.Combine(dir, name);
                ExportService.ExportPdf(doc, preset, path, o);
                return path;
            }
            // Left edge of the trim on a page with an 8 mm slug for crop marks, in 72 DPI pixels.
            double trimLeft = Px72(8 + PresetService.StdBleedMm), trimMid = Px72(8 + PresetService.StdBleedMm + TrimW / 2), trimRight = Px72(8 + PresetService.StdBleedMm + TrimW);
            // About 11.81 px per mm, for positions in the 300-DPI render used by RenderedPixel.
            var pxPerMm = 300 / 25.4;

            return new()
            {
                ("Imposition layout summary", () =>
                {
                    // Cards are 88.9 × 50.8 mm with default options; the count per sheet feeds the
                    // SheetsFor check below.
                    var cards = ImpositionService.Compute(88.9, 50.8, new ImpositionOptions());
                    using var doc = ArtworkDocument.Load(redBlue);
                    // Exporting a layout with no items must throw rather than write an empty PDF.
                    bool refused = Throws(() => ImpositionService.ExportPdf(doc, preset, new ImpositionOptions(), LayoutWithItems(0), Path.Combine(dir, "none.pdf"), false));
                    // SheetsFor must round up: with 8 cards per sheet, 100 cards need 13 sheets.
                    return (LayoutWithItems(8).Summary.StartsWith("8-up") && LayoutWithItems(0).Count == 0 && refused
                                  && cards.Count > 0 && ImpositionService.SheetsFor(100, cards) == (int)Math.Ceiling(100.0 / cards.Count),
                        $"{cards.Summary}; empty layout refused: {refused}");
                }),
                ("Vector layer transform", () =>
                {
                    // A 612 × 792 pt page rendered at 2550 × 3300 px gives a scale of 300/72, so
                    // (72, 72) pt must land at (300, 300) px.
                    var v = VectorLayer.ForRender("page.pdf", 0, 612, 792, 0, 0, 2550, 3300, 300);
                    var a = TransformPoint(v, 72, 72);
                    // Rotating clockwise within a height of 3300 sends (300, 300) to (3000, 300),
                    // and the move of (10, 20) then gives the expected (3010, 320).
                    v.Rotate90Cw(3300);
                    v.Translate(10, 20);
                    var b = TransformPoint(v, 72, 72);
                    return (Near(a.X, 300) && Near(a.Y, 300) && Near(b.X, 3010) && Near(b.Y, 320), $"(72,72) pt -> {a} px, rotated and moved -> {b}");
                }),
                ("Picture placed on the print page", () =>
                {
                    string pdf = Export("placed.pdf", new PdfExportOptions { CropMarks = true });
                    var red = InkBox(pdf, IsRed); var blue = InkBox(pdf, IsBlue);
                    // xMax is the last inked column, so xMax + 1 is the boundary compared with
                    // trimMid and trimRight.
                    return (red is { } r && blue is { } b && NearLoose(r.xMin, trimLeft) && NearLoose(r.xMax + 1, trimMid)
                                  && NearLoose(b.xMin, trimMid) && NearLoose(b.xMax + 1, trimRight),
                        $"red {red}, blue {blue}; trim at {trimLeft:0.#}..{trimRight:0.#} px");
                }),
                ("Colour kept in CMYK output", () =>
                {
                    // Red must still fill the left half after SWOP conversion; the check also
                    // requires that nothing passes IsOutputBlue, which the figure calls process
                    // blue.
                    string pdf = Export("cmyk.pdf", new PdfExportOptions { CropMarks = true, Color = OutputColor.CmykSwop });
                    var red = OutputInkBox(pdf, IsOutputRed);
                    return (red is { } r && NearLoose(r.xMin, trimLeft) && NearLoose(r.xMax + 1, trimMid)
                                  && OutputInkBox(pdf, IsOutputBlue) is null, $"red {red}; blue prints as process blue");
                }),
                ("Crop marks and colour bars", () =>
                {
                    string print = Export("marks.pdf", new PdfExportOptions { CropMarks = true, ColorBars = true });
                    string proof = Export("proof.pdf", new PdfExportOptions { Proof = true, CropMarks = false });
                    // The row lies 14 mm plus the bleed below the page top, in 72-DPI pixels; two
                    // rows are sampled for dark mark pixels.
                    int row = (int)Math.Round(Px72(14 + PresetService.StdBleedMm));
                    var (marks, sumX) = DarkPixelsInRows(print, row - 1, row);
                    var yellow = MarkInkBox(print, IsYellow);
                    double bottomSlug = Px72(14 + preset.BleedBoxHeightMm);
                    double middle = Px72(14 + preset.BleedBoxWidthMm / 2);
                    // The marks' mean x must be the bleed box's horizontal middle; the proof,
                    // without crop marks, must have no dark pixels in its top rows; the yellow bar
                    // must start at or below the bleed box's bottom, with 1 px slack.
                    return (marks > 0 && NearLoose(sumX / (double)marks, middle) && DarkPixelsInRows(proof, 0, 3).count == 0
                                  && yellow is { } y && y.yMin >= bottomSlug - 1,
                        $"{marks} mark pixels centred at {sumX / Math.Max(1, marks)} px; yellow bar {yellow}");
                }),
                ("Rendered pixel of the artwork", () =>
                {
                    // Without crop marks the page starts at the bleed box, so positions are bleed
                    // plus trim offsets.
                    string pdf = Export("pixel.pdf", new PdfExportOptions { CropMarks = false });
                    // A quarter of the trim width in from its left edge is the middle of the red
                    // half.
                    double mm = PresetService.StdBleedMm + TrimW / 4;
                    var (r, g, b) = RenderedPixel(pdf, (int)(mm * pxPerMm), (int)((PresetService.StdBleedMm + TrimH / 2) * pxPerMm));
                    return (IsRed((byte)r, (byte)g, (byte)b), $"({r}, {g}, {b}) at the middle of the red half");
                }),
                ("Exported file carries its boxes and cut line", () =>
                {
                    string pdf = Export("boxes.pdf", new PdfExportOptions { CropMarks = true, Cut = new CutOptions { Shape = CutShape.Rectangle, OffsetMm = 0 } });
                    // The raw PDF text must name both boxes and a separation colour called
                    // CutContour; the figure only logs its length.
                    string text = ReadPdfText(pdf);
                    return (text.Contains("/TrimBox") && text.Contains("/BleedBox") && text.Contains("/Separation/CutContour"),
                        $"{text.Length} bytes");
                }),
                ("Before and after renders", () =>
                {
                    string a = Export("a.pdf", new PdfExportOptions { CropMarks = false });
                    string same = Export("a2.pdf", new PdfExportOptions { CropMarks = false });
                    string flipped = Export("flip.pdf", new PdfExportOptions { CropMarks = false }, d => d.Flip(true));
                    string cmyk = Export("a-cmyk.pdf", new PdfExportOptions { CropMarks = false, Color = OutputColor.CmykSwop });
                    // Two identical exports must differ by under 1 on average, and mirroring swaps
                    // red and blue so it must differ by over 30.
                    double unchanged = MeanRgbDiff(a, same), changed = MeanRgbDiff(a, flipped), red = MeanRedDiff(a, cmyk);
                    return (unchanged < 1 && changed > 30 && red < 40, $"same {unchanged:0.##}, mirrored {changed:0.#}, red through CMYK {red:0.#}");
                }),
                ("Large-format panels", () =>
                {
                    string wide = Picture(dir, "green-blue.png", 600, 200, (x, _) => x < 300 ? ((byte)0, (byte)200, (byte)0, (byte)255) : ((byte)0, (byte)0, (byte)255, (byte)255));
                    using var doc = ArtworkDocument.Load(wide);
                    // The banner is exactly the 600 × 200 picture's size at 300 DPI, with no bleed
                    // and no safe margin.
                    var banner = PresetService.Custom(50.8, 200 / 300.0 * 25.4, 0, 0, 300, true);
                    string panels = Path.Combine(dir, "panels.pdf");
                    // Panels at most 30 mm wide cannot cover 50.8 mm alone, so exactly two panels
                    // are expected.
                    var (layout, _) = LargeFormat.ExportPanels(doc, banner, panels, new PdfExportOptions(), new FinishingOptions(), new TilingOptions { MaxWidthMm = 30, OverlapMm = 5 });
                    var first = SampleRow(0, 2, 20, 8, panels); var second = SampleRow(1, 10, 28, 8, panels);
                    // First-panel samples must pass both the input and output green tests, and
                    // second-panel samples must be blue.
                    return (layout.Count == 2 && first.All(c => IsGreen(c.r, c.g, c.b) && IsOutputGreen(c.r, c.g, c.b)) && second.All(c => IsBlue(c.r, c.g, c.b)),
                        $"{layout.Count} panels; first {first.Length} samples green, second {second.Length} blue");
                }),
                ("Cut contour of a circle", () =>
                {
                    using var disc = CircleImage(600, 600, 300, 300, 200, alpha: true);
                    // With 10 passed to Build, a 2 mm offset adds 20 px to the disc's 200 px
                    // radius, so the single loop should lie at radius 220, give or take 3 px.
                    var path = CutContour.Build(disc, 10, new CutOptions { OffsetMm = 2 });
                    var (min, max) = RadialExtent(path, 300, 300);
                    return (path.Loops.Count == 1 && Math.Abs(min - 220) < 3 && Math.Abs(max - 220) < 3, $"{path.Loops.Count} loop, radius {min:0.#}..{max:0.#} px (220 wanted)");
                }),
                ("Cut detail", () =>
                {
                    using var disc = CircleImage(600, 600, 300, 300, 200, alpha: false);
                    // The smoother setting must give fewer SVG commands than full detail, but more
                    // than 8 so the circle keeps its shape.
                    int full = SvgCommandCount(CutContour.Build(disc, 10, new CutOptions { SimplifyMm = CutOptions.SimplifyForDetail(0), Smooth = false }));
                    int smooth = SvgCommandCount(CutContour.Build(disc, 10, new CutOptions { SimplifyMm = CutOptions.SimplifyForDetail(2), Smooth = false }));
                    return (smooth < full && smooth > 8, $"{full} commands at full detail, {smooth} at smooth");
                }),
                ("Cut holes and islands", () =>
                {
                    using var ring = CircleImage(600, 600, 300, 300, 200, alpha: false, hole: 80);
                    using var dots = ImageFromPixels(600, 200, (x, y) => InTwinDots(x, y) ? ((byte)20, (byte)20, (byte)200, (byte)255) : ((byte)0, (byte)0, (byte)0, (byte)0));
                    // With KeepHoles the ring gives an outer loop and a hole loop; without it the
                    // hole is filled, leaving one loop.
                    int holes = CutContour.Build(ring, 10, new CutOptions { KeepHoles = true }).Loops.Count;
                    int filled = CutContour.Build(ring, 10, new CutOptions()).Loops.Count;
                    // A 0.3 mm offset is small enough that the two dots stay separate loops.
                    int twins = CutContour.Build(dots, 10, new CutOptions { OffsetMm = 0.3 }).Loops.Count;
                    return (holes == 2 && filled == 1 && twins == 2, $"ring {holes} loops with holes, {filled} without; two dots {twins} loops");
                }),
                ("Window inside a ring", () =>
                {
                    // Level 2 is white, level 1 dark blue, and anything else transparent.
                    using var ring = ImageFromPixels(600, 220, (x, y) => RingLevel(x, y) switch
                    {
                        2 => ((byte)255, (byte)255, (byte)255, (byte)255),
                        1 => ((byte)30, (byte)30, (byte)160, (byte)255),
                        _ => ((byte)0, (byte)0, (byte)0, (byte)0),
                    });
                    // The window shape with zero offset must trace only the white window, as one
                    // loop of radius 55 around (300, 110).
                    var path = CutContour.Build(ring, 10, new CutOptions { Shape = CutShape.Windows, OffsetMm = 0 });
                    var (min, max) = RadialExtent(path, 300, 110);
                    return (path.Loops.Count == 1 && Math.Abs(min - 55) < 2 && Math.Abs(max - 55) < 2, $"{path.Loops.Count} window, radius {min:0.#}..{max:0.#} px: {path.Note}");
                }),
                ("Rectangle around the artwork", () =>
                {
                    using var block = ImageFromPixels(600, 400, (x, y) => InCentralRect(x, y) ? ((byte)0, (byte)150, (byte)0, (byte)255) : ((byte)255, (byte)255, (byte)255, (byte)255));
                    // The bounds must match the fixed corners within Near, the 1 mm offset
                    // included.
                    var (x1, y1, x2, y2) = CutContour.Build(block, 10, new CutOptions { Shape = CutShape.Rectangle, OffsetMm = 1 }).Bounds();
                    return (Near(x1, 90) && Near(y1, 70) && Near(x2, 510) && Near(y2, 330), $"({x1:0.#}, {y1:0.#}) to ({x2:0.#}, {y2:0.#})");
                }),
                ("Artwork carried into a window", () =>
                {
                    using var art = ImageFromPixels(600, 400, (x, y) => InCentralRect(x, y) ? ((byte)255, (byte)255, (byte)255, (byte)255) : SplitRedBlue(x));
                    // The colours around the white window should spread into its edges while its
                    // middle stays white.
                    using var grown = CutContour.ExtendIntoWindows(art, 15, 0.1, out string note);
                    // px holds 4 RGBA bytes per pixel, row by row, for PixelAt.
                    byte[] px = grown!.GetPixels().ToByteArray(PixelMapping.RGBA)!;
                    // Samples near the window's left and right edges and at its centre, all on row
                    // 200.
                    var left = PixelAt(105, 200, px); var right = PixelAt(494, 200, px); var mid = PixelAt(300, 200, px);
                    return (left.r > 150 && left.b < 80 && right.b > 150 && right.r < 80 && mid.r > 240 && mid.g > 240,
                        $"edge {left} and {right}, middle {mid}: {note}");
                }),
                ("Working picture edits", () =>
                {
                    using var doc = ArtworkDocument.Load(redBlue);
                    // Before the edit, pixel (10, 10) lies in the red half.
                    bool before = IsRedPixel(doc, 10, 10);
                    doc.Flip(true);
                    bool flipped = IsRedPixel(doc, 10, 10);
                    // Undo must bring back the unmirrored picture, so (10, 10) is red again.
                    doc.Undo();
                    return (before && !flipped && IsRedPixel(doc, 10, 10), $"red at (10,10): {before}, mirrored: {flipped}, after undo: {IsRedPixel(doc, 10, 10)}");
                }),
                ("Licence keys", () =>
                {
                    // The check signs with a key pair of its own; the program's key is never used here.
                    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    byte[] pub = key.ExportSubjectPublicKeyInfo();
                    // A fixed time keeps the expiry results independent of the real clock.
                    var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
                    string good = MakeLicenseKey("ABCDE-12345-ABCDE-12345", "2027-01-01", key);
                    // The signature is the base64url text after the last dot.
                    string sig = good[(good.LastIndexOf('.') + 1)..];
                    // The signature is decoded by restoring + and / and padding to a multiple of 4
                    // (86 chars get two '='), then its first byte has its lowest bit flipped
                    // before re-encoding.
                    string tampered = good[..(good.LastIndexOf('.') + 1)] + Base64Url(Convert.FromBase64String(
                        sig.Replace('-', '+').Replace('_', '/').PadRight(sig.Length + (4 - sig.Length % 4) % 4, '=')).Select((b, i) => i == 0 ? (byte)(b ^ 1) : b).ToArray());
                    // The four keys are valid, bound to another machine code, expired before now,
                    // and tampered.
                    var results = new[]
                    {
                        LicenseService.Verify(good, "ABCDE-12345-ABCDE-12345", pub, now, out _),
                        LicenseService.Verify(good, "FFFFF-12345-ABCDE-12345", pub, now, out _),
                        LicenseService.Verify(MakeLicenseKey("ABCDE-12345-ABCDE-12345", "2026-01-01", key), "ABCDE-12345-ABCDE-12345", pub, now, out _),
                        LicenseService.Verify(tampered, "ABCDE-12345-ABCDE-12345", pub, now, out _),
                    };
                    // SequenceEqual also checks order, so each result must match its own case.
                    return (results.SequenceEqual(new[] { KeyResult.Ok, KeyResult.WrongMachine, KeyResult.Expired, KeyResult.BadSignature }), string.Join(", ", results));
                }),
                ("Signed update check", () =>
                {
                    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    // A manifest for version 9.9.9 with a placeholder file hash; only the version
                    // and the signature matter to this check.
                    byte[] manifest = Encoding.UTF8.GetBytes("{\"product\":\"artworkfix\",\"version\":\"9.9.9\",\"file\":\"MIMEZA-ArtworkFix-Pro-Setup-9.9.9.exe\",\"size\":10,\"sha256\":\"" + new string('a', 64) + "\"}");
                    // DER-encoded ECDSA over SHA-256; Served delivers it as base64 text next to
                    // the manifest.
                    byte[] sig = key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
                    using var server = new Served(new() { ["latest.json"] = manifest, ["latest.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(sig)) });
                    // With the matching public key, 9.9.9 must be reported as newer than 1.0.0.
                    var info = RunSync(() => UpdateService.CheckAsync(UpdateService.BaseUrl, "1.0.0", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), server));
                    using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    // The same signed files checked against a different public key must throw.
                    bool refused = Throws(() => RunSync(() => UpdateService.CheckAsync(UpdateService.BaseUrl, "1.0.0", Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()), server)));
                    return (info.Available && info.Latest == "9.9.9" && refused, $"latest {info.Latest}, newer: {info.Available}; other key refused: {refused}");
                }),
            };
        }

        /// <summary>Answers requests from a table of file names, so the update check needs no network.</summary>
        private sealed class Served(Dictionary<string, byte[]> files) : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                // Only the last path segment is matched, so the host and folders in BaseUrl do not
                // matter; unknown names get 404.
                string name = request.RequestUri!.AbsolutePath.Split('/').Last();
                return Task.FromResult(files.TryGetValue(name, out var body)
                    ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                    : new HttpResponseMessage(HttpStatusCode.NotFound));
            }
        }
    }
}
