using System.Collections.Generic;
using System.IO;
using ImageMagick;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ArtworkFixPro.Services;

/// <summary>
/// Sizes are in points of the rendered area, after the CropBox is applied, not the full MediaBox.
/// </summary>
public sealed class PdfPageBoxes
{
    public double RenderWpt { get; init; }
    public double RenderHpt { get; init; }
    public (double X, double Y, double W, double H)? Trim { get; init; }
    public (double X, double Y, double W, double H)? Bleed { get; init; }
    public bool HasTrim => Trim.HasValue;
}

public class LoadResult
{
    public MagickImage Image { get; set; }
    public int PageIndex { get; set; }
    public VectorLayer Vector { get; set; }                 // set when a PDF's pages could be read as live vector content
    public PdfPageBoxes Boxes { get; set; }                 // MediaBox/TrimBox/BleedBox expressed in the rendered image's own coordinates (points)
    public string FormatLabel { get; set; } = "";
    public int PageCount { get; set; } = 1;                 // how many pages / layers / frames the file holds
    public bool DensityMissing { get; set; }
    public List<string> Notes { get; } = new();
}

public static class ImageLoader
{
    public static readonly string OpenFilter =
        "All supported artwork|*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.gif;*.webp;*.pdf;*.ai;*.svg;*.psd;*.eps" +
        "|Images (JPG, PNG, TIFF, BMP, WEBP)|*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.gif;*.webp" +
        "|PDF / Illustrator|*.pdf;*.ai|SVG vector|*.svg|Photoshop PSD|*.psd|EPS (needs Ghostscript)|*.eps|All files|*.*";

