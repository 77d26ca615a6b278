/*
 * Lays out identical pieces in a grid on a press sheet and writes that layout as a one-page PDF.
 * Compute takes the sheet size, margins, gripper and gutter from ImpositionOptions, picks an
 * orientation, and can add a strip of pieces in the other orientation; it returns millimetre
 * positions in an ImpositionLayout. SheetsFor turns that layout's count into a sheet total.
 * ExportPdf takes a computed layout and draws the working image once per placed item, then adds
 * trim ticks, registration targets, a footer and an optional watermark.
 */
using System.Collections.Generic;
using System.IO;
using ArtworkFixPro.Models;
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ArtworkFixPro.Services;

/// <summary>
/// Computes grid layouts for uniform pieces on a press sheet (with gripper) and can export the
/// layout as a single imposed PDF. Supports mixing two orientations to fill leftover sheet strips.
/// </summary>
public static class ImpositionService
{
    /// <summary>
    /// Each entry is a name, a width and a height in millimetres, with inch sizes at 25.4 mm per
    /// inch (12 in = 304.8). The custom entry has zero size, so Compute returns an empty layout for
    /// it.
    /// </summary>
    public static readonly (string Name, double W, double H)[] SheetPresets = new (string, double, double)[]
    {
        ("12 × 18 in", 304.8, 457.2),
        ("13 × 19 in", 330.2, 482.6),
        ("SRA3 (320 × 450 mm)", 320, 450),
        ("11 × 17 in (Tabloid)", 279.4, 431.8),
        ("Letter 8.5 × 11 in", 215.9, 279.4),
        ("Legal 8.5 × 14 in", 215.9, 355.6),
        ("A4 (210 × 297 mm)", 210, 297),
        ("A3 (297 × 420 mm)", 297, 420),
        ("20 × 26 in", 508, 660.4),
        ("24 × 36 in", 609.6, 914.4),
        ("Custom…", 0, 0)
    };

    /// <summary>First-fit grid count along each axis for a given orientation pair.</summary>
    private static (int cols, int rows) GridCount(double iw, double ih, ref Space area)
        => ((int)Math.Floor((area.availW + area.o.GutterMm + ImpositionOptions.FitToleranceMm) / (iw + area.o.GutterMm)),
            (int)Math.Floor((area.availH + area.o.GutterMm + ImpositionOptions.FitToleranceMm) / (ih + area.o.GutterMm)));

    /// <summary>
    /// The same fit rule as GridCount, along one axis of any length. The leftover strips use it.
    /// </summary>
    private static int FitCount(double length, double item, ref Space area)
        => (int)Math.Floor((length + area.o.GutterMm + ImpositionOptions.FitToleranceMm) / (item + area.o.GutterMm));

