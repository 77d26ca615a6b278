/*
 * Exercises ArtworkDocument from loading to editing. Each input format must report its pixel size,
 * density and page count, and a file with no density falls back to 72 DPI until AssumeDpi is
 * called. Presets must give their trim, bleed and safe sizes, and PreflightService must classify,
 * place and score files. Smart Fix and the single fixes must change the working picture as named,
 * with undo, redo and reset walking back through the history. Expected sizes are derived from
 * millimetres and DPI through ProductPreset.MmToPx.
 */
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;
using ImageMagick;
using PdfSharp.Drawing;

namespace ArtworkFixPro.Tests;

public class ArtworkTests
{
    /// <summary>
    /// The built-in 3.5 × 2 in card at 300 DPI, looked up by id on every access.
    /// </summary>
    static ProductPreset Card => PresetService.BuiltIn().First(p => p.Id == "business-card");

    [Fact]
    public void Open_ReadsPicturesPdfPagesAndSvg_WithTheirSizeDensityAndPages()
    {
        string dir = Temp.Dir();
        string png = Pictures.Write(Path.Combine(dir, "a.png"), 600, 300, 300, Pictures.Blend);
        string jpg = Pictures.Write(Path.Combine(dir, "a.jpg"), 600, 300, 200, Pictures.Blend);
        string tif = Path.Combine(dir, "a.tif");
        using (var frames = new MagickImageCollection { Pictures.Image(400, 200, Pictures.Blend), Pictures.Image(400, 200, Pictures.Blend) })
        {
            foreach (var f in frames) f.Density = new Density(150, 150, DensityUnit.PixelsPerInch);
            frames.Write(tif);
        }
        // Two pages of 288 × 144 pt, which is 4 × 2 in. Page index 1 is loaded, and the asserted
        // 1200 px width is 4 in at 300 DPI.
        string pdf = Pdfs.Make(Path.Combine(dir, "two.pdf"), draw: g => g.DrawRectangle(XBrushes.Red, 0, 0, 72, 72), pages: 2, w: 288, h: 144);
        string svg = Path.Combine(dir, "a.svg");
        // A 192 × 96 px SVG is 2 × 1 in at 96 px per inch. It is asserted to load as 600 × 300 px,
        // which is 2 in at 300 DPI.
        File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"192\" height=\"96\"><rect width=\"192\" height=\"96\" fill=\"#0a0\"/><text x=\"10\" y=\"50\" font-size=\"20\">SVG</text></svg>");

        using var p = ArtworkDocument.Load(png);
        using var j = ArtworkDocument.Load(jpg);
        using var t = ArtworkDocument.Load(tif);
        using var d = ArtworkDocument.Load(pdf, 1);
        using var s = ArtworkDocument.Load(svg);

