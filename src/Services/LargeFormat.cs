/*
 * Splits a product's bleed-box area into overlapping panels, places grommets along its trim edges,
 * and turns both into PDF output. Layout and Axis build the row-major panel grid, which
 * ExportPanels and ExportFinishingSheet each recompute from the preset and tiling options.
 * GrommetPoints gives trim-relative centres that Describe and both exports use. ExportPanels first
 * renders the whole artwork to a temporary PDF with the normal exporter. WritePanels then places
 * that one page on one page per panel, clipped and shifted, and adds marks, neighbour labels, an
 * index chart and finishing ticks. Distances stay in millimetres until Pt converts them to points
 * for drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ArtworkFixPro.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ArtworkFixPro.Services
{
    /// <summary>
    /// Production layout for finished products: splitting an oversized design into numbered
    /// panels with overlap and gridding, and the finishing schedule for hems, grommets and
    /// pockets.
    /// </summary>
    public static class LargeFormat
    {
        /// <summary>
        /// Millimetres to PDF points: 72 points per inch divided by 25.4 mm per inch.
        /// </summary>
        private const double PointsPerMm = 2.834645669291339;

        /// <summary>
        /// Splits a width × height area into a row-major grid of equal panels, with each axis sized
        /// separately by Axis. Neighbouring panels share ov mm, so each step advances by the panel
        /// size minus the overlap. Example: 3000 mm wide, a 1300 mm limit and 20 mm overlap give 3
        /// columns of 1013.33 mm at X = 0, 993.33 and 1986.67, and the last one ends at 3000.
        /// </summary>
        public static TileLayout Layout(double widthMm, double heightMm, TilingOptions t)
        {
            // A negative overlap is treated as none, so a step is never larger than the panel
            // itself.
            double ov = Math.Max(0, t.OverlapMm);
            // Stays empty unless Axis cannot honour a limit; if both axes fail, the height message
            // overwrites the width message.
            string warn = "";
            var (cols, tw) = Axis(widthMm, t.MaxWidthMm, ov, ref warn);
            var (rows, th) = Axis(heightMm, t.MaxHeightMm, ov, ref warn);

            var cells = new List<TileCell>();
            // Panel numbers start at 1 and run across each row before moving down, the same order
            // PanelIndex recomputes from row and column.
            int n = 1;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    cells.Add(new TileCell
                    {
                        Index = n++, Row = r, Col = c,
                        X = c * (tw - ov), Y = r * (th - ov), W = tw, H = th,
                    });
            // Axis returns a count of at least one per axis, so Cells is never empty and callers
            // can read Cells[0] for the size shared by every panel.
            return new TileLayout { Cols = cols, Rows = rows, OverlapMm = ov, Cells = cells, Warning = warn };
        }

        /// <summary>
        /// Grommet centres for the chosen edges. Corners are not given a separate grommet:
        /// where the ranges cross they count once.
        /// </summary>
        public static List<(double X, double Y)> GrommetPoints(FinishingOptions f, double trimW, double trimH)
        {
            var pts = new List<(double X, double Y)>();
            // With grommets switched off the list is empty, so callers draw and count none.
            if (!f.Grommets) return pts;
            // The inset is kept within half the shorter trim side, so runs on opposite edges
            // cannot cross past each other.
            double inset = Math.Clamp(f.GrommetInsetMm, 0, Math.Min(trimW, trimH) / 2);
            // Spacing below 20 mm is raised to 20, which bounds how many grommets a long edge can
            // get.
            double space = Math.Max(20, f.GrommetSpacingMm);

            // Spreads grommets evenly along one horizontal edge at height y, from inset to length
            // − inset, using the fewest equal gaps no longer than the spacing. Example: a 1000 mm
            // edge with 25 mm inset and 500 mm spacing gives a 950 mm span, 2 gaps, and grommets
            // at 25, 500 and 975.
            void RunH(bool on, double y, double length)
            {
                if (!on) return;
                double from = inset, to = length - inset, span = to - from;
                // The small subtraction keeps an exact multiple, such as a 1000 mm span at 500 mm
                // spacing, at 2 gaps instead of becoming 3 through floating-point noise.
                int segs = span <= 0 ? 0 : (int)Math.Ceiling(span / space - 1e-9);
                // When no span is left because the inset is half the edge, a single grommet goes
                // at the edge's middle.
                if (segs == 0) { pts.Add((length / 2, y)); return; }
                for (int i = 0; i <= segs; i++) pts.Add((from + span * i / segs, y));
            }
            // Same spacing rule as RunH, applied down a vertical edge at x.
            void RunV(bool on, double x, double length)
            {
                if (!on) return;
                double from = inset, to = length - inset, span = to - from;
                int segs = span <= 0 ? 0 : (int)Math.Ceiling(span / space - 1e-9);
                if (segs == 0) { pts.Add((x, length / 2)); return; }
                for (int i = 0; i <= segs; i++) pts.Add((x, from + span * i / segs));
            }

            // The points use trim coordinates with the origin at the trim's top-left corner;
            // callers add the bleed or a diagram offset themselves.
            RunH(f.GrommetTop, inset, trimW);
            RunH(f.GrommetBottom, trimH - inset, trimW);
            RunV(f.GrommetLeft, inset, trimH);
            RunV(f.GrommetRight, trimW - inset, trimH);

            // Runs on adjacent edges both produce the shared corner point, so positions are keyed
            // on a 0.05 mm grid and only the first occurrence is kept, in the original order.
            var seen = new HashSet<(long, long)>();
            return pts.Where(p => seen.Add(((long)Math.Round(p.X * 20),
                                            (long)Math.Round(p.Y * 20)))).ToList();
        }

        /// <summary>
        /// Builds a one-line summary of grommet count, hem width and panel split, joined by middle
        /// dots. Null finishing options or a null layout are skipped, and the result is an empty
        /// string when nothing applies.
        /// </summary>
        public static string Describe(ProductPreset preset, FinishingOptions f, TileLayout tiles)
        {
            var parts = new List<string>();
            if (f != null && f.Grommets)
            {
                var pts = GrommetPoints(f, preset.TrimWidthMm, preset.TrimHeightMm);
                // Singular wording only for exactly one grommet.
                parts.Add($"{pts.Count} grommet{(pts.Count == 1 ? "" : "s")}");
            }
            if (f != null && f.HemMm > 0) parts.Add($"{f.HemMm:0.#} mm hem");
            // A single-panel layout adds nothing. Cells[0] stands for all panels because every
            // panel in a layout has the same size.
            if (tiles != null && tiles.Count > 1)
                parts.Add($"{tiles.Count} panels ({tiles.Cols} × {tiles.Rows}, " +
                          $"{tiles.Cells[0].W:0.#} × {tiles.Cells[0].H:0.#} mm each)");
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Every panel as its own PDF page: the matching slice of the artwork at full
        /// resolution, crop marks on the corners, the overlap on the internal joins,
        /// an index chart showing where this panel sits, and the job details in the slug.
        /// </summary>
        public static (TileLayout Layout, PdfExportResult Result) ExportPanels(
            ArtworkDocument doc, ProductPreset preset, string outPath, PdfExportOptions baseOpts,
            FinishingOptions fin, TilingOptions til)
        {
            // The font resolver is registered before WritePanels creates any XFont.
            WindowsFontResolver.Register();
            // Panels cover the bleed box, not the trim, so edge panels carry their share of the
            // bleed.
            var layout = Layout(preset.BleedBoxWidthMm, preset.BleedBoxHeightMm, til);

            // The whole artwork is laid out once with the normal exporter (so nothing about
            // image downsampling, overprint or black preservation is re-implemented here),
            // then each panel is cut out of that result.
            string full = Path.Combine(SettingsService.TempDir,
                                       "tile-full-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf");
            // The temp folder must exist before the exporter writes the full-size file into it.
            Directory.CreateDirectory(SettingsService.TempDir);
            PdfExportResult res;
            try
            {
                // Marks, page info, proof and PDF standard are turned off, so the temporary page
                // holds only the bleed-box artwork that panels are cut from. Colour, prep and cut
                // settings are carried over, so the panels get the same output processing as a
                // normal export.
                var fullOpts = new PdfExportOptions
                {
                    CropMarks = false, RegistrationMarks = false, ColorBars = false,
                    PageInfo = false, Proof = false, Standard = PdfStandard.None,
                    TrialWatermark = baseOpts.TrialWatermark,
                    Color = baseOpts.Color, PreserveVector = baseOpts.PreserveVector,
                    JobName = baseOpts.JobName,
                    PrepConvertRgb = baseOpts.PrepConvertRgb,
                    PrepConvertSpot = baseOpts.PrepConvertSpot,
                    PrepInkLimit = baseOpts.PrepInkLimit,
                    PrepRichBlack = baseOpts.PrepRichBlack,
                    PrepEmbedFonts = baseOpts.PrepEmbedFonts,
                    PrepOverprintBlack = baseOpts.PrepOverprintBlack,
                    PrepFixWhiteOverprint = baseOpts.PrepFixWhiteOverprint,
                    PrepTrap = baseOpts.PrepTrap,
                    Cut = baseOpts.Cut?.Clone(),
                };
                // The exporter's result, including its notes, becomes the returned result, and the
                // panel notes below are appended to it.
                res = ExportService.ExportPdf(doc, preset, full, fullOpts);
                // A requested PDF/X standard is not applied to the multi-page panel file, and this
                // note tells the user so.
                if (baseOpts.Standard != PdfStandard.None)
                    res.Notes.Add("Panels are written as standard PDF, not " +
                                  PdfXChecker.Name(baseOpts.Standard) + ": a PDF/X file is one page.");

                // Runs inside the try so the temporary full-size PDF is deleted even when writing
                // the panels throws; a failed delete is ignored and does not replace the export's
                // own outcome.
                WritePanels(full, preset, outPath, layout, fin, til, doc);
            }
            finally { try { File.Delete(full); } catch { } }

            // Singular wording only when the layout has exactly one panel.
            res.Notes.Add($"{layout.Count} panel{(layout.Count == 1 ? "" : "s")} written " +
                          $"({layout.Cols} across × {layout.Rows} down, " +
                          $"{layout.Cells[0].W:0.#} × {layout.Cells[0].H:0.#} mm each, " +
                          $"overlap {layout.OverlapMm:0.#} mm).");
            // Passes on the Axis warning when a panel limit could not be honoured.
            if (layout.Warning.Length > 0) res.Notes.Add(layout.Warning);
            return (layout, res);
        }

        /// <summary>
        /// Writes one page per layout cell; each page is the panel plus a slug margin on all four
        /// sides. The full artwork page is loaded once as a form and redrawn on every page, clipped
        /// to the panel and shifted by the cell's X and Y, so every panel is cut from the same
        /// rendering. Marks and labels are drawn into the slug after the clip is released.
        /// </summary>
        private static void WritePanels(string fullPdf, ProductPreset preset, string outPath,
                                        TileLayout layout, FinishingOptions fin,
                                        TilingOptions til, ArtworkDocument doc)
        {
            // The slug is at least 12 mm so the labels, ticks and crop marks placed above the panel
            // have room: the header's bottom sits 8 mm above the panel.
            double slug = Math.Max(12, til.SlugMm);
            // Adding the bleed moves trim-based positions, such as grommets and hems, into the
            // bleed-box coordinates that cells use.
            double bleed = preset.BleedMm;
            using var outDoc = new PdfDocument();
            // Content streams are written uncompressed.
            outDoc.Options.NoCompression = true;
            outDoc.Options.CompressContentStreams = false;
            outDoc.Info.Title = Path.GetFileNameWithoutExtension(doc.SourcePath) + " – " + preset.Name + " – panels";
            outDoc.Info.Creator = "MIMEZA ArtworkFix Pro";
            outDoc.Info.Subject = $"{layout.Count} panels";

            // Grommet centres move from trim to bleed-box coordinates by adding the bleed on both
            // axes; null finishing options give an empty list.
            var grommets = fin != null
                ? GrommetPoints(fin, preset.TrimWidthMm, preset.TrimHeightMm)
                    .Select(p => (p.X + bleed, p.Y + bleed)).ToList()
                : new List<(double, double)>();

            using var srcForm = XPdfForm.FromFile(fullPdf);
            // The artwork is read from the first page of the temporary export.
            srcForm.PageIndex = 0;
            double fullW = preset.BleedBoxWidthMm, fullH = preset.BleedBoxHeightMm;

            // Marks and text use pure K, so they appear on the black separation only.
            var pen = new XPen(XColor.FromCmyk(0, 0, 0, 1), 0.35);
            var thin = new XPen(XColor.FromCmyk(0, 0, 0, 1), 0.2) { DashStyle = XDashStyle.Dash };
            var bold = new XFont("Arial", 7.5, XFontStyleEx.Bold);
            var small = new XFont("Arial", 6.5);
            var brush = new XSolidBrush(XColor.FromCmyk(0, 0, 0, 1));

            foreach (var c in layout.Cells)
            {
                var page = outDoc.AddPage();
                // Example: a 1013.33 × 1000 mm panel with a 12 mm slug gives a 1037.33 × 1024 mm
                // page.
                page.Width = XUnit.FromMillimeter(c.W + 2 * slug);
                page.Height = XUnit.FromMillimeter(c.H + 2 * slug);
                var g = XGraphics.FromPdfPage(page);
                try
                {
                    var state = g.Save();
                    // The clip confines the artwork to the panel rectangle; without it the rest of
                    // the design would spill into the slug.
                    g.IntersectClip(new XRect(Pt(slug), Pt(slug), Pt(c.W), Pt(c.H)));
                    // The full bleed-box page is placed so that the cell's top-left (X, Y) lands
                    // at (slug, slug), and the clip then leaves only this panel's slice visible.
                    g.DrawImage(srcForm, new XRect(Pt(slug - c.X), Pt(slug - c.Y), Pt(fullW), Pt(fullH)));
                    // Restoring the saved state removes the clip, so the marks below can be drawn
                    // outside the panel.
                    g.Restore(state);

                    // Crop marks at the panel's own corners.
                    double gap = 2.0, mark = Math.Min(7.0, slug - gap - 1);
                    // Each mark starts 2 mm from the corner and is min(7, slug − 3) mm long, which
                    // is 7 for any slug of at least 12 mm. The signs point each corner's pair of
                    // lines outward, away from the panel.
                    foreach (var (cx, cy, sx, sy) in new[]
                             {
                                 (slug, slug, -1, -1), (slug + c.W, slug, 1, -1),
                                 (slug, slug + c.H, -1, 1), (slug + c.W, slug + c.H, 1, 1),
                             })
                    {
                        g.DrawLine(pen, Pt(cx + sx * gap), Pt(cy), Pt(cx + sx * (gap + mark)), Pt(cy));
                        g.DrawLine(pen, Pt(cx), Pt(cy + sy * gap), Pt(cx), Pt(cy + sy * (gap + mark)));
                    }

                    // Where the join lies: the design keeps going past this edge on an
                    // interior side, so the mark shows how far to overlap by hand.
                    bool left = c.Col > 0, right = c.Col < layout.Cols - 1;
                    // A side counts as a join only when a neighbouring panel exists there; the
                    // other sides are the product's own outer edges.
                    bool top = c.Row > 0, bottom = c.Row < layout.Rows - 1;
                    double ov = layout.OverlapMm;
                    if (ov > 0)
                    {
                        // A left neighbour overlaps the first ov mm, so its ticks sit ov mm in
                        // from the left edge, above and below the panel; a right neighbour's
                        // overlap starts at W − ov.
                        if (left) { Overlap(ov, null, true, c, slug, thin, g); Overlap(ov, null, false, c, slug, thin, g); }
                        if (right) { Overlap(c.W - ov, null, true, c, slug, thin, g); Overlap(c.W - ov, null, false, c, slug, thin, g); }
                        // The row equivalent: ticks left and right of the panel at ov from the
                        // top, or at H − ov when a panel lies below.
                        if (top) { OverlapH(ov, true, c, slug, thin, g); OverlapH(ov, false, c, slug, thin, g); }
                        if (bottom) { OverlapH(c.H - ov, true, c, slug, thin, g); OverlapH(c.H - ov, false, c, slug, thin, g); }
                    }

                    // Neighbour numbers come from PanelIndex and so match Layout's reading-order
                    // numbering; sides without a neighbour are dropped before the join.
                    string joins = string.Join("   ",
                        new[]
                        {
                            left ? $"◀ panel {PanelIndex(layout, c.Row, c.Col - 1)}" : null,
                            right ? $"panel {PanelIndex(layout, c.Row, c.Col + 1)} ▶" : null,
                            top ? $"▲ panel {PanelIndex(layout, c.Row - 1, c.Col)}" : null,
                            bottom ? $"▼ panel {PanelIndex(layout, c.Row + 1, c.Col)}" : null,
                        }.Where(s => s != null));

                    // The sheet's job, so each panel carries its own ticket.
                    g.DrawString(
                        $"PANEL {c.Index} OF {layout.Count}   row {c.Row + 1}, column {c.Col + 1}   " +
                        $"{c.W:0.#} × {c.H:0.#} mm", bold, brush, new XPoint(Pt(slug), Pt(slug - 8)),
                        XStringFormats.BottomLeft);
                    // A panel without neighbours says "Single panel", and a zero overlap is
                    // described as edge to edge because no ticks are drawn for it. Both text
                    // baselines, 8 mm and 3.2 mm above the panel, fall inside the minimum 12 mm
                    // slug.
                    string info = (joins.Length > 0
                        ? "Joins to: " + joins + (ov > 0 ? $"   (overlap {ov:0.#} mm, ticks mark it)" : "   (meets edge to edge)")
                        : "Single panel") + $"   ·   {Path.GetFileNameWithoutExtension(doc.SourcePath)}";
                    g.DrawString(info, small, brush, new XPoint(Pt(slug), Pt(slug - 3.2)), XStringFormats.BottomLeft);

                    // Index chart, top right.
                    if (layout.Count > 1)
                    {
                        // The chart is at most 34 mm or 30% of the panel wide and keeps the bleed
                        // box's proportions. If that would make it taller than 70% of the slug, it
                        // is shrunk to that height and its width rescaled. Example: a 12 mm slug
                        // caps the height at 8.4 mm.
                        double miniW = Math.Min(34, c.W * 0.3);
                        double miniH = miniW * fullH / fullW;
                        if (miniH > slug * 0.7) { miniH = slug * 0.7; miniW = miniH * fullW / fullH; }
                        // The chart is right-aligned with the panel and its bottom sits 3 mm above
                        // the panel's top edge.
                        double xm = slug + c.W - miniW, ym = slug - 3 - miniH;
                        g.DrawRectangle(pen, Pt(xm), Pt(ym), Pt(miniW), Pt(miniH));
                        foreach (var cc in layout.Cells)
                        {
                            // Each cell is scaled from bleed-box millimetres into the chart, so
                            // overlapping panels also overlap in the chart.
                            var r = new XRect(Pt(xm + cc.X / fullW * miniW), Pt(ym + cc.Y / fullH * miniH),
                                              Pt(cc.W / fullW * miniW), Pt(cc.H / fullH * miniH));
                            // The current panel is filled at 55% black before its outline is drawn
                            // over it.
                            if (cc.Index == c.Index) g.DrawRectangle(new XSolidBrush(XColor.FromCmyk(0, 0, 0, .55)), r);
                            g.DrawRectangle(new XPen(XColor.FromCmyk(0, 0, 0, 1), 0.15), r);
                        }
                    }

                    // Finishing marks: cut position and grommet centres that fall on this panel.
                    if (fin != null)
                    {
                        // Finishing ticks go only on the product's outer edges, and these flags
                        // identify panels in the first or last row or column.
                        bool rowTop = c.Row == 0, rowBot = c.Row == layout.Rows - 1;
                        bool colLeft = c.Col == 0, colRight = c.Col == layout.Cols - 1;

                        if (fin.Grommets)
                            foreach (var (gx, gy) in grommets)
                            {
                                // Converts the grommet to panel-local coordinates. Grommets
                                // outside the panel, allowing 0.01 mm, are skipped, while those in
                                // an overlap strip are marked on both panels.
                                double lx = gx - c.X, ly = gy - c.Y;
                                if (lx < -0.01 || lx > c.W + 0.01 || ly < -0.01 || ly > c.H + 0.01) continue;
                                // Uses the same clamp as GrommetPoints, so the edge tests below
                                // compare against the line the grommets were placed on.
                                double inset = Math.Clamp(fin.GrommetInsetMm, 0, Math.Min(preset.TrimWidthMm, preset.TrimHeightMm) / 2);
                                // A grommet is ticked on an edge only if that edge's run is
                                // enabled, the panel lies on that outer edge, and the grommet is
                                // within 0.6 mm of the run's line. A corner grommet can therefore
                                // get two ticks.
                                if (fin.GrommetTop && rowTop && Math.Abs(gy - (preset.BleedMm + inset)) < 0.6)
                                    Tick(slug + lx, slug - 1, slug + lx, slug - 5, "G", g, small, brush, pen);
                                if (fin.GrommetBottom && rowBot && Math.Abs(gy - (preset.BleedMm + preset.TrimHeightMm - inset)) < 0.6)
                                    Tick(slug + lx, slug + c.H + 1, slug + lx, slug + c.H + 5, "G", g, small, brush, pen);
                                if (fin.GrommetLeft && colLeft && Math.Abs(gx - (preset.BleedMm + inset)) < 0.6)
                                    Tick(slug - 1, slug + ly, slug - 5, slug + ly, "G", g, small, brush, pen);
                                if (fin.GrommetRight && colRight && Math.Abs(gx - (preset.BleedMm + preset.TrimWidthMm - inset)) < 0.6)
                                    Tick(slug + c.W + 1, slug + ly, slug + c.W + 5, slug + ly, "G", g, small, brush, pen);
                            }

                        if (fin.HemMm > 0)
                        {
                            // Each hem fold line lies HemMm inside its trim edge, given here in
                            // bleed-box coordinates; left and right hems give vertical lines, top
                            // and bottom hems give horizontal ones.
                            var hemLines = new List<(bool Vertical, double Cut)>();
                            if (fin.HemLeft) hemLines.Add((true, bleed + fin.HemMm));
                            if (fin.HemRight) hemLines.Add((true, bleed + preset.TrimWidthMm - fin.HemMm));
                            if (fin.HemTop) hemLines.Add((false, bleed + fin.HemMm));
                            if (fin.HemBottom) hemLines.Add((false, bleed + preset.TrimHeightMm - fin.HemMm));
                            foreach (var (vert, cut) in hemLines)
                            {
                                if (vert)
                                {
                                    double lx = cut - c.X;
                                    // A fold line outside this panel, or within 0.01 mm of either
                                    // panel edge, gets no tick. Vertical lines are ticked above
                                    // the top row and below the bottom row.
                                    if (lx < 0.01 || lx > c.W - 0.01) continue;
                                    if (rowTop) Tick(slug + lx, slug - 1, slug + lx, slug - 5, "H", g, small, brush, pen);
                                    if (rowBot) Tick(slug + lx, slug + c.H + 1, slug + lx, slug + c.H + 5, "H", g, small, brush, pen);
                                }
                                else
                                {
                                    // Horizontal fold lines are ticked beside the first and last
                                    // columns.
                                    double ly = cut - c.Y;
                                    if (ly < 0.01 || ly > c.H - 0.01) continue;
                                    if (colLeft) Tick(slug - 1, slug + ly, slug - 5, slug + ly, "H", g, small, brush, pen);
                                    if (colRight) Tick(slug + c.W + 1, slug + ly, slug + c.W + 5, slug + ly, "H", g, small, brush, pen);
                                }
                            }
                        }
                    }
                }
                finally { g.Dispose(); }
            }

            outDoc.Save(outPath);
        }

        /// <summary>
        /// One sheet describing the physical product: the finished size, where the hem falls,
        /// where grommets go along with their centre-to-centre spacing, and pocket positions.
        /// This is what a printer checks against the finished product.
        /// </summary>
        public static void ExportFinishingSheet(ArtworkDocument doc, ProductPreset preset,
                                                string outPath, FinishingOptions fin, TilingOptions til)
        {
            WindowsFontResolver.Register();
            // Recomputed from the same inputs as ExportPanels, so the sheet shows the same split
            // when given the same tiling options. fin is used here without null checks, so
            // finishing options must be supplied.
            var layout = Layout(preset.BleedBoxWidthMm, preset.BleedBoxHeightMm, til);

            using var pdf = new PdfDocument();
            pdf.Options.NoCompression = true;
            pdf.Options.CompressContentStreams = false;
            pdf.Info.Title = "Finishing sheet – " + preset.Name;
            pdf.Info.Creator = "MIMEZA ArtworkFix Pro";

            var page = pdf.AddPage();
            // 792 × 612 points is an 11 × 8.5 inch landscape page.
            page.Width = XUnit.FromPoint(792);
            page.Height = XUnit.FromPoint(612);
            using var g = XGraphics.FromPdfPage(page);

            double PW = page.Width.Point, PH = page.Height.Point;
            // Margin in points; this page is laid out in points, and sc converts millimetres into
            // them.
            double m = 40;
            var bodyBrush = XBrushes.Black;
            var faint = new XSolidBrush(XColor.FromGrayScale(0.55));
            var h1 = new XFont("Arial", 15, XFontStyleEx.Bold);
            var body = new XFont("Arial", 9.5);
            var bold = new XFont("Arial", 9.5, XFontStyleEx.Bold);
            var small = new XFont("Arial", 7.5);

            var inv = CultureInfo.InvariantCulture;
            g.DrawString("Finishing sheet — " + preset.Name, h1, bodyBrush, new XPoint(m, m),
                         XStringFormats.TopLeft);
            g.DrawString($"{Path.GetFileNameWithoutExtension(doc.SourcePath)}   ·   " +
                         $"{DateTime.Now:yyyy-MM-dd}   ·   MIMEZA ArtworkFix Pro",
                         small, faint, new XPoint(m, m + 20), XStringFormats.TopLeft);

            // Diagram: the printed size with every finishing step marked on it.
            double dw = PW - 2 * m, dh = PH * 0.48;
            double fullW = preset.BleedBoxWidthMm, fullH = preset.BleedBoxHeightMm;
            // sc is points per millimetre, the smaller of two fits, so the whole bleed box fits
            // the diagram area less 40 pt across and 30 pt down. Example: a 712 × 293.76 pt area
            // and a 1010 × 510 mm bleed box give min(672/1010, 263.76/510) ≈ 0.517.
            double sc = Math.Min((dw - 40) / fullW, (dh - 30) / fullH);
            // Centres the diagram horizontally in the reduced width; its top is fixed below the
            // two header lines.
            double ox = m + 20 + (dw - 40 - fullW * sc) / 2;
            double oy = m + 46;
            double bl = preset.BleedMm;

            var gray = new XPen(XColors.Gray, 0.5) { DashStyle = XDashStyle.Dash };
            // The dashed gray rectangle is the bleed box, and the solid trim rectangle sits bl mm
            // inside it.
            g.DrawRectangle(gray, ox, oy, fullW * sc, fullH * sc);
            double tx = ox + bl * sc, ty = oy + bl * sc;
            double tw = preset.TrimWidthMm * sc, th = preset.TrimHeightMm * sc;
            var trim = new XPen(XColors.Black, 1.0);
            g.DrawRectangle(trim, tx, ty, tw, th);

            // Hem and pocket bands are translucent fills over the trim, so the shading darkens
            // wherever two bands overlap, as at hemmed corners.
            var hemBrush = new XSolidBrush(XColor.FromArgb(70, 0x1F, 0x5E, 0xA8));
            double hm = fin.HemMm * sc;
            if (hm > 0)
            {
                if (fin.HemTop) g.DrawRectangle(hemBrush, tx, ty, tw, hm);
                if (fin.HemBottom) g.DrawRectangle(hemBrush, tx, ty + th - hm, tw, hm);
                if (fin.HemLeft) g.DrawRectangle(hemBrush, tx, ty, hm, th);
                if (fin.HemRight) g.DrawRectangle(hemBrush, tx + tw - hm, ty, hm, th);
            }
            var pocketBrush = new XSolidBrush(XColor.FromArgb(70, 0xC8, 0x78, 0x1E));
            // Pockets span the full trim width from the top or bottom trim edge; a depth of zero
            // or less draws nothing.
            if (fin.PocketTopMm > 0)
                g.DrawRectangle(pocketBrush, tx, ty, tw, fin.PocketTopMm * sc);
            if (fin.PocketBottomMm > 0)
                g.DrawRectangle(pocketBrush, tx, ty + th - fin.PocketBottomMm * sc, tw, fin.PocketBottomMm * sc);

            // Grommet points are trim-relative, so they are offset from the trim corner at tx, ty.
            var pts = GrommetPoints(fin, preset.TrimWidthMm, preset.TrimHeightMm);
            // The radius follows the real diameter at scale but never falls below 1.6 pt, so small
            // grommets stay visible.
            double gr = Math.Max(1.6, fin.GrommetDiaMm * sc / 2);
            foreach (var (gx, gy) in pts)
                g.DrawEllipse(new XPen(XColors.Black, 0.8), XBrushes.White,
                              tx + gx * sc - gr, ty + gy * sc - gr, 2 * gr, 2 * gr);

            // Panel joins for split files.
            if (layout.Count > 1)
            {
                var gridPen = new XPen(XColor.FromArgb(255, 200, 30, 30), 0.8) { DashStyle = XDashStyle.Dash };
                foreach (var c in layout.Cells)
                {
                    // Each join is drawn through the middle of its overlap strip, in bleed-box
                    // coordinates from ox, oy, and only where a neighbour exists to the right or
                    // below. Example: with 1013.33 mm panels and a 20 mm overlap, the first
                    // vertical join is at 1003.33 mm.
                    if (c.Col < layout.Cols - 1)
                        g.DrawLine(gridPen, ox + (c.X + c.W - layout.OverlapMm / 2) * sc, oy,
                                   ox + (c.X + c.W - layout.OverlapMm / 2) * sc, oy + fullH * sc);
                    if (c.Row < layout.Rows - 1)
                        g.DrawLine(gridPen, ox, oy + (c.Y + c.H - layout.OverlapMm / 2) * sc,
                                   ox + fullW * sc, oy + (c.Y + c.H - layout.OverlapMm / 2) * sc);
                    // Each panel number is centred on its cell in translucent red.
                    g.DrawString(c.Index.ToString(inv), new XFont("Arial", 14, XFontStyleEx.Bold),
                                 new XSolidBrush(XColor.FromArgb(120, 200, 30, 30)),
                                 new XPoint(ox + (c.X + c.W / 2) * sc, oy + (c.Y + c.H / 2) * sc),
                                 XStringFormats.Center);
                }
            }

            // Dimensions.
            g.DrawString($"{preset.TrimWidthMm:0.#} mm  ({preset.TrimWidthMm / 25.4:0.##} in)",
                         small, bodyBrush, new XPoint(tx + tw / 2, ty + th + 12), XStringFormats.TopCenter);
            // The height label is rotated a quarter turn counter-clockwise about a point 12 pt
            // left of the trim's middle; restoring the state keeps later text upright.
            var state = g.Save();
            g.RotateAtTransform(-90, new XPoint(tx - 12, ty + th / 2));
            g.DrawString($"{preset.TrimHeightMm:0.#} mm  ({preset.TrimHeightMm / 25.4:0.##} in)",
                         small, bodyBrush, new XPoint(tx - 12, ty + th / 2), XStringFormats.BottomCenter);
            g.Restore(state);

            // The schedule itself, in finishing-job language.
            double y = oy + fullH * sc + 40;
            // Draws a label and value at the running y, then moves y down 15 pt; the local
            // function shares y, so rows appear in the order they are called.
            void Row(string label, string value)
            {
                g.DrawString(label, bold, bodyBrush, new XPoint(m, y), XStringFormats.TopLeft);
                g.DrawString(value, body, bodyBrush, new XPoint(m + 150, y), XStringFormats.TopLeft);
                y += 15;
            }

            Row("Finished size", $"{preset.TrimWidthMm:0.#} × {preset.TrimHeightMm:0.#} mm   " +
                                 $"(printed with {bl:0.#} mm bleed: {fullW:0.#} × {fullH:0.#} mm)");
            Row("Hem", fin.HemMm > 0
                ? $"{fin.HemMm:0.#} mm folded, on: {Sides(fin.HemTop, fin.HemBottom, fin.HemLeft, fin.HemRight)}   (shaded blue)"
                : "none");
            // Pockets read "none" only when neither depth is positive.
            Row("Pole pockets", NoPockets(fin)
                ? "none" : $"top {fin.PocketTopMm:0.#} mm, bottom {fin.PocketBottomMm:0.#} mm   (shaded orange)");
            if (fin.Grommets)
            {
                Row("Grommets", $"{pts.Count} × {fin.GrommetDiaMm:0.#} mm, centres {fin.GrommetInsetMm:0.#} mm in from the edge, "
                                + $"never more than {fin.GrommetSpacingMm:0.#} mm apart, on: "
                                + Sides(fin.GrommetTop, fin.GrommetBottom, fin.GrommetLeft, fin.GrommetRight));
                if (fin.GrommetTop || fin.GrommetBottom)
                {
                    // Repeats the gap count of GrommetPoints for a horizontal edge to report
                    // grommets per edge and their pitch. Example: 1000 mm width, 25 mm inset and
                    // 500 mm spacing give 3 per edge, 475 mm apart. No row is added when the span
                    // leaves no gap.
                    double span = preset.TrimWidthMm - 2 * fin.GrommetInsetMm;
                    int segs = (int)Math.Ceiling(span / Math.Max(20, fin.GrommetSpacingMm) - 1e-9);
                    if (segs > 0) Row("", $"along the width: {segs + 1} per edge, {span / segs:0.#} mm apart");
                }
                if (fin.GrommetLeft || fin.GrommetRight)
                {
                    // The same per-edge figures for the left and right edges, based on the trim
                    // height.
                    double span = preset.TrimHeightMm - 2 * fin.GrommetInsetMm;
                    int segs = (int)Math.Ceiling(span / Math.Max(20, fin.GrommetSpacingMm) - 1e-9);
                    if (segs > 0) Row("", $"along the height: {segs + 1} per edge, {span / segs:0.#} mm apart");
                }
            }
            else Row("Grommets", "none");
            Row("Panels", layout.Count > 1
                ? $"{layout.Count}  ({layout.Cols} across × {layout.Rows} down), " +
                  $"each {layout.Cells[0].W:0.#} × {layout.Cells[0].H:0.#} mm, " +
                  $"overlap {layout.OverlapMm:0.#} mm   (joins dashed red, numbered in reading order)"
                : "1 (fits the printer without splitting)");
            // The Axis warning, when there is one, gets its own row.
            if (layout.Warning.Length > 0) Row("Note", layout.Warning);

            // The footer sits 34 pt above the bottom of the page.
            g.DrawString("Check measurements against the finished product before production. " +
                         "Grommet and hem positions are guides, not a manufacturing drawing.",
                         small, faint, new XPoint(m, PH - m + 6), XStringFormats.TopLeft);
            pdf.Save(outPath);
        }

        /// <summary>
        /// True only when neither pocket has a positive depth.
        /// </summary>
        private static bool NoPockets(FinishingOptions f) =>
            f.PocketTopMm <= 0 && f.PocketBottomMm <= 0;

        /// <summary>
        /// Names the enabled sides in top, bottom, left, right order and returns an empty string
        /// when none is enabled.
        /// </summary>
        private static string Sides(bool a, bool b, bool c, bool d)
        {
            return string.Join(", ", new[]
            {
                a ? "top" : null, b ? "bottom" : null, c ? "left" : null, d ? "right" : null
            }.Where(s => s != null));
        }

        /// <summary>
        /// Returns the panel count and panel size for one axis. With no limit (max zero or less),
        /// or an extent within 0.01 mm of the limit, the axis stays one full-size panel. Otherwise
        /// n panels of size s overlapping by overlap must cover total, so n·s − (n − 1)·overlap =
        /// total with s ≤ max, which gives n = ceil((total − overlap)/(max − overlap)).
        /// </summary>
        private static (int Count, double Size) Axis(double total, double max, double overlap, ref string warn)
        {
            if (max <= 0 || total <= max + 0.01) return (1, total);
            // If the limit is at most 1 mm above the overlap, each panel would advance 1 mm or
            // less, so the axis stays whole and a warning is set.
            if (max <= overlap + 1)
            {
                warn = $"The panel limit ({max:0.#} mm) is not larger than the overlap " +
                       $"({overlap:0.#} mm), so the product cannot be split.";
                return (1, total);
            }
            // Example: total 2580, max 1300 and overlap 20 give exactly 2, which the small
            // subtraction stops from rounding up to 3 on floating-point noise.
            int n = (int)Math.Ceiling((total - overlap) / (max - overlap) - 1e-9);
            // Sharing the extent evenly makes every panel the same size and no larger than max;
            // the size is rounded to 0.01 mm.
            double size = (total + (n - 1) * overlap) / n;
            return (n, Math.Round(size, 2));
        }

        /// <summary>
        /// Draws a line from (x0, y0) to (x1, y1) in millimetres and centres the label beyond the
        /// far end by 55% of the line's length. Example: a top tick from slug − 1 to slug − 5 puts
        /// its label at slug − 7.2.
        /// </summary>
        private static void Tick(double x0, double y0, double x1, double y1, string label,
                                 XGraphics g, XFont font, XBrush brush, XPen pen)
        {
            g.DrawLine(pen, Pt(x0), Pt(y0), Pt(x1), Pt(y1));
            g.DrawString(label, font, brush,
                         new XPoint(Pt(x1 + (x1 - x0) * 0.55), Pt(y1 + (y1 - y0) * 0.55)),
                         XStringFormats.Center);
        }

        /// <summary>
        /// Draws a vertical stub at xMm from the panel's left edge, running 1 to 5 mm above the
        /// panel when top is set and below it otherwise.
        /// </summary>
        private static void Overlap(double xMm, string text, bool top, TileCell c, double slug, XPen pen, XGraphics g)
        {
            // A short stub outside the panel edge so the overlap is findable when several
            // panels are spread out.
            double y0 = top ? slug - 1 : slug + c.H + 1;
            double y1 = top ? slug - 5 : slug + c.H + 5;
            g.DrawLine(pen, Pt(slug + xMm), Pt(y0), Pt(slug + xMm), Pt(y1));
        }

        /// <summary>
        /// The horizontal counterpart: a stub at yMm down from the panel's top, 1 to 5 mm to the
        /// left of the panel or to its right.
        /// </summary>
        private static void OverlapH(double yMm, bool left, TileCell c, double slug, XPen pen, XGraphics g)
        {
            double x0 = left ? slug - 1 : slug + c.W + 1;
            double x1 = left ? slug - 5 : slug + c.W + 5;
            g.DrawLine(pen, Pt(x0), Pt(slug + yMm), Pt(x1), Pt(slug + yMm));
        }

        /// <summary>
        /// Rebuilds the 1-based panel number from row and column in Layout's row-major order; with
        /// 3 columns, row 1 column 0 gives 4.
        /// </summary>
        private static int PanelIndex(TileLayout l, int r, int c) => r * l.Cols + c + 1;

        /// <summary>
        /// Every drawing coordinate in the panel pages passes through here on its way from
        /// millimetres to points.
        /// </summary>
        internal static double Pt(double mm) => mm * PointsPerMm;
    }
}