    /// <summary>
    /// Returns an empty layout when the item has no size or the sheet has no room. Main-grid items
    /// come first in row-major order, followed by any strip items.
    /// </summary>
    public static ImpositionLayout Compute(double itemWmm, double itemHmm, ImpositionOptions o)
    {
        var result = new ImpositionLayout { ItemWmm = itemWmm, ItemHmm = itemHmm, SheetWmm = o.SheetWidthMm, SheetHmm = o.SheetHeightMm };
        if (itemWmm <= 0 || itemHmm <= 0) return result;

        var area = new Space { o = o };
        area.availW = o.SheetWidthMm - 2 * o.MarginMm;
        // Only the height loses the gripper, which sits at the bottom edge of the sheet.
        area.availH = o.SheetHeightMm - 2 * o.MarginMm - o.GripperMm;
        if (area.availW <= 0 || area.availH <= 0) return result;

        var (colsA, rowsA) = GridCount(itemWmm, itemHmm, ref area);
        int capA = Math.Max(0, colsA) * Math.Max(0, rowsA);
        var (colsB, rowsB) = GridCount(itemHmm, itemWmm, ref area); // rotated 90°
        int capB = Math.Max(0, colsB) * Math.Max(0, rowsB);

        // Auto rotates only when the rotated grid holds strictly more, so a tie keeps the artwork
        // as it is.
        bool rotated = o.Orientation switch
        {
            ArtOrientation.AsIs => false,
            ArtOrientation.Rotated => true,
            _ => capB > capA
        };
        double iw = rotated ? itemHmm : itemWmm;
        double ih = rotated ? itemWmm : itemHmm;
        int cols = rotated ? colsB : colsA;
        int rows = rotated ? rowsB : rowsA;
        if (cols <= 0 || rows <= 0) return result;

        double blockW = cols * iw + (cols - 1) * o.GutterMm;
        double blockH = rows * ih + (rows - 1) * o.GutterMm;

        // Strip pieces are the main piece turned 90°, so their width is the main height.
        int extraCols = 0, extraRows = 0;
        bool sideStrip = false;
        double extraIw = ih;
        double extraIh = iw;
        // Leftover filling runs only in Auto mode, because the other modes fix a single
        // orientation.
        if (o.FillLeftover && o.Orientation == ArtOrientation.Auto)
        {
            // The strip beside or below the block starts after one more gutter, so it can be
            // negative when the block nearly fills the area; the size test before FitCount then yields
            // zero.
            double stripW = area.availW - blockW - o.GutterMm;
            double stripH = area.availH - blockH - o.GutterMm;
            int sideCount = stripW + ImpositionOptions.FitToleranceMm >= extraIw ? FitCount(stripW, extraIw, ref area) * FitCount(area.availH, extraIh, ref area) : 0;
            int rowCount = stripH + ImpositionOptions.FitToleranceMm >= extraIh ? FitCount(area.availW, extraIw, ref area) * FitCount(stripH, extraIh, ref area) : 0;
            // A side strip spans the full usable height and a bottom strip spans the full usable
            // width. Only one strip is used, and a tie goes to the side strip.
            if (sideCount >= rowCount && sideCount > 0) { sideStrip = true; extraCols = FitCount(stripW, extraIw, ref area); extraRows = FitCount(area.availH, extraIh, ref area); }
            else if (rowCount > 0) { extraCols = FitCount(area.availW, extraIw, ref area); extraRows = FitCount(stripH, extraIh, ref area); }
        }

        // Width grows by the strip only for a side strip, and height grows only for a bottom
        // strip. The combined block is then centred in the usable area.
        double totalW = (sideStrip && extraCols > 0) ? blockW + o.GutterMm + extraCols * extraIw + (extraCols - 1) * o.GutterMm : blockW;
        double totalH = (!sideStrip && extraRows > 0) ? blockH + o.GutterMm + extraRows * extraIh + (extraRows - 1) * o.GutterMm : blockH;
        // Math.Max keeps the start at the margin when the total is slightly larger than the area,
        // which the tolerance allows.
        double startX = o.MarginMm + Math.Max(0, (area.availW - totalW) / 2);
        double startY = o.MarginMm + Math.Max(0, (area.availH - totalH) / 2);

        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                result.Items.Add(new PlacedItem { Xmm = startX + c * (iw + o.GutterMm), Ymm = startY + r * (ih + o.GutterMm), Wmm = iw, Hmm = ih, Rotated = rotated });

        for (int r = 0; r < extraRows; r++)
            for (int c = 0; c < extraCols; c++)
            {
                // Side-strip pieces begin one gutter to the right of the main block. Bottom-strip
                // pieces begin one gutter below it and are aligned to the block's left edge.
                double x = sideStrip ? startX + blockW + o.GutterMm + c * (extraIw + o.GutterMm) : startX + c * (extraIw + o.GutterMm);
                double y = sideStrip ? startY + r * (extraIh + o.GutterMm) : startY + blockH + o.GutterMm + r * (extraIh + o.GutterMm);
                // Strip pieces always have the opposite Rotated flag to the main grid.
                result.Items.Add(new PlacedItem { Xmm = x, Ymm = y, Wmm = extraIw, Hmm = extraIh, Rotated = !rotated });
            }

        return result;
    }

