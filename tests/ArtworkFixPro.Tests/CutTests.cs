/*
 * Checks how cut lines are built. ExportService.BuildCutPathMm turns a document and CutOptions
 * into a CutPath in millimetres, and ExportPdf writes it as a CutContour separation. The path can
 * then be flattened, measured, and written as SVG path data or as DXF. Contour cuts follow the
 * opaque outline at the offset, adding holes only with KeepHoles and one loop per island, while a
 * rounded rectangle gives one closed loop. A Windows cut traces the enclosed white window, and
 * CutContour.ExtendIntoWindows carries the artwork into it. Every picture is 600 × 600 px at 300
 * DPI, which is 2 × 2 in.
 */
using ArtworkFixPro.Services;
using ImageMagick;
using ImageMagick.Drawing;

namespace ArtworkFixPro.Tests;

public class CutTests
{
    /// <summary>
    /// Millimetres per pixel at 300 DPI: 25.4 / 300 ≈ 0.0847.
    /// </summary>
    const double Dpi = 300, MmPerPx = 25.4 / Dpi;

    /// <summary>A 2 × 2 in picture at 300 DPI with discs drawn by <paramref name="draw"/>.</summary>
    static string Picture(string dir, string name, bool alpha, Action<Drawables> draw)
    {
        // A transparent background gives a cut traced from alpha. A white one gives an opaque
        // picture in which the paper has to be told apart from the ink.
        using var img = new MagickImage(alpha ? MagickColors.Transparent : MagickColors.White, 600, 600);
        var d = new Drawables();
        draw(d);
        img.Draw(d);
        img.Density = new Density(Dpi, Dpi, DensityUnit.PixelsPerInch);
        string path = Path.Combine(dir, name);
        img.Write(path, MagickFormat.Png);
        return path;
    }

    /// <summary>The --cutline mode's flow: load, fit the custom product, then a contour cut.</summary>
    static (ArtworkDocument Doc, Models.ProductPreset Preset) Fitted(string file)
    {
        var doc = ArtworkDocument.Load(file);
        // The DPI is half the pixel width because the picture is 2 in wide, so 300 here. With a
        // 50.8 mm trim and 3.175 mm bleed, BestFit builds a 57.15 mm bleed box.
        var preset = PresetService.Custom(2 * 25.4, 2 * 25.4, 3.175, 3.175, (int)Math.Round(doc.PixelWidth / 2.0), false);
        doc.BestFit(preset, BleedMode.Mirror);
        return (doc, preset);
    }

    static CutOptions Contour(bool holes = false) => new() { Shape = CutShape.Contour, OffsetMm = 3.175, SimplifyMm = 0.12, KeepHoles = holes };

    /// <summary>
    /// Flattens every loop at 0.05 mm and returns the nearest and farthest point from (cx, cy). If
    /// both equal r, the loop is a circle of radius r.
    /// </summary>
    static (double Min, double Max) Radial(CutPath p, double cx, double cy)
    {
        var d = p.Flatten(0.05).SelectMany(r => r).Select(q => Math.Sqrt((q.X - cx) * (q.X - cx) + (q.Y - cy) * (q.Y - cy))).ToList();
        return (d.Min(), d.Max());
    }