    /// <summary>
    /// A negative pageIndex is raised to 0 here. Page numbers past the end are clamped later by
    /// each format's loader.
    /// </summary>
    public static LoadResult Load(string path, int pageIndex = 0, int pdfRenderDpi = 300)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (!File.Exists(path))
            throw new FileNotFoundException("That file no longer exists. It may have been moved or deleted.", path);
        if (new FileInfo(path).Length == 0)
            throw new InvalidDataException("This file is empty (0 bytes). Ask the customer to send it again.");
        // Only the listed exception types are turned into friendly messages. Any other exception
        // reaches the caller unchanged.
        try { return LoadCore(path, ext, Math.Max(0, pageIndex), pdfRenderDpi); }
        catch (Exception ex) when (ex is MagickException || ex is InvalidOperationException
            || ex is ArgumentException || ex is FormatException
            || ex is OutOfMemoryException || ex is PdfSharp.PdfSharpException)
        {
            if (ex is OutOfMemoryException)
                throw new InvalidDataException("This file is too large to open on this computer (it ran out of memory). " +
                    "Try a smaller version of the artwork.", ex);
            var needsGs = (ext == ".eps" || ext == ".ps") && !Ghostscript.IsAvailable
                ? " " + Ghostscript.MissingMessage : "";
            throw new InvalidDataException(
                $"This file could not be read as artwork ({ext}). It may be damaged, password-protected or not a real image. " +
                "Ask the customer to send it again." + needsGs, ex);
        }
    }

    /// <summary>How many pages a PDF/multi-page TIFF contains, without rendering anything.</summary>
    public static int CountPages(string path)
    {
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".pdf" || ext == ".ai")
            {
                using var ms = new MemoryStream(File.ReadAllBytes(path));
                // Reports at least 1 page even if the count comes back as 0.
                return Math.Max(1, PDFtoImage.Conversion.GetPageCount(ms, true));
            }
            if (ext == ".tif" || ext == ".tiff")
            {
                using var frames = new MagickImageCollection(path);
                return Math.Max(1, frames.Count);
            }
        }
        catch { /* fall through to a single page - the caller just gets no switcher */ }
        return 1;
    }

    private static LoadResult LoadCore(string path, string ext, int pageIndex, int pdfRenderDpi)
    {
        var result = new LoadResult { PageIndex = pageIndex };
        switch (ext)
        {
            // PDF and Illustrator (.ai files are PDF-compatible): render the page AND keep the content
            // stream so the exporter can write real vector output instead of a picture.
            case ".pdf":
            case ".ai":
                LoadPdf(path, pageIndex, pdfRenderDpi, result);
                result.FormatLabel = ext == ".ai" ? "AI (PDF-compatible)" : "PDF";
                break;
            case ".svg":
                var converted = VectorConverter.SvgToPdf(path, out var vnote);
                if (converted != null)
                {
                    LoadPdf(converted, 0, pdfRenderDpi, result);   // vector PDF: real boxes, real vector drawing
                    result.PageCount = 1;
                    result.FormatLabel = "SVG (vector)";
                    // The converted file is always one page, so the multi-page note added by
                    // LoadPdf would be misleading.
                    result.Notes.RemoveAll(n => n.StartsWith("PDF has", StringComparison.Ordinal));
                    result.Notes.Add("SVG converted to vector: shapes and text stay vector in the exported PDF. SVG has no CMYK, so colours are RGB and a PDF/X export will offer the picture fallback.");
                }
                else
                {
                    if (vnote.Length > 0) result.Notes.Add(vnote + " It was opened as a picture instead.");
                    var settings = new MagickReadSettings { Density = new Density(300, 300, DensityUnit.PixelsPerInch) };
                    result.Image = new MagickImage(path, settings);
                    result.FormatLabel = "SVG";
                    result.Notes.Add("SVG rendered at 300 DPI as a picture. For live vector output, save the artwork as PDF.");
                }
                break;
            case ".psd":
                using (var psd = new MagickImageCollection(path))
                {
                    // The first image in the collection is taken as the flattened composite. The
                    // clone outlives the disposed collection.
                    result.Image = (MagickImage)psd[0].Clone();
                    result.FormatLabel = "PSD (flattened)";
                    if (psd.Count > 1) result.Notes.Add($"PSD contains {psd.Count - 1} layer(s); the flattened composite was imported.");
                }
                break;
            case ".eps":
            case ".ps":
                // EPS is PostScript, not PDF, so ArtworkFix Pro cannot edit its vectors: Ghostscript
                // (free) converts it to PDF.
                if (!Ghostscript.TryConfigure())
                    throw new NotSupportedException(
                        "EPS files need Ghostscript, a free program that is not installed on this computer. " +
                        Ghostscript.MissingMessage);
                var epsPdf = VectorConverter.EpsToPdf(path, out var epsNote);
                if (epsPdf != null)
                {
                    LoadPdf(epsPdf, 0, pdfRenderDpi, result);      // converted EPS is a PDF: real boxes, vector output
                    result.PageCount = 1;
                    result.FormatLabel = "EPS (vector)";
                    result.Notes.RemoveAll(n => n.StartsWith("PDF has", StringComparison.Ordinal));
                    result.Notes.Add("EPS converted to vector through Ghostscript: text, shapes and colours stay vector in the exported PDF.");
                }
                else
                {
                    if (epsNote.Length > 0) result.Notes.Add(epsNote + " It was opened as a picture instead.");
                    var epsSettings = new MagickReadSettings { Density = new Density(300, 300, DensityUnit.PixelsPerInch) };
                    result.Image = new MagickImage(path, epsSettings);
                    // Removes transparency from the raster fallback.
                    result.Image.Alpha(AlphaOption.Remove);
                    result.FormatLabel = "EPS";
                    result.Notes.Add("EPS rendered at 300 DPI through Ghostscript as a picture. For live vector output, save the artwork as PDF.");
                }
                break;
            case ".tif":
            case ".gif":
            case ".tiff":
                using (var frames = new MagickImageCollection(path))
                {
                    result.PageCount = frames.Count;
                    // Clamped to the last frame. For example, page 5 of a 3-frame TIFF opens frame
                    // index 2.
                    var page = Math.Min(pageIndex, frames.Count - 1);
                    result.PageIndex = page;
                    result.Image = (MagickImage)frames[page].Clone();
                    if (frames.Count > 1)
                        result.Notes.Add($"File has {frames.Count} pages/frames; page {page + 1} is open. Use the Page box to switch.");
                    result.FormatLabel = ext.TrimStart('.').ToUpperInvariant();
                }
                break;
            default:
                var warnings = new List<string>();
                var image = new MagickImage();
                image.Warning += (_, e) => warnings.Add(e.Message);
                image.Read(path);
                result.Image = image;
                result.FormatLabel = image.Format.ToString().ToUpperInvariant();
                if (warnings.Count > 0)
                    result.Notes.Add("Damaged file: this image reported problems while loading (" +
                        warnings[0].Split('`')[0].Split('@')[0].Trim() +
                        "). Part of it may be missing or grey. Ask the customer to send it again.");
                break;
        }
        // Photos straight off a phone store the picture sideways and only record the rotation in EXIF.
        // Rotate it now so the customer's photo in the document is always drawn the right way up.
        try
        {
            // Every branch sets Image, including PDFs. Any failure reading or applying the
            // orientation is ignored and the image stays as loaded.
            var orientation = result.Image.Orientation;
            if (orientation != OrientationType.Undefined && orientation != OrientationType.TopLeft)
            {
                result.Image.AutoOrient();
                result.Notes.Add("Photo rotation (EXIF orientation) was applied so the picture is upright.");
            }
        }
        catch { }
        // True means no usable resolution was stored and 72 DPI was assumed.
        result.DensityMissing = NormalizeDensity(result.Image);
        return result;
    }

    private static void LoadPdf(string path, int pageIndex, int dpi, LoadResult result)
    {
        using (var ms = new MemoryStream(File.ReadAllBytes(path)))
        {
            var pageCount = Math.Max(1, PDFtoImage.Conversion.GetPageCount(ms, true));
            result.PageCount = pageCount;
            var page = Math.Min(pageIndex, pageCount - 1);
            result.PageIndex = page;
            if (pageCount > 1)
                result.Notes.Add($"PDF has {pageCount} pages; page {page + 1} is open. Use the Page box to switch.");

            // GetPageCount read the stream, so it must be rewound before rendering.
            ms.Position = 0;
            var options = new PDFtoImage.RenderOptions(Dpi: dpi);
            using var bitmap = PDFtoImage.Conversion.ToImage(ms, page, options: options);
            using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            var img = new MagickImage(png.ToArray());
            // Stamping the render DPI gives the image its true physical size. For example, a 612
            // pt wide page at 300 DPI renders 2550 px, which is 8.5 in.
            img.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
            result.Image = img;

            // Record what PDFium cropped away (CropBox) and what the page's own boxes measure once that crop is
            // taken into account, so MediaBox/TrimBox/BleedBox can later be drawn onto the canvas and checked.
            try
            {
                using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                var pdfPage = doc.Pages[page];
                if (pdfPage.Rotate != 0)
                {
                    // The rendered image is the page's own CropBox rotated by this amount; working out how the
                    // three boxes line up with the rotated render is fiddly, and this is rare. Be honest about it
                    // rather than show coordinates that are wrong.
                    result.Notes.Add("This page is rotated inside the PDF, so it is handled as a picture rather than live vector artwork.");
                }
                else
                {
                    var media = pdfPage.MediaBox;
                    var crop = pdfPage.CropBox;
                    // A CropBox 1 pt or less in either direction is treated as absent, and the
                    // MediaBox is used instead.
                    bool hasCrop = crop.Width > 1 && crop.Height > 1;
                    // The rendered area is the CropBox clipped to the MediaBox. All box maths
                    // below is relative to it.
                    double cx1 = hasCrop ? Math.Max(crop.X1, media.X1) : media.X1;
                    double cy1 = hasCrop ? Math.Max(crop.Y1, media.Y1) : media.Y1;
                    double cx2 = hasCrop ? Math.Min(crop.X2, media.X2) : media.X2;
                    double cy2 = hasCrop ? Math.Min(crop.Y2, media.Y2) : media.Y2;
                    double renderW = cx2 - cx1, renderH = cy2 - cy1;
                    // offsetY is measured down from the media top, because PDF Y grows upward. For
                    // example, media 0,0,612,792 with crop 18,18,594,774 gives a 576x756 render
                    // and offsets 18, 18.
                    double offsetX = cx1 - media.X1, offsetY = media.Y2 - cy2;
                    (double X, double Y, double W, double H)? RenderBox(PdfRectangle r)
                    {
                        // A box under 1 pt, or one that does not overlap the rendered area by at
                        // least 1 pt, is reported as absent rather than as a sliver.
                        if (r.Width < 1 || r.Height < 1) return null;
                        double lx = Math.Max(r.X1, cx1), ly = Math.Max(r.Y1, cy1);
                        double hx = Math.Min(r.X2, cx2), hy = Math.Min(r.Y2, cy2);
                        if (hx - lx < 1 || hy - ly < 1) return null;
                        // Express it the way the imported image is measured: from the image's own top-left corner,
                        // Y going down - the same orientation the cut-line overlay uses.
                        return (lx - cx1, cy2 - hy, hx - lx, hy - ly);
                    }
                    result.Boxes = new PdfPageBoxes
                    {
                        RenderWpt = renderW,
                        RenderHpt = renderH,
                        Trim = RenderBox(pdfPage.TrimBox),
                        Bleed = RenderBox(pdfPage.BleedBox)
                    };

                    // Keep the page's own vector content so export can draw it as vector instead of a picture.
                    result.Vector = VectorLayer.ForRender(path, page, media.Width, media.Height, offsetX, offsetY, img.Width, img.Height, dpi);
                    result.Notes.Add($"Vector artwork: text, shapes and spot colours stay vector in the exported PDF. The picture on screen is a {dpi} DPI preview of it.");
                }
            }
            catch
            {
                // Both are cleared together, so callers never see boxes without vector content or
                // the other way round.
                result.Vector = null;
                result.Boxes = null;
                result.Notes.Add($"This PDF could not be read as live vector artwork (it may be encrypted or unusual), so it is handled as a {dpi} DPI picture.");
            }
        }
    }

    /// <summary>Ensures a resolution is set so the image has real size in mm. Returns true if it had to guess.</summary>
    public static bool NormalizeDensity(MagickImage img)
    {
        var d = img.Density;
        // A density of 1 or less counts as missing and 72 DPI is assumed.
        if (d.X <= 1 || d.Y <= 1)
        {
            img.Density = new Density(72, 72, DensityUnit.PixelsPerInch);
            return true;
        }
        // Converts to per-inch. For example, 118.11 px/cm becomes about 300 DPI. An undefined unit
        // is taken as already per-inch.
        if (d.Units == DensityUnit.PixelsPerCentimeter)
            img.Density = new Density(d.X * 2.54, d.Y * 2.54, DensityUnit.PixelsPerInch);
        else if (d.Units == DensityUnit.Undefined)
            img.Density = new Density(d.X, d.Y, DensityUnit.PixelsPerInch);
        return false;
    }

    /// <summary>
    /// Applies the same per-cm conversion as NormalizeDensity without changing the image. Only the
    /// X density is used, with 72 when there is none.
    /// </summary>
    public static double DpiOf(MagickImage img)
    {
        var d = img.Density;
        double dpi = d.X;
        if (d.Units == DensityUnit.PixelsPerCentimeter) dpi = d.X * 2.54;
        return dpi > 1 ? dpi : 72;
    }
}
