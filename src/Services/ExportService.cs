using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ImageMagick;
using ImageMagick.Drawing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using ArtworkFixPro.Models;

namespace ArtworkFixPro.Services;

public static class ExportService
{
    // Registration colour (100% on every plate) used for the slug text and the guide marks.
    private static XColor Registration => XColor.FromCmyk(1, 1, 1, 1);

    // Guide mark geometry: a 4 mm line that starts 1.5 mm clear of the bleed edge.
    public const double CropMarkSpaceMm = 8;
    public const double CropMarkLenMm = 4;
    public const double CropMarkGapMm = 1.5;

    // ---------------------------------------------------------------- PDF (print-ready)

    public static PdfExportResult ExportPdf(ArtworkDocument doc, ProductPreset preset, string path,
        bool cropMarks, bool proof, bool trialWatermark)
        => ExportPdf(doc, preset, path, new PdfExportOptions { CropMarks = cropMarks, Proof = proof, TrialWatermark = trialWatermark });

    public static PdfExportResult ExportPdf(ArtworkDocument doc, ProductPreset preset, string path, PdfExportOptions o)
    {
        WindowsFontResolver.Register();
        var result = new PdfExportResult();
        // A proof is never written to an exchange standard.
        PdfStandard std = o.Proof ? PdfStandard.None : o.Standard;
        // A standard file needs a CMYK output intent, so any other output colour becomes SWOP.
        OutputColor color = std != PdfStandard.None && o.Color != OutputColor.CmykSwop && o.Color != OutputColor.CmykFogra
            ? OutputColor.CmykSwop
            : o.Color;

        double slug = o.SlugMm;
        CutPath? cutPath = null;
        if (o.Cut is not null && !o.Proof)
        {
            try
            {
                cutPath = BuildCutPathMm(doc, preset, o.Cut);
                if (!cutPath.IsEmpty)
                {
                    (double x1, double y1, double x2, double y2) = cutPath.Bounds();
                    // How far the cut line runs outside the bleed box on its worst side, in mm.
                    // Negative x1 or y1 means it crosses the left or top edge. For example, with a
                    // 216 mm bleed box and x2 = 219, over = 3.
                    double over = Math.Max(Math.Max(-x1, -y1), Math.Max(x2 - preset.BleedBoxWidthMm, y2 - preset.BleedBoxHeightMm));
                    // The 2 mm is clearance between the cut line and the page edge. With over = 3
                    // and a 3 mm slug, 3 + 2 > 3, so the slug grows.
                    if (over + 2 > slug)
                    {
                        // The slug is rounded up to whole millimetres, so over = 3.2 gives a 6 mm
                        // slug on every side, not only the side that overflows.
                        slug = Math.Ceiling(over + 2);
                        result.Notes.Add($"The page was made {slug - o.SlugMm:0.#} mm wider on each side because the cut line runs outside the bleed edge.");
                    }
                }
            }
            catch
            {
                // A failed trace leaves no path, so AddCutLine later reports that the cut line
                // could not be traced instead of failing the export.
                cutPath = null;
            }
        }
        // The page is the bleed box plus the slug on both sides. All later mark and box positions
        // assume this layout.
        double pageW = preset.BleedBoxWidthMm + 2 * slug;
        double pageH = preset.BleedBoxHeightMm + 2 * slug;

        using var pdf = new PdfDocument();
        pdf.Options.ColorMode = PdfColorMode.Cmyk;
        // Streams are written uncompressed here. Streams compressed elsewhere are checked again
        // after the save.
        pdf.Options.NoCompression = true;
        pdf.Options.CompressContentStreams = false;
        pdf.Info.Title = Path.GetFileNameWithoutExtension(doc.SourcePath) + " – " + preset.Name;
        pdf.Info.Creator = "MIMEZA ArtworkFix Pro";
        pdf.Info.Subject = o.Proof ? "Client proof" : "Print-ready file";

        PdfPage page = pdf.AddPage();
        page.Width = XUnit.FromMillimeter(pageW);
        page.Height = XUnit.FromMillimeter(pageH);

        // Page now extends into the slug: origin and sizes the printer sees.
        double originX = XUnit.FromMillimeter(slug).Point, originY = XUnit.FromMillimeter(slug).Point;
        // All sizes are converted to points because PDFsharp and the page boxes work in points (72
        // per inch).
        double bleedW = XUnit.FromMillimeter(preset.BleedBoxWidthMm).Point, bleedH = XUnit.FromMillimeter(preset.BleedBoxHeightMm).Point;
        double pageHPt = page.Height.Point;
        double bmX = XUnit.FromMillimeter(preset.BleedMm).Point, bmY = XUnit.FromMillimeter(preset.BleedMm).Point;
        double trimW = XUnit.FromMillimeter(preset.TrimWidthMm).Point, trimH = XUnit.FromMillimeter(preset.TrimHeightMm).Point;
        // CropBox = full page with slug; BleedBox = trim + bleed; TrimBox = final cut size.
        page.BleedBox = new PdfRectangle(
            new XPoint(originX, pageHPt - originY - bleedH),
            new XPoint(originX + bleedW, pageHPt - originY));
        // PDF boxes are y-up, so the bottom edge is the page height minus the top origin, the
        // bleed and the trim height. The trim box sits inside the bleed box by the bleed on every
        // side.
        page.TrimBox = new PdfRectangle(
            new XPoint(originX + bmX, pageHPt - originY - bmY - trimH),
            new XPoint(originX + bmX + trimW, pageHPt - originY - bmY));

        // Artwork that came from a PDF page is placed as live vector when that is wanted.
        bool vector = o.PreserveVector && doc.Vector is not null && File.Exists(doc.Vector.PdfPath);
        VectorLayer? prepared = null;
        string? preparedPath = null;
        // Any exchange standard is set, not only one kind of standard.
        bool isStandard = std != PdfStandard.None;
        bool deviceCmyk = color == OutputColor.CmykFogra || color == OutputColor.CmykSwop;
        var prepOptions = new VectorPrepOptions
        {
            // A CMYK output gets its RGB content converted as well.
            ConvertRgb = o.PrepConvertRgb || deviceCmyk,
            ConvertSpot = o.PrepConvertSpot,
            InkLimit = o.PrepInkLimit,
            RichBlack = o.PrepRichBlack,
            // A standard file must carry every font the page uses.
            EmbedFonts = o.PrepEmbedFonts || isStandard,
            OverprintBlack = o.PrepOverprintBlack,
            FixWhiteOverprint = o.PrepFixWhiteOverprint,
            // Every value this changes belongs to the profile, so the two must agree.
            Profile = color == OutputColor.CmykFogra ? OutputColor.CmykFogra : OutputColor.CmykSwop,
        };
        // Trapping works in CMYK, so it only runs for a CMYK output.
        bool willTrap = o.PrepTrap && deviceCmyk;
        // Preparation and trapping are skipped for proofs and for raster artwork. They only happen
        // when at least one step has something to do.
        if (vector && (prepOptions.Any || willTrap) && !o.Proof)
        {
            try
            {
                Directory.CreateDirectory(SettingsService.TempDir);
                // Work starts from the unprepared original when there is one, so repeated exports
                // do not prepare an already prepared file again.
                VectorLayer basis = doc.OriginalVector ?? doc.Vector!;
                string src = basis.PdfPath;
                int srcPage = basis.PageIndex;

                if (prepOptions.Any)
                {
                    // A random short name keeps temp files from different exports from overwriting
                    // each other.
                    preparedPath = Path.Combine(SettingsService.TempDir, "prep-" + Guid.NewGuid().ToString("N")[..10] + ".pdf");
                    VectorPrepReport report = VectorPrep.Prepare(src, srcPage, prepOptions, preparedPath);
                    src = preparedPath;
                    // The prepared file holds only the chosen page, so the index becomes 0.
                    srcPage = 0;
                    if (report.Changed)
                    {
                        result.Notes.Add($"PDF artwork prepared: {report.Summary()}.");
                    }
                    foreach (string skipped in report.Unconverted)
                    {
                        result.Notes.Add($"Not changed: {skipped}.");
                    }
                }

                if (willTrap)
                {
                    // Trapping runs on the prepared file when there is one.
                    string trapped = Path.Combine(SettingsService.TempDir, "trap-" + Guid.NewGuid().ToString("N")[..10] + ".pdf");
                    // 0.25 is the trap width passed to the trapper.
                    TrapReport trap = PdfTrap.Apply(src, srcPage, 0.25, trapped);
                    if (trap.Changed)
                    {
                        // Only one temp file is tracked. Once the trapped file replaces the
                        // prepared one, the prepared one is deleted here.
                        if (preparedPath is not null)
                        {
                            try { File.Delete(preparedPath); } catch { }
                        }
                        preparedPath = trapped;
                        src = trapped;
                        srcPage = 0;
                        foreach (string note in trap.Notes)
                        {
                            result.Notes.Add(note);
                        }
                    }
                    else
                    {
                        // The unused trapped output is discarded, and the source stays as it was.
                        try { File.Delete(trapped); } catch { }
                        result.Notes.Add("Trapping: no lighter shape touches a darker one of a different ink mix, so nothing needed a trap.");
                    }
                }

                // If neither step produced a new file, src is still the source path and no
                // prepared layer is made.
                prepared = src == basis.PdfPath ? null : doc.Vector!.WithPdfPath(src, 0);
            }
            catch (Exception ex)
            {
                // Any failure in preparation falls back to the supplied page, and its temp file is
                // removed.
                result.Notes.Add($"The PDF page could not be prepared ({ex.GetType().Name}), so it was used as supplied.");
                if (preparedPath is not null)
                {
                    try { File.Delete(preparedPath); } catch { }
                    preparedPath = null;
                }
                prepared = null;
            }
        }

        VectorLayer? vectorLayer = prepared ?? doc.Vector;

        // When a standard cannot be met with the page as live vector, the file is produced
        // as a picture instead, unless the options ask for the export to fail.
        if (vector && isStandard)
        {
            // The standard is checked against the page that will really be placed, which may be
            // the prepared one.
            List<PdfXIssue> pre = PdfXChecker.CheckSourcePage(vectorLayer!.PdfPath, vectorLayer.PageIndex, std);
            if (pre.Count > 0)
            {
                // Without permission to flatten, the export stops here, before any file is
                // written, and the prepared temp file is removed.
                if (!o.PdfXFlattenIfNeeded)
                {
                    if (preparedPath is not null) { try { File.Delete(preparedPath); } catch { } }
                    throw new PdfXException(
                        PdfXChecker.Name(std) + " is not possible with this artwork as live vector: " +
                        string.Join(" ", pre.Select(p => p.Message)), pre);
                }
                // From here on the page goes out as a picture. This flag also decides later
                // whether streams are checked after the save.
                vector = false;
                result.Notes.Add("Exported as a picture so the file can be " + PdfXChecker.Name(std) + ": " +
                                 string.Join(" ", pre.Select(p => p.Message)));
            }
        }

        VectorLayer? vectorForPage = vector ? vectorLayer : null;
        (double x, double y, double w, double h) = PreflightService.PlacementMm(doc, preset, false);
        MagickImage? windows = null;
        // Windows with an inner bleed change the picture itself. That is not possible when the
        // page stays live vector.
        if (o.Cut is { Shape: CutShape.Windows, InnerBleedMm: > 0 } && !o.Proof)
        {
            if (vectorForPage is not null)
            {
                result.Notes.Add("Artwork was not carried into the windows: that needs picture artwork, and this PDF page is kept as live vector. Export it as a picture to add the inner bleed.");
            }
            else
            {
                // The bleed pushed into the windows includes any positive cut offset. For example,
                // 3 mm + 1 mm = 4 mm, and with 3000 px over 100 mm (30 px/mm) that is 120 px.
                double b = o.Cut.InnerBleedMm + Math.Max(0, o.Cut.OffsetMm);
                double artworkPxMm = doc.Working.Width / w;
                windows = CutContour.ExtendIntoWindows(doc.Working, b * artworkPxMm, o.Cut.Tolerance, out string windowNote);
                result.Notes.Add(windows is not null ? "Inner bleed: " + windowNote : "No inner bleed was added: " + windowNote);
            }
        }

        Raster raster;
        try
        {
            // The extended image is disposed in the finally block, once the raster bytes exist or
            // the conversion throws.
            raster = PrepareRaster(windows ?? doc.Working, color, backgroundOnly: vectorForPage is not null, result);
        }
        finally
        {
            windows?.Dispose();
        }

        double ax = originX + XUnit.FromMillimeter(x).Point;
        double ay = originY + XUnit.FromMillimeter(y).Point;
        double aw = XUnit.FromMillimeter(w).Point, ah = XUnit.FromMillimeter(h).Point;
        // Where the live vector has a clip, the raster under it is kept out of that
        // area so the two do not overlap.
        XRect? knockout = null;
        // Points per artwork pixel, used to map the vector clip and transform into page points.
        double scaleX = aw / doc.Working.Width, scaleY = ah / doc.Working.Height;
        // A clip with zero width or height gives no knockout.
        if (vectorForPage is not null && vectorForPage.ClipW > 0 && vectorForPage.ClipH > 0)
        {
            knockout = new XRect(ax + vectorForPage.ClipX * scaleX, ay + vectorForPage.ClipY * scaleY,
                vectorForPage.ClipW * scaleX, vectorForPage.ClipH * scaleY);
        }

        if (raster.Cmyk)
        {
            // The CMYK image is added before XGraphics opens the page, so its content comes first
            // and lies under everything drawn afterwards.
            AddCmykJpeg(pdf, page, "AfxRaster", raster.Jpeg, raster.PixelW, raster.PixelH, ax, ay, aw, ah, knockout);
        }
        using (XGraphics g = XGraphics.FromPdfPage(page))
        {
            if (!raster.Cmyk)
            {
                using var ms = new MemoryStream(raster.Jpeg);
                using var img = XImage.FromStream(ms);
                XGraphicsState gs = g.Save();
                if (knockout.HasValue)
                {
                    // With alternate (even-odd) filling, the page rectangle plus the knockout
                    // rectangle leaves the knockout as a hole in the clip.
                    var cutout = new XGraphicsPath { FillMode = XFillMode.Alternate };
                    cutout.AddRectangle(new XRect(0, 0, page.Width.Point, page.Height.Point));
                    cutout.AddRectangle(knockout.Value);
                    g.IntersectClip(cutout);
                }
                g.DrawImage(img, ax, ay, aw, ah);
                g.Restore(gs);
            }
            if (vectorForPage is not null)
            {
                try
                {
                    // If PDFsharp cannot place the page as a form, the page is still
                    // delivered (as a picture of it) instead of failing the job.
                    DrawVector(g, vectorForPage, ax, ay, scaleX, scaleY);
                    result.UsedVector = true;
                    result.Notes.Add("PDF artwork kept as live vector (text, shapes and spot colours unchanged).");
                }
                catch (Exception ex)
                {
                    result.Notes.Add($"The original PDF page could not be placed as vector ({ex.GetType().Name}); a picture of it was used instead.");
                    // The raster was kept out of the clip, so it is drawn again in full: an RGB one
                    // here, a CMYK one as a stream of its own, moved under everything drawn here.
                    if (!raster.Cmyk)
                    {
                        using var ms = new MemoryStream(raster.Jpeg);
                        using var img = XImage.FromStream(ms);
                        g.DrawImage(img, ax, ay, aw, ah);
                    }
                    else if (knockout.HasValue)
                    {
                        AddCmykJpeg(pdf, page, "AfxRaster", raster.Jpeg, raster.PixelW, raster.PixelH, ax, ay, aw, ah, null);
                        PdfArray.ArrayElements streams = page.Contents.Elements;
                        streams.Insert(0, streams[^1]);
                        streams.RemoveAt(streams.Count - 1);
                    }
                }
            }

            if (o.CropMarks)
            {
                // Marks are drawn after the artwork, so they are never covered by it.
                DrawCropMarks(g, preset, slug);
            }

            if (o.RegistrationMarks)
            {
                DrawRegistrationMarks(g, page, slug, preset);
            }

            if (o.ColorBars)
            {
                DrawColorBars(g, page, slug, preset);
            }

            if (o.PageInfo)
            {
                DrawPageInfo(g, doc, preset, o, slug, result);
            }

            if (o.Proof || o.TrialWatermark)
            {
                // A standard file is CMYK, so the marks are drawn in a CMYK tint for it.
                DrawWatermark(g, page, o.TrialWatermark ? "TRIAL – NOT FOR PRODUCTION" : "PROOF", opaqueCmyk: isStandard);
            }
            if (o.Proof)
            {
                // The stamp uses local time.
                string stamp = $"MIMEZA ArtworkFix Pro — client proof — {preset.Name} {preset.SizeLabel} — bleed {preset.BleedMm:0.##} mm — {DateTime.Now:yyyy-MM-dd HH:mm}";
                DrawMarkText(g, stamp, 8, XBrushes.Gray, new XPoint(originX, page.Height.Point - 14), XStringFormats.TopLeft);
            }
        }

        if (o.Cut is not null && !o.Proof)
        {
            // The cut line is added after the graphics are closed, so its content stream is the
            // last one and sits on top.
            AddCutLine(pdf, page, preset, originX, originY, o.Cut, cutPath, result);
        }

        // The output intent and metadata are written before the save; the XMP packet
        // and the document ID are rewritten in place after it.
        string? xmpId = null, docId = null;
        // Metadata must be in the document before the save. Its object number and reserved length
        // are used afterwards.
        if (std != PdfStandard.None)
        {
            (xmpId, docId) = MakePdfX(pdf, std, color, doc, preset);
        }

        pdf.Save(path);
        // The check covers files with placed vector pages, whose streams come from other files,
        // and every standard file, which carries a compressed profile.
        if ((vector && result.UsedVector) || std != PdfStandard.None)
        {
            // This step may save the file again, so it must run before the in-place byte edits
            // below.
            RepairFlateStreams(path);
        }
        // Standards that forbid transparency get any page transparency group blanked out.
        if (PdfStandards.ForbidsTransparency(std))
        {
            // Blanking keeps the file length unchanged, so the metadata rewrite that follows still
            // finds valid offsets.
            BlankPageGroups(path);
        }
        if (xmpId is not null && docId is not null)
        {
            // This runs last because it writes final bytes into the saved file.
            WriteFinalMetadata(path, xmpId, docId);
        }
        result.Standard = std;
        if (std != PdfStandard.None)
        {
            // The check reads the file as written, after all the in-place edits.
            List<PdfXIssue> check = PdfXChecker.CheckOutput(path, std);
            if (check.Count > 0)
            {
                // A file that does not pass is not left behind under its real name.
                // It is removed; when the environment asks to keep it, it is renamed
                // rather than delivered.
                if (Environment.GetEnvironmentVariable("AFP_KEEP_REJECTED") == "1")
                {
                    // The rejected file keeps the ".rejected" suffix and overwrites an earlier
                    // rejected one.
                    try { File.Move(path, path + ".rejected", overwrite: true); }
                    catch { }
                }
                else
                {
                    try { File.Delete(path); } catch { }
                }
                if (preparedPath is not null) { try { File.Delete(preparedPath); } catch { } }
                throw new PdfXException(
                    "The file could not be made " + PdfXChecker.Name(std) + ": " +
                    string.Join(" ", check.Select(p => p.Message)), check);
            }
            // The note is only added when the output check found nothing.
            result.Notes.Add("Written as " + PdfXChecker.Name(std) + " with a " +
                             (color == OutputColor.CmykFogra ? "Coated FOGRA39" : "US Web Coated (SWOP)")
                             + " output intent. Checked by ArtworkFix Pro's own preflight; "
                             + "confirm with your printer's tool before relying on it.");
        }
        if (preparedPath is not null)
        {
            // The temp file is removed on success here, and before a failed check throws above.
            try { File.Delete(preparedPath); } catch { }
        }
        return result;
    }