    /// <summary>
    /// Rounds up, so a quantity of 250 at 24-up needs ceil(10.42) = 11 sheets. The result is 0 for
    /// an empty layout or a quantity that is not positive.
    /// </summary>
    public static int SheetsFor(int quantity, ImpositionLayout layout)
        => layout.Count > 0 && quantity > 0 ? (int)Math.Ceiling(quantity / (double)layout.Count) : 0;

    public static void ExportPdf(ArtworkDocument doc, ProductPreset preset, ImpositionOptions o, ImpositionLayout layout, string path, bool trialWatermark)
    {
        // PdfSharp draws in points, while the layout is stored in millimetres.
        double Pt(double mm) => XUnit.FromMillimeter(mm).Point;
        WindowsFontResolver.Register();
        if (layout.Count == 0) throw new InvalidOperationException("Nothing fits on the sheet — enlarge the sheet or reduce margins.");

        using var pdf = new PdfDocument();
        pdf.Info.Title = $"{Path.GetFileNameWithoutExtension(doc.SourcePath)} – imposed {layout.Count}-up";
        pdf.Info.Creator = "MIMEZA ArtworkFix Pro";
        var page = pdf.AddPage();
        page.Width = XUnit.FromMillimeter(o.SheetWidthMm);
        page.Height = XUnit.FromMillimeter(o.SheetHeightMm);
        using var g = XGraphics.FromPdfPage(page);

        // The artwork is encoded once, and that same image is reused for every placed item.
        var jpeg = RenderArtwork(doc.Working);
        using var ms = new MemoryStream(jpeg);
        using var art = XImage.FromStream(ms);
        var markPen = new XPen(XColors.Black, 0.35);
        // Mark ticks are pulled in by the bleed only when the artwork carries its bleed; otherwise
        // they sit on the placed edges.
        double bleed = PreflightService.Classify(doc, preset, original: false) == PreflightService.ArtFit.Bleed ? preset.BleedMm : 0;

        foreach (var it in layout.Items)
        {
            double x = Pt(it.Xmm), y = Pt(it.Ymm), w = Pt(it.Wmm), h = Pt(it.Hmm);
            if (!it.Rotated) g.DrawImage(art, x, y, w, h);
            else
            {
                var state = g.Save();
                // A rotated item is drawn around its own centre. After turning 90°, its width and
                // height swap, so the image is drawn h by w, centred on the origin.
                g.TranslateTransform(x + w / 2, y + h / 2);
                g.RotateTransform(90);
                g.DrawImage(art, -h / 2, -w / 2, h, w);
                g.Restore(state);
            }

            if (o.PerItemMarks)
            {
                // Tick length is 0.7 × gutter clamped to 1.2–2.5 mm: a 3 mm gutter gives 2.1 mm
                // and a 1 mm gutter gives 1.2 mm. Ticks begin 0.5 mm outside the item edge, so
                // they stay off the artwork.
                double inset = Pt(bleed), tick = Pt(Math.Min(2.5, Math.Max(1.2, o.GutterMm * 0.7))), pad = Pt(0.5);
                foreach (double tx in new[] { x + inset, x + w - inset })
                {
                    g.DrawLine(markPen, tx, y - pad - tick, tx, y - pad);
                    g.DrawLine(markPen, tx, y + h + pad, tx, y + h + pad + tick);
                }
                foreach (double ty in new[] { y + inset, y + h - inset })
                {
                    g.DrawLine(markPen, x - pad - tick, ty, x - pad, ty);
                    g.DrawLine(markPen, x + w + pad, ty, x + w + pad + tick, ty);
                }
            }
        }

        // Targets are drawn only when the margin is at least 4 mm, since they sit inside the
        // margin.
        if (o.RegistrationMarks && o.MarginMm >= 4) DrawRegistrationMarks(g, o, Pt);

        var tiny = new XFont("Arial", 7);
        string footer = $"MIMEZA ArtworkFix Pro · {Path.GetFileName(doc.SourcePath)} · {preset.Name} · {layout.Count}-up · " +
                        $"sheet {o.SheetWidthMm:0.#}×{o.SheetHeightMm:0.#} mm · utilization {layout.UtilizationPct:0.#}% · {DateTime.Now:yyyy-MM-dd HH:mm}";
        // The footer baseline is placed 2 mm above the bottom margin at the left margin.
        g.DrawString(footer, tiny, XBrushes.Gray, new XPoint(Pt(o.MarginMm), page.Height.Point - Pt(o.MarginMm + 2)));

        if (trialWatermark)
        {
            // The font is at least 18 pt and otherwise scales to one fourteenth of the page width.
            // Alpha 60 keeps the text faint over the artwork.
            var wfont = new XFont("Arial", Math.Max(18, page.Width.Point / 14), XFontStyleEx.Bold);
            var brush = new XSolidBrush(XColor.FromArgb(60, 128, 128, 128));
            var state = g.Save();
            g.TranslateTransform(page.Width.Point / 2, page.Height.Point / 2);
            g.RotateTransform(-45);
            g.DrawString("TRIAL – NOT FOR PRODUCTION", wfont, brush, new XPoint(0, 0), XStringFormats.Center);
            g.Restore(state);
        }

        pdf.Save(path);
    }