    [Fact]
    public void CutLine_ContourOfACircle_IsWrittenAsSeparationAtRadiusPlusOffset()
    {
        string dir = Temp.Dir();
        // A disc centred at (300, 300) and passing through (500, 300) has a radius of 200 px.
        var (doc, preset) = Fitted(Picture(dir, "circle.png", true, d => d.FillColor(MagickColors.RoyalBlue).Circle(300, 300, 500, 300)));
        using var _ = doc;
        string pdf = Path.Combine(dir, "cut.pdf");

        var res = ExportService.ExportPdf(doc, preset, pdf, new PdfExportOptions { CropMarks = true, PreserveVector = false, Cut = Contour() });
        var cut = ExportService.BuildCutPathMm(doc, preset, Contour());

        Assert.Contains("/Separation /CutContour /DeviceCMYK", Temp.PageResources(pdf));
        Assert.Contains(res.Notes, n => n.StartsWith("Cut line added", StringComparison.Ordinal));
        Assert.Single(cut.Loops);
        // The disc sits in the middle of the 57.15 mm bleed box, at 28.575 mm. Its 200 px radius
        // is 16.93 mm, and adding the 3.175 mm offset gives a 20.11 mm cut radius, checked to
        // within 0.3 mm.
        double centre = preset.BleedBoxWidthMm / 2, radius = 200 * MmPerPx + 3.175;
        var (min, max) = Radial(cut, centre, centre);
        Assert.InRange(min, radius - 0.3, radius + 0.3);
        Assert.InRange(max, radius - 0.3, radius + 0.3);
    }

    [Fact]
    public void CutLine_HolesAreCutOnlyWhenAsked_AndIslandsGiveTheirOwnLoops()
    {
        string dir = Temp.Dir();
        // A 160 px stroke on a 180 px circle makes a ring from 100 to 260 px radius, leaving a
        // transparent hole of radius 100 px.
        var (ring, ringPreset) = Fitted(Picture(dir, "ring.png", true, d => d.FillColor(MagickColors.Transparent).StrokeColor(MagickColors.RoyalBlue)
                                                                            .StrokeWidth(160).Circle(300, 300, 480, 300)));
        // Discs of radius 100 px whose centres are 300 px apart leave a 100 px (8.47 mm) gap. Each
        // grows by 3.175 mm, which still leaves 2.12 mm between them, so they stay two loops.
        var (dots, dotsPreset) = Fitted(Picture(dir, "dots.png", true, d => d.FillColor(MagickColors.RoyalBlue).Circle(150, 300, 250, 300).Circle(450, 300, 550, 300)));
        using var _ = ring; using var __ = dots;
        // The blank drawable leaves a fully transparent picture.
        using var blank = ArtworkDocument.Load(Picture(dir, "blank.png", true, d => d.FillColor(MagickColors.Transparent).Point(0, 0)));

        // With KeepHoles the hole adds a second loop; without it only the outer edge is cut.
        Assert.Equal(2, ExportService.BuildCutPathMm(ring, ringPreset, Contour(holes: true)).Loops.Count);
        Assert.Single(ExportService.BuildCutPathMm(ring, ringPreset, Contour()).Loops);
        Assert.Equal(2, ExportService.BuildCutPathMm(dots, dotsPreset, Contour()).Loops.Count);
        // A picture with no opaque pixels returns an empty path whose note mentions transparency.
        var none = ExportService.BuildCutPathMm(blank, ringPreset, Contour());
        Assert.True(none.IsEmpty);
        Assert.Contains("transparent", none.Note);
    }