        Assert.Equal((600u, 300u, 300d, 1), (p.PixelWidth, p.PixelHeight, Math.Round(p.Dpi), p.PageCount));
        Assert.Equal((600u, 200d), (j.PixelWidth, Math.Round(j.Dpi)));
        Assert.Equal((400u, 150d, 2), (t.PixelWidth, Math.Round(t.Dpi), t.PageCount));
        Assert.Equal((1200u, 600u, 1, 2), (d.PixelWidth, d.PixelHeight, d.PageIndex, d.PageCount));
        Assert.NotNull(d.Vector);
        Assert.Equal("SVG (vector)", s.FormatLabel);
        Assert.Equal((600u, 300u), (s.PixelWidth, s.PixelHeight));
        Assert.NotNull(s.Vector);
        // Every file above carries a density, PDF and SVG pages included, so none of them asks for
        // one.
        Assert.All(new[] { p, j, t, d, s }, x => Assert.False(x.DensityMissing));
    }

    [Fact]
    public void Open_AFileWithoutResolution_AsksForOne_AndAssumeDpiSetsIt()
    {
        // This PNG is written with density 0, so it must load with DensityMissing set and a 72 DPI
        // fallback.
        using var doc = ArtworkDocument.Load(Pictures.Write(Path.Combine(Temp.Dir(), "nodpi.png"), 600, 300, 0, Pictures.Blend));

        Assert.True(doc.DensityMissing);
        Assert.Equal(72, doc.Dpi);
        doc.AssumeDpi(300);
        Assert.False(doc.DensityMissing);
        // At 300 DPI, 600 px is 2 in.
        Assert.Equal(2.0, doc.PhysicalWidthIn, 3);
    }

    [Fact]
    public void Presets_BuiltInCustomAndRefresh_AndAMatchingFileFitsTheTrim()
    {
        var card = Card;
        // The asserted values tie these arguments to the preset: a 100 × 50 mm trim, and 2 mm of
        // bleed giving a 104 mm bleed box. A 4 mm safe margin gives 50 − 8 = 42 mm, and 300 DPI
        // gives a minimum of 150.
        var custom = PresetService.Custom(100, 50, 2, 4, 300, false);
        var stale = card.Clone();
        stale.TrimWidthMm = 1;

        Assert.Equal(19, PresetService.BuiltIn().Count);
        // 88.9 × 50.8 mm is 3.5 × 2 in, and 3.175 mm is 1/8 in, so the bleed box is 88.9 + 2 ×
        // 3.175 = 95.25 mm wide.
        Assert.Equal((88.9, 50.8, 3.175, 300), (Math.Round(card.TrimWidthMm, 6), card.TrimHeightMm, card.BleedMm, card.RecommendedDpi));
        Assert.Equal(95.25, card.BleedBoxWidthMm, 6);
        Assert.Equal("3.5 × 2 in", card.SizeLabel);
        Assert.Equal("100 × 50 mm", custom.SizeLabel);
        Assert.Equal((150, 104.0, 42.0), (custom.MinimumDpi, custom.BleedBoxWidthMm, custom.SafeBoxHeightMm));
        // Refresh must restore the built-in size on a stale copy of a built-in preset, and hand a
        // custom preset back as the very same instance.
        Assert.Equal(88.9, PresetService.Refresh(stale).TrimWidthMm, 6);
        Assert.Same(custom, PresetService.Refresh(custom));
        // A 3.5 × 2 in file is the business card's trim: it is placed at the trim, inside the bleed.
        using var doc = ArtworkDocument.Load(Pictures.Write(Path.Combine(Temp.Dir(), "card.png"), 1050, 600, 300, Pictures.Blend));
        Assert.Equal(PreflightService.ArtFit.Trim, PreflightService.Classify(doc, card));
        var (left, top, width, _) = PreflightService.PlacementMm(doc, card);
        // Placement starts one bleed width (3.175 mm) in from the bleed box edge and spans the
        // 88.9 mm trim.
        Assert.Equal((3.175, 3.175, 88.9), (left, top, Math.Round(width, 6)));
    }

    [Fact]
    public void Preflight_FlagsLowResolutionAndMissingBleed_AndPassesAGoodFile()
    {
        string dir = Temp.Dir();
        // 350 × 200 px at 100 DPI is 3.5 × 2 in: the trim size with no bleed, at a third of the
        // card's 300 DPI.
        using var low = ArtworkDocument.Load(Pictures.Write(Path.Combine(dir, "low.png"), 350, 200, 100, Pictures.Blend));
        // 1125 × 675 px at 300 DPI is 3.75 × 2.25 in, or 95.25 × 57.15 mm, which is the card's
        // full bleed box.
        using var good = ArtworkDocument.Load(Pictures.Write(Path.Combine(dir, "good.png"), 1125, 675, 300, Pictures.Blend));

        var bad = PreflightService.Analyze(low, Card);
        var ok = PreflightService.Analyze(good, Card);
        string txt = Path.Combine(dir, "report.txt");
        // The text report for the low file must carry the score line and each issue tagged with
        // its severity.
        ExportService.WritePreflightReport(low, Card, bad, txt);

        Assert.Contains(bad.Issues, i => i.Severity == IssueSeverity.Problem && i.Title == "Resolution too low");
        Assert.Contains(bad.Issues, i => i.Severity == IssueSeverity.Warning && i.Title == "Missing bleed");
        Assert.True(bad.BleedNeeded);
        Assert.True(bad.Score <= 60);
        Assert.Equal(ReadinessLevel.NotReady, bad.Level);
        Assert.Equal(ReadinessLevel.Ready, ok.Level);
        Assert.Equal(100, ok.Score);
        Assert.True(ok.BleedPresent);
        string report = File.ReadAllText(txt);
        Assert.Contains($"SCORE: {bad.Score}/100 — Not ready", report);
        Assert.Contains("[PROBLEM] Resolution too low", report);
        Assert.Contains("[WARNING] Missing bleed", report);

        // A vector page's prepress scan counts text shown right after an array, and takes a Trapped
        // entry written as a boolean.
        string pdf = Pdfs.Make(Path.Combine(dir, "inks.pdf"), "/Op gs 0 0 0 1 k BT /F1 12 Tf 72 700 Td [(Hi)]TJ [(you)]TJ ET\n");
        using (var edit = PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        {
            edit.Info.Elements["/Trapped"] = new PdfSharp.Pdf.PdfBoolean(true);
            edit.Save(pdf);
        }
        var scan = PrepressScanner.Scan(pdf, 0);
        Assert.True(scan.Readable);
        // The two TJ arrays must count as two overprint objects.
        Assert.Equal(2, scan.OverprintObjects);
        Assert.Equal("True", scan.Trapped);
    }

    [Fact]
    public void SmartFix_BuildsTheBleedToTheBleedBox_AndWritesItsStagesWhenDebugging()
    {
        string file = Pictures.Write(Path.Combine(Temp.Dir(), "card.png"), 1050, 600, 300, Pictures.Blend);
        // Smart Fix writes its stage pictures into the smartfix-debug folder under
        // SettingsService.TempDir.
        string stages = Path.Combine(SettingsService.TempDir, "smartfix-debug");
        using var doc = ArtworkDocument.Load(file);

        // The --debugsmartfix mode sets this before its Smart Fix.
        Environment.SetEnvironmentVariable("AFP_DEBUG_SMARTFIX", "1");
        try { doc.SmartFix(Card, BleedMode.Mirror); }
        finally { Environment.SetEnvironmentVariable("AFP_DEBUG_SMARTFIX", null); }

        // The result is the card's 95.25 × 57.15 mm bleed box at 300 DPI, so Classify sees bleed
        // and NeedsBleed is false.
        Assert.Equal((uint)ProductPreset.MmToPx(Card.BleedBoxWidthMm, 300), doc.PixelWidth);
        Assert.Equal((uint)ProductPreset.MmToPx(Card.BleedBoxHeightMm, 300), doc.PixelHeight);
        Assert.Equal(PreflightService.ArtFit.Bleed, PreflightService.Classify(doc, Card));
        Assert.False(PreflightService.NeedsBleed(doc, Card));
        Assert.StartsWith("Smart Fix", doc.AppliedFixes[^1]);
        foreach (var stage in new[] { "1-trimmed-rotated.png", "2-foreground-scaled.png", "3-background-canvas.png", "4-final-composite.png" })
            Assert.True(File.Exists(Path.Combine(stages, stage)), stage);
    }

    [Fact]
    public void Fixes_ChangeTheWorkingPictureAsNamed_AndUndoRedoResetGoBack()
    {
        string dir = Temp.Dir();
        // Colour on the left half, white on the right, a white border all round.
        string file = Pictures.Write(Path.Combine(dir, "art.png"), 600, 400, 100, (x, y) =>
            x < 20 || y < 20 || x >= 580 || y >= 380 ? ((byte)255, (byte)255, (byte)255) : x < 300 ? ((byte)200, (byte)20, (byte)20) : ((byte)20, (byte)20, (byte)200));
        using var doc = ArtworkDocument.Load(file);
        var card = Card;

        // Trimming the 20 px white border leaves (600 − 40) × (400 − 40) = 560 × 360 px.
        doc.TrimBorders();
        Assert.Equal((560u, 360u), (doc.PixelWidth, doc.PixelHeight));
        doc.Rotate90();
        Assert.Equal((360u, 560u), (doc.PixelWidth, doc.PixelHeight));
        // RotateLeft reverses Rotate90, so the sides swap back.
        doc.RotateLeft();
        Assert.Equal((560u, 360u), (doc.PixelWidth, doc.PixelHeight));
        // A horizontal flip moves the blue right half to the left. The second flip restores it
        // before bleed is added.
        doc.Flip(true);
        Assert.True(doc.Working.GetPixels().GetPixel(5, 100).ToColor()!.B > 150);       // blue is on the left now
        doc.Flip(true);
        doc.AddBleed(3, BleedMode.Mirror);
        // b is 3 mm expressed in pixels at 100 DPI. It is added on every side, so each dimension
        // grows by 2b.
        int b = ProductPreset.MmToPx(3, 100);
        Assert.Equal((560u + 2 * (uint)b, 360u + 2 * (uint)b), (doc.PixelWidth, doc.PixelHeight));
        // With keepAspect false, the non-square picture is forced to 300 × 300 px.
        doc.ResizeTo(300, 300, keepAspect: false);
        Assert.Equal((300u, 300u), (doc.PixelWidth, doc.PixelHeight));
        double before = doc.Working.Statistics().Composite().Mean;
        doc.Enhance(sharpen: true, denoise: false, autoColor: true, brightness: 20, contrast: 10);
        Assert.NotEqual(before, doc.Working.Statistics().Composite().Mean);
        doc.Straighten();
        Assert.StartsWith("Straightened", doc.AppliedFixes[^1]);
        doc.BestFit(card, BleedMode.Zoom);
        // The Zoom fit rebuilds the picture at the card's 300 DPI and bleed box width, whatever
        // its size was before.
        Assert.Equal(((uint)ProductPreset.MmToPx(card.BleedBoxWidthMm, 300), 300d), (doc.PixelWidth, doc.Dpi));

        // Undo steps back over BestFit only, so Straighten is again the last applied fix. Redo
        // then brings the fitted size back.
        doc.Undo();
        Assert.StartsWith("Straightened", doc.AppliedFixes[^1]);
        doc.Redo();
        Assert.Equal((uint)ProductPreset.MmToPx(card.BleedBoxWidthMm, 300), doc.PixelWidth);
        // Reset returns to the loaded 600 × 400 px at 100 DPI and clears the history, so
        // IsPristine holds.
        doc.ResetToOriginal();
        Assert.Equal((600u, 400u, 100d), (doc.PixelWidth, doc.PixelHeight, Math.Round(doc.Dpi)));
        Assert.True(doc.IsPristine);
        doc.UpscaleToDpi(card);
        // 95.25 mm is 3.75 in, which is 1125 px at 300 DPI.
        Assert.Equal((uint)Math.Round(card.BleedBoxWidthMm / 25.4 * 300), doc.PixelWidth);
    }
}