    /// <summary>
    /// Draws five targets: one at each corner and one at the top centre. Each is a 1.5 mm-radius
    /// ring with a cross extending 2.4 mm each way, and centres are set half a margin in from the
    /// edges.
    /// </summary>
    private static void DrawRegistrationMarks(XGraphics g, ImpositionOptions o, Func<double, double> Pt)
    {
        var pen = new XPen(XColors.Black, 0.35);
        double ringR = Pt(1.5), crossExt = Pt(2.4);
        void Target(double cxMm, double cyMm)
        {
            double cx = Pt(cxMm), cy = Pt(cyMm);
            g.DrawEllipse(pen, cx - ringR, cy - ringR, 2 * ringR, 2 * ringR);
            g.DrawLine(pen, cx - crossExt, cy, cx + crossExt, cy);
            g.DrawLine(pen, cx, cy - crossExt, cx, cy + crossExt);
        }
        double inset = o.MarginMm / 2;
        double bottomY = o.SheetHeightMm - o.GripperMm - inset; // just above the gripper strip
        Target(inset + 1.5, inset + 1.5);
        Target(o.SheetWidthMm - inset - 1.5, inset + 1.5);
        Target(inset + 1.5, bottomY);
        Target(o.SheetWidthMm - inset - 1.5, bottomY);
        Target(o.SheetWidthMm / 2, inset + 1.5);
    }

    /// <summary>
    /// Works on a clone, so the caller's image keeps its colour space and alpha. JPEG cannot hold
    /// CMYK in this path or any transparency, so the clone is converted to sRGB and flattened onto
    /// white before encoding.
    /// </summary>
    private static byte[] RenderArtwork(MagickImage working)
    {
        using var img = (MagickImage)working.Clone();
        if (img.ColorSpace == ColorSpace.CMYK) img.ColorSpace = ColorSpace.sRGB;
        if (img.HasAlpha)
        {
            img.BackgroundColor = MagickColors.White;
            img.Alpha(AlphaOption.Remove);
            img.Alpha(AlphaOption.Off);
        }

        img.Quality = 95;
        return img.ToByteArray(MagickFormat.Jpeg);
    }

    /// <summary>
    /// Holds the usable area and options that GridCount and FitCount read, passed by ref.
    /// </summary>
    private struct Space
    {
        public double availW;
        public ImpositionOptions o;
        public double availH;
    }
}