    // Where the artwork is placed on the print page (inside the bleed), in millimetres
    // from the origin printed on the page. Mapping cut lines into the page uses the
    // same placement so the two stay aligned.
    public static (double x, double y, double w, double h) ArtworkPlacementMm(ArtworkDocument doc, ProductPreset preset)
        => PreflightService.PlacementMm(doc, preset, false);

    // The cut path in millimetres from the origin of the printed page. This is the same
    // geometry the exported PDF uses, so the path returned by the editor lines up with
    // what the printer receives.
    public static CutPath BuildCutPathMm(ArtworkDocument doc, ProductPreset preset, CutOptions cut)
    {
        (double px, double py, double pw, _) = ArtworkPlacementMm(doc, preset);
        // Artwork pixels per millimetre of placed width. For example, 3000 px over 100 mm gives
        // 30.
        double pxPerMm = doc.Working.Width / pw;
        CutPath path = CutContour.Build(doc.Working, pxPerMm, cut)
            .Mapped((x, y) => (px + x / pxPerMm, py + y / pxPerMm));
        // With windows cut out, the outside is cut at the trim line as well.
        if (cut.Shape == CutShape.Windows && cut.AlsoTrim && !path.IsEmpty)
        {
            // The trim rectangle is given in bleed-box millimetres, inset by the bleed on each
            // side.
            CutContour.AddShape(path, CutShape.Rectangle,
                preset.BleedMm, preset.BleedMm,
                preset.BleedMm + preset.TrimWidthMm, preset.BleedMm + preset.TrimHeightMm, 0);
            path.Note += " The outside edge is cut at the trim line.";
        }
        return path;
    }