    [Fact]
    public void CutFile_RoundedRectangle_IsOneClosedPathAndPolylineOfTheRightSize()
    {
        string dir = Temp.Dir();
        // An opaque square of ink, 1 in across, in the middle of white paper.
        using var doc = ArtworkDocument.Load(Picture(dir, "square.png", false, d => d.FillColor(MagickColors.Black).Rectangle(150, 150, 449, 449)));
        var preset = PresetService.Custom(2 * 25.4, 2 * 25.4, 3.175, 3.175, 300, false);
        // The square is 300 px, or 25.4 mm. A 2 mm offset on each side gives 29.4 mm, checked to
        // within 0.2 mm in both the path bounds and the DXF vertices.
        var opts = new CutOptions { Shape = CutShape.RoundedRectangle, OffsetMm = 2, CornerMm = 3 };

        // ExportCutFile_Click: the path in mm, flipped for DXF.
        var path = ExportService.BuildCutPathMm(doc, preset, opts);
        string svg = path.ToSvgPath();
        // y is flipped against the bleed box height, and detail index 1 flattens curves at 0.03
        // mm.
        string dxf = path.Mapped((x, y) => (x, preset.BleedBoxHeightMm - y)).ToDxf(CutOptions.DxfToleranceForDetail(1));

        Assert.Single(path.Loops);
        // A single M command and a closing Z mean one closed subpath.
        Assert.Equal(1, svg.Count(c => c == 'M'));
        Assert.EndsWith("Z", svg);
        var (x1, y1, x2, y2) = path.Bounds();
        Assert.InRange(x2 - x1, 25.4 + 4 - 0.2, 25.4 + 4 + 0.2);
        Assert.InRange(y2 - y1, 25.4 + 4 - 0.2, 25.4 + 4 + 0.2);

        var lines = dxf.Split('\n');
        Assert.Equal(1, lines.Count(l => l == "POLYLINE"));
        Assert.Equal("1", lines[Array.IndexOf(lines, "POLYLINE") + 6]);   // group 70: closed
        // Takes the value that follows each group code 10 from the first VERTEX onward, which
        // skips the POLYLINE header's own 10.
        var xs = Enumerable.Range(0, lines.Length - 1).Where(i => lines[i] == "10" && i > Array.IndexOf(lines, "VERTEX") - 1)
                           .Select(i => double.Parse(lines[i + 1], System.Globalization.CultureInfo.InvariantCulture)).ToList();
        Assert.InRange(xs.Max() - xs.Min(), 25.4 + 4 - 0.2, 25.4 + 4 + 0.2);
        Assert.EndsWith("EOF\n", dxf);
    }

    [Fact]
    public void WindowsCut_FindsTheEnclosedWindow_AndCarriesTheArtworkIntoIt()
    {
        string dir = Temp.Dir();
        // Red artwork with a white window in the middle.
        string file = Picture(dir, "window.png", false, d => d.FillColor(MagickColors.Red).Rectangle(0, 0, 599, 599)
                                                              .FillColor(MagickColors.White).Rectangle(200, 200, 399, 399));
        using var doc = ArtworkDocument.Load(file);
        var preset = PresetService.Custom(2 * 25.4, 2 * 25.4, 3.175, 3.175, 300, false);
        // With an offset of 0 the cut sits on the window edge itself. The 1 mm inner bleed shows
        // up in ExportPdf's notes.
        var cut = new CutOptions { Shape = CutShape.Windows, OffsetMm = 0, InnerBleedMm = 1 };

        var path = ExportService.BuildCutPathMm(doc, preset, cut);
        var res = ExportService.ExportPdf(doc, preset, Path.Combine(dir, "w.pdf"), new PdfExportOptions { PreserveVector = false, Cut = cut });
        // Returns a new picture together with a note counting the windows found, or null with the
        // reason when no closed window exists.
        using var grown = CutContour.ExtendIntoWindows(doc.Working, 12, cut.Tolerance, out string note);

        Assert.Single(path.Loops);
        var xs = path.Flatten(0.01).Single().Select(p => p.X).ToList();
        // The white window is 200 px, or 16.93 mm, wide.
        Assert.InRange(xs.Max() - xs.Min(), 200 * MmPerPx - 0.2, 200 * MmPerPx + 0.2);
        Assert.Contains(res.Notes, n => n.StartsWith("Inner bleed:", StringComparison.Ordinal));
        Assert.NotNull(grown);
        Assert.Contains("1 window", note);
        var px = grown!.GetPixels();
        Assert.Equal(MagickColors.Red, px.GetPixel(205, 300).ToColor());       // 5 px inside the window: carried
        Assert.Equal(MagickColors.White, px.GetPixel(300, 300).ToColor());     // the middle stays open
        // An all-red picture has no white window, so null comes back.
        Assert.Null(CutContour.ExtendIntoWindows(ArtworkDocument.Load(Picture(dir, "plain.png", false, d => d.FillColor(MagickColors.Red).Rectangle(0, 0, 599, 599))).Working, 12, 0.1, out string why));
        Assert.Contains("no closed windows", why);
    }
}