    // PDF name syntax: any character outside printable ASCII, or one that delimits names,
    // is written as #XX; characters above 0xFF become '_'.
    private static string SpotNameForPdf(string name)
    {
        var sb = new StringBuilder();
        string n = name.Trim();
        foreach (char ch in n)
        {
            // Only printable ASCII that does not delimit PDF names is kept as it is.
            bool safe = ch >= 0x21 && ch <= 0x7e
                && ch is not '#' and not '/' and not '(' and not ')' and not '<' and not '>'
                         and not '[' and not ']' and not '{' and not '}' and not '%';
            if (safe)
            {
                sb.Append(ch);
            }
            else
            {
                // A space becomes "#20". A character above 0xFF writes the code of '_' and so
                // becomes "#5F".
                sb.Append('#').Append(((int)ch <= 0xff ? (int)ch : '_').ToString("X2"));
            }
        }
        // A name that is empty after trimming falls back to CutContour.
        return sb.Length == 0 ? "CutContour" : sb.ToString();
    }

    // Adds the cut path to the already built print page as a content layer drawn after
    // (on top of) the artwork, inside /Separation CS 1 SCN with overprint set.
    private static void AddCutLine(PdfDocument pdf, PdfPage page, ProductPreset preset, double originX, double originY,
        CutOptions cut, CutPath? path, PdfExportResult result)
    {
        try
        {
            // A null path means tracing threw. An empty path carries its own reason in its note.
            if (path is null || path.IsEmpty)
            {
                result.Notes.Add("No cut line was added: " + (path?.Note ?? "it could not be traced."));
                return;
            }

            // 72 points per inch over 25.4 mm per inch, so 10 mm is about 28.35 pt.
            const double ptPerMm = 72d / 25.4d;
            double pageH = page.Height.Point;
            // Flip from the y-down layout coordinates to PDF's y-up points.
            string stroke = path.ToPdfOps((x, y) => (originX + x * ptPerMm, pageH - (originY + y * ptPerMm)));

            // A Separation named after the cut ink.
            string spot = SpotNameForPdf(cut.SpotName);

            // Existing resource and colour space dictionaries are reused, so resources already on
            // the page stay.
            PdfDictionary? resources = page.Elements.GetDictionary("/Resources");
            if (resources is null)
            {
                resources = new PdfDictionary(pdf);
                page.Elements["/Resources"] = resources;
            }

            PdfDictionary? colorSpaces = resources.Elements.GetDictionary("/ColorSpace");
            if (colorSpaces is null)
            {
                colorSpaces = new PdfDictionary(pdf);
                resources.Elements["/ColorSpace"] = colorSpaces;
            }
            // A type 2 function with N = 1 is linear: tint t maps to C0 + t·(C1 − C0) in CMYK.
            PdfDictionary tint = new(pdf);
            tint.Elements["/FunctionType"] = new PdfInteger(2);
            tint.Elements["/Domain"] = new PdfArray(pdf, new PdfInteger(0), new PdfInteger(1));
            tint.Elements["/C0"] = new PdfArray(pdf, new PdfInteger(0), new PdfInteger(0), new PdfInteger(0), new PdfInteger(0));
            tint.Elements["/C1"] = new PdfArray(pdf, new PdfInteger(0), new PdfInteger(1), new PdfInteger(0), new PdfInteger(0));
            tint.Elements["/N"] = new PdfInteger(1);
            // Tint 1 shows as 100% magenta where the spot ink is not separated.
            colorSpaces.Elements["/AfxCut"] = new PdfArray(pdf, new PdfName("/Separation"), new PdfName("/" + spot), new PdfName("/DeviceCMYK"), tint);

            PdfDictionary? extGStates = resources.Elements.GetDictionary("/ExtGState");
            if (extGStates is null)
            {
                extGStates = new PdfDictionary(pdf);
                resources.Elements["/ExtGState"] = extGStates;
            }
            PdfDictionary gs = new(pdf);
            gs.Elements["/Type"] = new PdfName("/ExtGState");
            gs.Elements["/OP"] = new PdfBoolean(true);    // overprint (stroke)
            gs.Elements["/op"] = new PdfBoolean(true);    // overprint (fill)
            // In overprint mode 1, zero CMYK components leave the inks below unchanged.
            gs.Elements["/OPM"] = new PdfInteger(1);      // nonzero overprint mode
            extGStates.Elements["/AfxCutGS"] = gs;

            // The line width never goes below 0.05 pt. Round joins and caps (1 j 1 J) close the
            // corners of the path.
            string ops = "q /AfxCutGS gs /AfxCut CS 1 SCN " +
                         Math.Max(0.05, cut.LineWidthPt).ToString("0.###", CultureInfo.InvariantCulture) + " w 1 j 1 J\n" +
                         stroke + "S\nQ\n";

            var cutStream = new PdfDictionary(pdf);
            // The stream is registered as an indirect object because the page Contents array holds
            // references.
            pdf.Internals.AddObject(cutStream);
            cutStream.CreateStream(Encoding.Latin1.GetBytes(ops));
            page.Contents.Elements.Add(cutStream.Reference);

            result.Notes.Add($"Cut line added as the spot colour \"{cut.SpotName}\" ({path.Loops.Count} path{(path.Loops.Count == 1 ? "" : "s")}, {cut.LineWidthPt:0.##} pt, overprint). {path.Note}");
        }
        catch (Exception ex)
        {
            result.Notes.Add($"The cut line could not be added ({ex.GetType().Name}).");
        }
    }

    // Whether a zlib stream inflates and its trailing Adler-32 matches the inflated bytes.
    private static bool IsValidZlib(byte[] data)
    {
        try
        {
            // A zlib stream needs at least the 2-byte header and the 4-byte Adler-32, so anything
            // shorter fails.
            if (data.Length < 6)
            {
                return false;
            }
            using var inflater = new System.IO.Compression.ZLibStream(new MemoryStream(data), System.IO.Compression.CompressionMode.Decompress);
            using var expanded = new MemoryStream();
            inflater.CopyTo(expanded);
            // 65521 is the Adler-32 modulus. a starts at 1 and b at 0, as the checksum defines.
            const uint M = 65521;
            uint a = 1, b = 0;
            foreach (byte x in expanded.ToArray())
            {
                a = (a + x) % M;
                b = (b + a) % M;
            }
            uint sum = (b << 16) | a;
            // The stored Adler-32 is the last four bytes, big-endian.
            uint stored = ((uint)data[^4] << 24) | ((uint)data[^3] << 16) | ((uint)data[^2] << 8) | data[^1];
            return sum == stored;
        }
        catch
        {
            // A stream that fails to inflate counts as invalid and is rewritten.
            return false;
        }
    }

    // Reopens the saved file and writes every FlateDecode stream whose zlib check
    // fails back uncompressed, so readers that verify the checksum can decode it.
    private static void RepairFlateStreams(string path)
    {
        string temp = path + ".fix";
        try
        {
            using (var doc = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
            {
                int repaired = 0;
                foreach (PdfObject obj in doc.Internals.GetAllObjects())
                {
                    if (obj is PdfDictionary d && d.Stream is not null)
                    {
                        PdfItem filter = d.Elements["/Filter"];
                        // Only a single Flate filter is handled. Filter chains are left as they
                        // are.
                        bool flate = filter is PdfName single && single.Value == "/FlateDecode"
                            || filter is PdfArray arr && arr.Elements.Count == 1 && arr.Elements[0] is PdfName n && n.Value == "/FlateDecode";
                        if (flate && !IsValidZlib(d.Stream.Value))
                        {
                            // The bytes are decoded by PDFsharp before the filter entries are
                            // removed.
                            byte[] plain = d.Stream.UnfilteredValue;
                            d.Elements.Remove("/Filter");
                            d.Elements.Remove("/DecodeParms");
                            d.Stream.Value = plain;
                            repaired++;
                        }
                    }
                }
                doc.Options.NoCompression = true;
                doc.Options.CompressContentStreams = false;
                // The file is saved again only when a stream was rewritten. Otherwise the saved
                // file is left untouched.
                if (repaired > 0)
                {
                    doc.Save(temp);
                }
            }

            if (File.Exists(temp))
            {
                // The original is replaced only after the new file is complete.
                File.Move(temp, path, overwrite: true);
            }
        }
        finally
        {
            // A leftover .fix file is removed even when opening or saving threw.
            try { if (File.Exists(temp)) { File.Delete(temp); } } catch { }
        }
    }

    // Blanks every page transparency group in the saved file with spaces, so the
    // byte offsets in the cross-reference table stay valid.
    private static void BlankPageGroups(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        // Latin-1 maps each byte to one char, so string positions equal byte offsets and the bytes
        // round-trip.
        string s = Encoding.Latin1.GetString(data);
        // Only group dictionaries made solely of /S /Transparency and a device /CS entry are
        // matched. Groups with other keys stay.
        var rx = new System.Text.RegularExpressions.Regex(@"/Group\s*<<(?:\s*/(?:S\s*/Transparency|CS\s*/Device(?:RGB|CMYK|Gray)))+\s*>>");
        string cleaned = rx.Replace(s, m => new string(' ', m.Length));
        // Regex.Replace returns the same string instance when nothing matched, so an unchanged
        // file is not rewritten.
        if (!ReferenceEquals(cleaned, s) && cleaned != s)
        {
            File.WriteAllBytes(path, Encoding.Latin1.GetBytes(cleaned));
        }
    }

    // Writes the version, page groups, info keys, output intent and XMP metadata a
    // standard file needs. Returns the XMP packet and the document ID.
    private static (string Xmp, string DocId) MakePdfX(PdfDocument pdf, PdfStandard std, OutputColor color, ArtworkDocument doc, ProductPreset preset)
    {
        // XML-escapes text for the XMP packet, and null becomes an empty string.
        static string Esc(string? u) => System.Security.SecurityElement.Escape(u) ?? "";

        // One timestamp for the info dictionary and the XMP packet.
        DateTime now = DateTime.Now;

        // The PDF version the standard requires.
        pdf.Version = PdfStandards.Version(std);
        foreach (PdfPage p in pdf.Pages)
        {
            // For these standards any page group is removed. The saved bytes are blanked again
            // later as well.
            if (PdfStandards.ForbidsTransparency(std))
            {
                p.Elements.Remove("/Group");
                continue;
            }
            // Standards that allow transparency get a CMYK page group.
            var group = new PdfDictionary(pdf);
            group.Elements.SetName("/S", "/Transparency");
            group.Elements.SetName("/CS", "/DeviceCMYK");
            p.Elements["/Group"] = group;
        }

        string title = pdf.Info.Title;
        string producer = "MIMEZA ArtworkFix Pro " + App.Version;
        pdf.Info.Elements.SetString("/Producer", producer);
        pdf.Info.CreationDate = now;
        pdf.Info.ModificationDate = now;
        // The file is declared as not trapped.
        pdf.Info.Elements.SetName("/Trapped", "/False");

        // PDF/X version keys in the info dictionary.
        if (PdfStandards.IsX(std) && std != PdfStandard.X6)
        {
            pdf.Info.Elements.SetString("/GTS_PDFXVersion", PdfStandards.Id(std));
            if (std == PdfStandard.X1a)
            {
                pdf.Info.Elements.SetString("/GTS_PDFXConformance", "PDF/X-1a:2001");
            }
        }

        bool fogra = color == OutputColor.CmykFogra;
        // The embedded profile matches the output colour, so it agrees with the intent strings
        // below.
        byte[] icc = ((ImageProfile)(fogra ? ColorProfiles.CoatedFOGRA39 : ColorProfiles.USWebCoatedSWOP)).ToByteArray();
        using var flated = new MemoryStream();
        // The profile is compressed by hand and marked /FlateDecode, because compression is off
        // for the document.
        using (var z = new System.IO.Compression.ZLibStream(flated, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            z.Write(icc, 0, icc.Length);
        }
        var profile = new PdfDictionary(pdf);
        pdf.Internals.AddObject(profile);
        // /N 4 declares a four-channel (CMYK) profile.
        profile.Elements.SetInteger("/N", 4);
        profile.Elements.SetName("/Alternate", "/DeviceCMYK");
        profile.Elements.SetName("/Filter", "/FlateDecode");
        profile.CreateStream(flated.ToArray());

        var intent = new PdfDictionary(pdf);
        pdf.Internals.AddObject(intent);
        intent.Elements.SetName("/Type", "/OutputIntent");
        // The output intent subtype follows the standard.
        intent.Elements.SetName("/S", PdfStandards.IntentSubtype(std));
        intent.Elements.SetString("/OutputConditionIdentifier", fogra ? "FOGRA39" : "CGATS TR 001");
        intent.Elements.SetString("/OutputCondition", fogra ? "Coated FOGRA39 (ISO 12647-2:2004)" : "U.S. Web Coated (SWOP) v2");
        intent.Elements.SetString("/RegistryName", "http://www.color.org");
        intent.Elements.SetString("/Info", fogra ? "Coated FOGRA39 (ISO 12647-2:2004)" : "U.S. Web Coated (SWOP) v2");
        intent.Elements["/DestOutputProfile"] = profile.Reference;
        var intents = new PdfArray(pdf);
        intents.Elements.Add(intent.Reference);
        pdf.Internals.Catalog.Elements["/OutputIntents"] = intents;

        // Both halves of the trailer ID use the same random value.
        var idBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        string docId = Convert.ToHexString(idBytes);
        pdf.Internals.FirstDocumentID = docId;
        pdf.Internals.SecondDocumentID = docId;

        // The XMP date includes the local UTC offset, as XMP requires.
        string xmpDate = new DateTimeOffset(now).ToString("yyyy-MM-ddTHH:mm:sszzz");
        // The xpacket id is the fixed value XMP packets use. The BOM in begin marks the encoding.
        string xmp = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n" +
                "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n" +
                (PdfStandards.IsA(std)
                 ? "<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\" pdfaid:part=\"2\" pdfaid:conformance=\"B\"/>\n"
                 : $"<rdf:Description rdf:about=\"\" xmlns:pdfxid=\"http://www.npes.org/pdfx/ns/id/\" pdfxid:GTS_PDFXVersion=\"{PdfStandards.Id(std)}\"/>\n") +
                $"<rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" xmp:CreateDate=\"{xmpDate}\" xmp:ModifyDate=\"{xmpDate}\" xmp:MetadataDate=\"{xmpDate}\" xmp:CreatorTool=\"MIMEZA ArtworkFix Pro\"/>\n" +
                $"<rdf:Description rdf:about=\"\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\" pdf:Producer=\"{Esc(producer)}\" pdf:Trapped=\"False\"/>\n" +
                $"<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:format>application/pdf</dc:format>" +
                $"<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">{Esc(title)}</rdf:li></rdf:Alt></dc:title>" +
                $"<dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">{Esc(pdf.Info.Subject)}</rdf:li></rdf:Alt></dc:description></rdf:Description>\n" +
                $"<rdf:Description rdf:about=\"\" xmlns:xmpMM=\"http://ns.adobe.com/xap/1.0/mm/\" xmpMM:DocumentID=\"uuid:{Guid.NewGuid()}\" xmpMM:InstanceID=\"uuid:{Guid.NewGuid()}\" xmpMM:RenditionClass=\"default\" xmpMM:VersionID=\"1\"/>\n" +
                "</rdf:RDF></x:xmpmeta>\n<?xpacket end=\"w\"?>";
        var xmpStream = new PdfDictionary(pdf);
        pdf.Internals.AddObject(xmpStream);
        xmpStream.Elements.SetName("/Type", "/Metadata");
        xmpStream.Elements.SetName("/Subtype", "/XML");
        // UTF-8 without a BOM, so the stream bytes begin with the packet header.
        xmpStream.CreateStream(new UTF8Encoding(false).GetBytes(xmp));
        pdf.Internals.Catalog.Elements["/Metadata"] = xmpStream.Reference;

        return (xmp, docId);
    }

    // Overwrites the saved XMP packet in place, padded with spaces to the stream's
    // length so every byte offset in the file stays correct, and sets the trailer /ID.
    private static void WriteFinalMetadata(string path, string xmp, string id)
    {
        byte[] data = File.ReadAllBytes(path);
        string s = Encoding.Latin1.GetString(data);
        // The catalog reference gives the object number of the metadata stream.
        var refMatch = System.Text.RegularExpressions.Regex.Match(s, @"/Metadata (\d+) 0 R");
        if (!refMatch.Success)
        {
            return;
        }
        string objNum = refMatch.Groups[1].Value;
        // The lookbehind stops object 12 from matching inside 112. /Length is the room available
        // for the packet.
        var objMatch = System.Text.RegularExpressions.Regex.Match(s, @"(?<![0-9])" + objNum + @" 0 obj\s*<<[^>]*?/Length (\d+)[^>]*>>\s*stream\r?\n");
        if (!objMatch.Success)
        {
            return;
        }
        int max = int.Parse(objMatch.Groups[1].Value);
        // The stream data starts right after the stream keyword and its line break.
        int contentStart = objMatch.Index + objMatch.Length;
        byte[] xmpBytes = new UTF8Encoding(false).GetBytes(xmp);
        // This is a char index. It is turned into a byte count below because the packet holds
        // non-ASCII characters.
        int end = xmp.LastIndexOf("<?xpacket end", StringComparison.Ordinal);
        int pad = max - xmpBytes.Length;
        // The packet written here can differ from the one saved, for example in date or escaping,
        // so it may be longer than the room saved for it.
        if (pad < 0)
        {
            // When the packet does not fit, optional entries are dropped one at a time.
            string[] shed =
            {
                "<rdf:Description rdf:about=\"\" xmlns:xmpMM=[^\\n]*\\n",
                "<dc:description>.*?</dc:description>",
            };
            foreach (string pattern in shed)
            {
                // Entries are dropped in order, and the loop stops as soon as the packet fits.
                xmp = System.Text.RegularExpressions.Regex.Replace(xmp, pattern, "", System.Text.RegularExpressions.RegexOptions.Singleline);
                xmpBytes = new UTF8Encoding(false).GetBytes(xmp);
                end = xmp.LastIndexOf("<?xpacket end", StringComparison.Ordinal);
                pad = max - xmpBytes.Length;
                if (pad >= 0)
                {
                    break;
                }
            }
        }
        // When the packet still does not fit, the saved packet is left unchanged. Only the ID is
        // set.
        if (pad >= 0 && end > 0)
        {
            // The padding goes before the xpacket end marker, so the marker stays the last thing
            // in the packet.
            int prefix = new UTF8Encoding(false).GetByteCount(xmp[..end]);
            Array.Copy(xmpBytes, 0, data, contentStart, prefix);
            for (int i = 0; i < pad; i++)
            {
                data[contentStart + prefix + i] = (byte)' ';
            }
            Array.Copy(xmpBytes, prefix, data, contentStart + prefix + pad, xmpBytes.Length - prefix);
        }

        string patched = Encoding.Latin1.GetString(data);
        // The last trailer is used, which is the one readers use first.
        int trailerStart = patched.LastIndexOf("trailer", StringComparison.Ordinal);
        string tail = patched[trailerStart..];
        var rx = new System.Text.RegularExpressions.Regex(@"/ID\s*\[\s*<[0-9A-Fa-f]*>\s*<[0-9A-Fa-f]*>\s*\]");
        // Only the first /ID in the trailer is replaced. The hex strings keep their length for a
        // 16-byte ID.
        tail = rx.Replace(tail, "/ID[<" + id + "><" + id + ">]", 1);
        File.WriteAllBytes(path, Encoding.Latin1.GetBytes(patched[..trailerStart] + tail));
    }

    // -------------------------------------------- Raster output (shared: PDF + image files)

    private sealed record Raster(byte[] Jpeg, bool Cmyk, uint PixelW, uint PixelH);

    // Flattens the artwork onto white, converts it to the output colour and returns it
    // as JPEG bytes. Under a live vector the raster is only a backdrop, so it is capped
    // at 150 DPI.
    private static Raster PrepareRaster(MagickImage working, OutputColor color, bool backgroundOnly, PdfExportResult result)
    {
        // The clone leaves the working image unchanged.
        using var img = (MagickImage)working.Clone();
        if (img.HasAlpha)
        {
            img.BackgroundColor = MagickColors.White;
            // Transparent areas become white before alpha is switched off, so JPEG gets no dark
            // edges.
            img.Alpha(AlphaOption.Remove);
            img.Alpha(AlphaOption.Off);
        }
        if (backgroundOnly)
        {
            if (ImageLoader.DpiOf(img) > 150)
            {
                // The scale factor brings the image to 150 DPI. For example, 300 DPI gives f =
                // 0.5, so 4000 px becomes 2000 px.
                double f = 150 / ImageLoader.DpiOf(img);
                img.Resize(new MagickGeometry(
                    (uint)Math.Max(1, Math.Round(img.Width * f)), (uint)Math.Max(1, Math.Round(img.Height * f))) { IgnoreAspectRatio = true });
            }
        }
        string? converted = color == OutputColor.Keep ? null : ColorService.ConvertTo(img, color);
        if (converted is not null)
        {
            result.Notes.Add("Artwork " + converted + ".");
        }

        // A raster that is not CMYK goes out as sRGB, grey ones included.
        bool cmyk = ColorService.IsCmyk(img);
        if (!cmyk)
        {
            ColorService.ToSrgb(img);
        }
        result.ColorUsed = cmyk ? "CMYK" : "RGB";
        // A backdrop under live vector is written at a lower JPEG quality.
        img.Quality = backgroundOnly ? 88u : 95u;
        // PixelW and PixelH are the sizes after any downscaling, and they go into the image
        // dictionary.
        return new Raster(img.ToByteArray(MagickFormat.Jpeg), cmyk, img.Width, img.Height);
    }

    // PDFsharp's XImage treats CMYK, Adobe-flagged JPEGs as inverted ink, so the raster is
    // embedded directly with /DeviceCMYK and an explicit /Decode [1 0 1 0 1 0 1 0]
    // for Adobe polarity.
    private static void AddCmykJpeg(PdfDocument pdf, PdfPage page, string name, byte[] jpg, uint pixelW, uint pixelH,
        double x, double y, double w, double h, XRect? knockout)
    {
        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        var img = new PdfDictionary(pdf);
        pdf.Internals.AddObject(img);
        img.Elements.SetName("/Type", "/XObject");
        img.Elements.SetName("/Subtype", "/Image");
        // The width and height must match the JPEG's own pixel size for DCTDecode to read it.
        img.Elements.SetInteger("/Width", (int)pixelW);
        img.Elements.SetInteger("/Height", (int)pixelH);
        img.Elements.SetInteger("/BitsPerComponent", 8);
        img.Elements.SetName("/ColorSpace", "/DeviceCMYK");
        img.Elements.SetName("/Filter", "/DCTDecode");
        // An Adobe CMYK JPEG is stored inverted; /Decode inverts it back.
        var decode = new PdfArray(pdf);
        // This writes [1 0 1 0 1 0 1 0], one inverted range per ink.
        for (int i = 0; i < 4; i++)
        {
            decode.Elements.Add(new PdfInteger(1));
            decode.Elements.Add(new PdfInteger(0));
        }
        img.Elements["/Decode"] = decode;
        img.CreateStream(jpg);

        PdfResources res = page.Resources;
        PdfDictionary? xobjs = res.Elements.GetDictionary("/XObject");
        if (xobjs is null)
        {
            xobjs = new PdfDictionary(pdf);
            res.Elements["/XObject"] = xobjs;
        }
        // A second call with the same name replaces the first image entry.
        xobjs.Elements["/" + name] = img.Reference;

        double pageH = page.Height.Point;
        var content = new StringBuilder("q ");
        if (knockout.HasValue)
        {
            // The raster is kept out of the knockout rectangle, so it does not cover
            // the live vector clipped there.
            var k = knockout.GetValueOrDefault();
            // With even-odd clipping (W*), the page rectangle plus the knockout rectangle keep the
            // image out of the knockout. y is flipped to PDF y-up.
            content.Append($"0 0 {F(page.Width.Point)} {F(pageH)} re {F(k.X)} {F(pageH - k.Y - k.Height)} {F(k.Width)} {F(k.Height)} re W* n ");
        }
        // The cm matrix scales the unit image to w×h points at the bottom-left corner (x, page
        // height − y − h).
        content.Append($"{F(w)} 0 0 {F(h)} {F(x)} {F(pageH - y - h)} cm /{name} Do Q ");
        var c = page.Contents.AppendContent();
        // This content stream is appended after the existing page content.
        c.CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
    }

    // Places a PDF page as a live form XObject at (`dx`, `dy`), mapped by the layer's
    // transform and scaled by `sx`, `sy` (points per artwork pixel), clipped to the
    // layer's clip rectangle.
    private static void DrawVector(XGraphics g, VectorLayer v, double dx, double dy, double sx, double sy)
    {
        using var form = XPdfForm.FromFile(v.PdfPath);
        form.PageIndex = v.PageIndex;
        // The layer's transform maps vector page space into layout (y-down) space; the
        // destination scale (sx, sy) then lands it in the artwork's placed rectangle.
        var mapTransform = new XMatrix(v.A * sx, v.B * sy, v.C * sx, v.D * sy, dx + v.E * sx, dy + v.F * sy);
        XGraphicsState state = g.Save();
        // The clip is set before the transform, so it is in page points, not form units.
        g.IntersectClip(new XRect(dx + v.ClipX * sx, dy + v.ClipY * sy, v.ClipW * sx, v.ClipH * sy));
        g.MultiplyTransform(mapTransform, XMatrixOrder.Prepend);
        g.DrawImage(form, new XRect(0, 0, form.PointWidth, form.PointHeight));
        g.Restore(state);
    }

    private static double Pt(double mm) => XUnit.FromMillimeter(mm).Point;

    // Text of the marks and stamps. PDFsharp's platform-neutral build leaves a path made by
    // XGraphicsPath.AddString empty, so the text is drawn with the font, which PDFsharp embeds.
    private static void DrawMarkText(XGraphics g, string text, double sizePt, XBrush brush, XPoint at,
        XStringFormat format, bool bold = false)
        => g.DrawString(text, new XFont("Arial", sizePt, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular), brush, at, format);

    private static void DrawCropMarks(XGraphics g, ProductPreset preset, double marginMm)
    {
        var pen = new XPen(Registration, 0.35);
        // Marks stand outside the bleed box and line up with the trim lines. Each mark is 4 mm
        // long and starts 1.5 mm clear of the bleed edge.
        double left = Pt(marginMm), top = Pt(marginMm);
        double right = Pt(marginMm + preset.BleedBoxWidthMm), bottom = Pt(marginMm + preset.BleedBoxHeightMm);
        double trimLeft = Pt(marginMm + preset.BleedMm), trimTop = Pt(marginMm + preset.BleedMm);
        double trimRight = Pt(marginMm + preset.BleedMm + preset.TrimWidthMm), trimBottom = Pt(marginMm + preset.BleedMm + preset.TrimHeightMm);
        double gap = Pt(CropMarkGapMm), len = Pt(CropMarkLenMm);
        foreach (double y in new[] { trimTop, trimBottom })
        {
            // With a slug smaller than 5.5 mm, the marks run past the page edge and are cut off.
            g.DrawLine(pen, left - gap - len, y, left - gap, y);
            g.DrawLine(pen, right + gap, y, right + gap + len, y);
        }
        foreach (double x in new[] { trimLeft, trimRight })
        {
            g.DrawLine(pen, x, top - gap - len, x, top - gap);
            g.DrawLine(pen, x, bottom + gap, x, bottom + gap + len);
        }
    }

    // Registration marks (a circle with a cross) at the middle of each edge, centred in
    // the slug. They are left out when the slug is too narrow for them.
    private static void DrawRegistrationMarks(XGraphics g, PdfPage page, double marginMm, ProductPreset preset)
    {
        var pen = new XPen(Registration, 0.35);
        double marginPt = Pt(marginMm);
        // The radius shrinks with the slug so a mark never reaches the bleed edge.
        double r = Math.Min(Pt(2.2), marginPt / 2 - Pt(1));
        // A slug of 2 mm or less leaves no room, and no marks are drawn.
        if (r <= 0)
        {
            return;
        }
        double midX = marginPt + Pt(preset.BleedBoxWidthMm) / 2;
        double midY = marginPt + Pt(preset.BleedBoxHeightMm) / 2;
        double right = page.Width.Point, bottom = page.Height.Point;
        (double x, double y)[] points =
        {
            (midX, marginPt / 2),
            (midX, bottom - marginPt / 2),
            (marginPt / 2, midY),
            (right - marginPt / 2, midY),
        };
        foreach ((double cx, double cy) in points)
        {
            g.DrawEllipse(pen, cx - r, cy - r, 2 * r, 2 * r);
            // The cross arms reach 1.7 times the radius, so they stand out of the circle.
            g.DrawLine(pen, cx - r * 1.7, cy, cx + r * 1.7, cy);
            g.DrawLine(pen, cx, cy - r * 1.7, cx, cy + r * 1.7);
        }
    }

    // Printer's colour bars in the slug below the bleed, along the left half of the page.
    // The row is dropped (rather than cramped) when fewer than four swatches fit.
    private static void DrawColorBars(XGraphics g, PdfPage page, double marginMm, ProductPreset preset)
    {
        double pageLeft = Pt(marginMm), pageTop = pageLeft;
        double bleedWidth = Pt(preset.BleedBoxWidthMm);
        // The row runs from the left bleed edge to 8 mm short of the middle of the bleed box. For
        // example, a 216 mm box gives 100 mm, which holds 25 swatches of 4 mm.
        double barX = pageLeft, barLen = pageLeft + bleedWidth / 2 - Pt(8) - barX;
        double swatch = Pt(4);
        // Only the first 13 colours exist, so extra room stays empty.
        int n = (int)Math.Floor(barLen / swatch);
        if (n < 4)
        {
            return;
        }
        (double c, double m, double y, double k)[] colours =
        {
            (1, 0, 0, 0), (0, 1, 0, 0), (0, 0, 1, 0), (0, 0, 0, 1),
            (0, 1, 1, 0), (1, 0, 1, 0), (1, 1, 0, 0),
            (0, 0, 0, 0.75), (0, 0, 0, 0.5), (0, 0, 0, 0.25),
            (0.5, 0, 0, 0), (0, 0.5, 0, 0), (0, 0, 0.5, 0),
        };
        // Drawn in the slug below the bleed box, clear of the page edge.
        double pageHeight = page.Height.Point;
        // The row starts below the bleed box, placed in the slug with at least 2 pt clearance.
        double barY = pageHeight - pageTop + Math.Max(Pt(2), (pageTop - Pt(4)) / 2 - Pt(1));
        // The bar height shrinks so it stays 1 pt inside the page's bottom edge.
        double bar = Math.Min(swatch, pageTop - (barY - (pageHeight - pageTop)) - Pt(1));
        for (int i = 0; i < Math.Min(n, colours.Length); i++)
        {
            (double c, double m, double y, double k) = colours[i];
            g.DrawRectangle(new XSolidBrush(XColor.FromCmyk(c, m, y, k)), barX + i * swatch, barY, swatch, bar);
        }
    }

    private static void DrawPageInfo(XGraphics g, ArtworkDocument doc, ProductPreset preset, PdfExportOptions o, double marginMm, PdfExportResult r)
    {
        var font = new XFont("Arial", 6);
        string job = string.IsNullOrWhiteSpace(o.JobName) ? Path.GetFileNameWithoutExtension(doc.SourcePath) : o.JobName;
        var parts = new List<string>
        {
            job,
            $"{preset.Name} {preset.SizeLabel}",
            $"bleed {preset.BleedMm:0.##} mm",
            r.ColorUsed,
            DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            "MIMEZA ArtworkFix Pro",
        };
        double left = Pt(marginMm), top = left;
        // The slug text gets the left half of the bleed box width, less 5 mm.
        double width = Pt(preset.BleedBoxWidthMm) / 2 - Pt(5);
        string text = "";
        // Parts are dropped from the end until the joined text fits. The job name is dropped last.
        while (parts.Count > 0)
        {
            text = string.Join("  |  ", parts);
            if (g.MeasureString(text, font).Width <= width)
            {
                break;
            }
            parts.RemoveAt(parts.Count - 1);
        }
        if (parts.Count == 0)
        {
            // When even the job name alone is too wide, it is cut to its first 14 characters.
            text = job.Length > 14 ? job[..14] : job;
        }
        // The job slug is drawn in registration colour.
        DrawMarkText(g, text, 6, new XSolidBrush(Registration), new XPoint(left, top * 0.4), XStringFormats.TopLeft);
    }

    private static void DrawWatermark(XGraphics g, PdfPage page, string text, bool opaqueCmyk = false)
    {
        // Five rows of the mark along the page diagonal, in a light grey tint
        // (a CMYK tint when the file must be CMYK).
        double cx = page.Width.Point / 2, cy = page.Height.Point / 2;
        // The size is a twelfth of the shorter page side, and never below 18 pt.
        double fontSize = Math.Max(18, Math.Min(page.Width.Point, page.Height.Point) / 12);
        var font = new XFont("Arial", fontSize, XFontStyleEx.Bold);
        var brush = new XSolidBrush(
            opaqueCmyk ? XColor.FromCmyk(0, 0, 0, 0.25) : XColor.FromArgb(70, 128, 128, 128));
        XGraphicsState state = g.Save();
        g.TranslateTransform(cx, cy);
        // The rotation matches the page diagonal, so the text runs from lower left to upper right.
        g.RotateTransform(-Math.Atan2(page.Height.Point, page.Width.Point) * 180.0 / Math.PI);
        for (int row = -2; row <= 2; row++)
        {
            // The five rows are spaced four font heights apart around the centre.
            DrawMarkText(g, text, fontSize, brush, new XPoint(0, row * fontSize * 4), XStringFormats.Center, bold: true);
        }
        g.Restore(state);
    }

    // ------------------------------------------------------------- Image output (non-PDF)

    public static void ExportRaster(ArtworkDocument doc, string path, string format, bool trialWatermark)
        => ExportRaster(doc, path, format, trialWatermark, OutputColor.Keep);

    // Non-PDF formats. JPG and TIFF are flattened onto white and converted to the chosen
    // output colour; PNG is written as sRGB.
    public static void ExportRaster(ArtworkDocument doc, string path, string format, bool trialWatermark, OutputColor color)
    {
        using MagickImage img = (MagickImage)doc.Working.Clone();
        // Only JPG and TIFF are flattened. PNG keeps its transparency.
        if ((format == "jpg" || format == "tiff") && img.HasAlpha)
        {
            img.BackgroundColor = MagickColors.White;
            img.Alpha(AlphaOption.Remove);
            img.Alpha(AlphaOption.Off);
        }
        if (format == "png")
        {
            ColorService.ToSrgb(img);
        }
        else
        {
            // Any format other than png goes through the colour conversion, including unknown
            // names.
            ColorService.ConvertTo(img, color);
        }

        if (trialWatermark)
        {
            StampTrialWatermark(img);
        }

        // An unknown format name is written as PNG, whatever the extension in the path.
        switch (format)
        {
            case "jpg":
                img.Quality = 92u;
                img.Write(path, MagickFormat.Jpeg);
                break;
            case "tiff":
                // TIFF uses LZW, which is lossless.
                img.Settings.Compression = CompressionMethod.LZW;
                img.Write(path, MagickFormat.Tiff);
                break;
            default:
                img.Write(path, MagickFormat.Png);
                break;
        }
    }

    // Centred "TRIAL" text over the output; diagonal lines when the text cannot be drawn.
    private static void StampTrialWatermark(MagickImage img)
    {
        try
        {
            // The text size is a fourteenth of the shorter side, and at least 24.
            double size = Math.Max(24, Math.Min(img.Width, img.Height) / 14.0);
            new Drawables()
                .FontPointSize(size)
                .Font("Arial")
                .FillColor(new MagickColor((byte)128, (byte)128, (byte)128, (byte)90))
                .Gravity(Gravity.Center)
                .Text(0, 0, "TRIAL – MIMEZA ArtworkFix Pro")
                .Draw(img);
        }
        catch
        {
            IDrawables<byte> drawn = new Drawables()
                .StrokeColor(new MagickColor((byte)128, (byte)128, (byte)128, (byte)70))
                .StrokeWidth(3);
            const int repeats = 4;
            for (int row = -repeats; row <= repeats; row++)
            {
                // Each line falls at 45° across the full width. Nine lines are spaced a ninth of
                // the height apart around the centre.
                drawn = drawn.Line(0, img.Height / 2.0 + row * (double)img.Height / 9 - img.Width / 2.0,
                                   img.Width, img.Height / 2.0 + row * (double)img.Height / 9 + img.Width / 2.0);
            }
            drawn.Draw(img);
        }
    }

    // -------------------------------------------------------------- Preflight report (text)

    public static void WritePreflightReport(ArtworkDocument doc, ProductPreset preset, PreflightReport report, string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine("MIMEZA ARTWORKFIX PRO — PREFLIGHT REPORT");
        sb.AppendLine(new string('=', 60));
        sb.AppendLine($"Generated : {DateTime.Now:yyyy-MM-dd HH:mm}");
        // The page number is shown 1-based, and only for documents with more than one page.
        sb.AppendLine($"File      : {doc.SourcePath}" + (doc.PageCount > 1 ? $"   (page {doc.PageIndex + 1} of {doc.PageCount})" : ""));
        // The size on disk is shown in MiB (1024 × 1024 bytes).
        sb.AppendLine($"Format    : {doc.FormatLabel}   Size on disk: {doc.FileSizeBytes / 1024.0 / 1024.0:0.##} MB");
        sb.AppendLine($"Pixels    : {doc.PixelWidth} × {doc.PixelHeight}   DPI: {doc.Dpi:0}   Color: {doc.ColorMode}   Alpha: {(doc.HasTransparency ? "yes" : "no")}   Vector: {(doc.Vector is not null ? "live" : "no")}");
        sb.AppendLine($"Product   : {preset.Name} — trim {preset.SizeLabel}, bleed {preset.BleedMm:0.##} mm, safe {preset.SafeMarginMm:0.##} mm, target {preset.RecommendedDpi} DPI");
        sb.AppendLine();
        sb.AppendLine($"SCORE: {report.Score}/100 — {report.LevelLabel}");
        sb.AppendLine($"Effective resolution at print size: {(doc.Vector is not null ? "n/a (vector)" : $"~{report.EffectiveDpi:0} DPI")}   Bleed detected: {(report.BleedPresent ? "yes" : "no")}");
        sb.AppendLine(new string('-', 60));
        foreach (PreflightIssue issue in report.Issues)
        {
            sb.AppendLine($"[{issue.SeverityLabel}] {issue.Title}");
            sb.AppendLine($"   {issue.Detail}");
            if (!string.IsNullOrEmpty(issue.FixHint))
            {
                sb.AppendLine($"   Fix: {issue.FixHint}");
            }
            sb.AppendLine();
        }
        if (doc.AppliedFixes.Count > 0)
        {
            sb.AppendLine("CHANGES APPLIED IN THIS SESSION");
            sb.AppendLine(new string('-', 60));
            foreach (string f in doc.AppliedFixes)
            {
                sb.AppendLine(" • " + f);
            }
        }
        // The report is written as UTF-8 because it holds non-ASCII characters such as the bullet
        // and dashes.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }
}
