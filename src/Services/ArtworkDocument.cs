using ArtworkFixPro.Models;
using ImageMagick;
using ImageMagick.Drawing;

namespace ArtworkFixPro.Services;

/// <summary>
/// Holds artwork being fixed: the working bitmap, its original, an undo/redo
/// history, and a description of every fix applied.
/// </summary>
public class ArtworkDocument : IDisposable
{
    private readonly List<Snap> _undo = new();
    private readonly List<Snap> _redo = new();
    private VectorLayer? _origVector;
    private (List<PdfXIssue>, List<PdfXIssue>)? _pdfx;
    private PrepressReport? _prepress;
    private const int MaxUndo = 8;

    private bool _pristine = true;

    public string SourcePath { get; private set; } = "";
    public string FormatLabel { get; private set; } = "";
    public long FileSizeBytes { get; private set; }

    /// <summary>True when a raster file reported no print resolution and a working DPI was assumed.</summary>
    public bool DensityMissing { get; private set; }
    public List<string> AppliedFixes { get; } = new();
    public List<string> LoadNotes { get; } = new();

    public void AssumeDpi(double dpi)
    {
        // DPI values outside 1–20000 are ignored silently, and DensityMissing stays set.
        if (dpi is < 1 or > 20000) return;
        var d = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
        Original.Density = d;
        Working.Density = d;
        DensityMissing = false;
    }

    /// <summary>0-based PDF page index (0 = first page).</summary>
    public int PageIndex { get; private set; }
    public int PageCount { get; private set; } = 1;

    public MagickImage Original { get; private set; } = null!;
    public MagickImage Working { get; private set; } = null!;

    /// <summary>Editable vector content of the working page (null when a fix has dropped it, e.g. mirroring or enhancing).</summary>
    public VectorLayer? Vector { get; private set; }

    /// <summary>The untouched vector content from the source file. Used to detect transparency before any vector-dropping fix has run.</summary>
    public VectorLayer? OriginalVector => _origVector;

    /// <summary>Page boxes (TrimBox/BleedBox/ArtBox) of the source PDF page, if it was a PDF with any defined.</summary>
    public PdfPageBoxes? Boxes { get; private set; }

    /// <summary>PDF/X-4 and PDF/X-1a issues of the source PDF page. Cached.</summary>
    public (List<PdfXIssue> X4, List<PdfXIssue> X1a) PdfXReadiness()
    {
        // The result is computed once per document from the source file. Later fixes never change
        // it because the source PDF page is what gets checked.
        if (_pdfx != null) return _pdfx.Value;
        // The untouched vector is preferred, so a fix that drops Vector still leaves the source
        // page available for checking.
        var v = _origVector ?? Vector;
        _pdfx = v == null
            ? (new List<PdfXIssue>(), new List<PdfXIssue>())
            : (PdfXChecker.CheckSourcePage(v.PdfPath, v.PageIndex, PdfStandard.X4),
               PdfXChecker.CheckSourcePage(v.PdfPath, v.PageIndex, PdfStandard.X1a));
        return _pdfx.Value;
    }

    /// <summary>Prepress findings for the source PDF page. Cached.</summary>
    public PrepressReport? Prepress()
    {
        var v = _origVector ?? Vector;
        if (v == null) return null;
        // The result is cached only when it is non-null. A null scan result makes the scanner run
        // again on the next call.
        return _prepress ??= PrepressScanner.Scan(v.PdfPath, v.PageIndex);
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public bool IsModified { get; private set; }

    /// <summary>True until something changes the pixels, i.e. the working image still equals the original.</summary>
    public bool IsPristine => _pristine;

    public uint PixelWidth => Working.Width;
    public uint PixelHeight => Working.Height;
    public double Dpi => ImageLoader.DpiOf(Working);

    public string ColorMode => Working.ColorSpace switch
    {
        ColorSpace.CMYK => "CMYK",
        ColorSpace.Gray or ColorSpace.LinearGray => "Grayscale",
        _ => "RGB",
    };

    /// <summary>Whether the artwork has ink (non-white) touching its outer edge—a sign the customer supplied the bleed.</summary>
    public bool EdgeInk
    {
        get
        {
            // The cache key is both the image reference and the fix count. In-place edits keep the
            // same MagickImage but always add a fix through Snapshot, so either change triggers a
            // rescan.
            if (!ReferenceEquals(_edgeImg, Working) || _edgeFixes != AppliedFixes.Count)
            {
                _edgeInk = InkTouchesEdge(Working);
                _edgeImg = Working;
                _edgeFixes = AppliedFixes.Count;
            }
            return _edgeInk;
        }
    }

    /// <summary>Whether the original artwork has ink (non-white) touching its outer edge.</summary>
    public bool OriginalEdgeInk
    {
        get
        {
            if (!_originalEdgeInkKnown) { _originalEdgeInk = InkTouchesEdge(Original); _originalEdgeInkKnown = true; }
            return _originalEdgeInk;
        }
    }

    internal static bool InkTouchesEdge(MagickImage img)
    {
        try
        {
            uint shortSide = Math.Min(img.Width, img.Height);
            // The band is 0.2% of the short side, at least 2 px and at most a quarter of the short
            // side. For example, 3000 px gives a band of 6 px, and 10 px gives a band of 2 px.
            uint band = Math.Min(Math.Max(2u, (uint)(shortSide * 0.002)), Math.Max(1u, shortSide / 4));
            var regions = new[]
            {
                new MagickGeometry(0, 0, img.Width, band),
                new MagickGeometry(0, (int)(img.Height - band), img.Width, band),
                new MagickGeometry(0, 0, band, img.Height),
                new MagickGeometry((int)(img.Width - band), 0, band, img.Height),
            };
            foreach (var g in regions)
            {
                using var part = (MagickImage)img.Clone(g);
                part.ResetPage();
                if (part.HasAlpha)
                {
                    // Judge the artwork, not the file's transparency: composite onto white so an alpha border is not "ink" by itself.
                    part.BackgroundColor = MagickColors.White;
                    part.Alpha(AlphaOption.Remove);
                    part.Alpha(AlphaOption.Off);
                }
                using var ink = part.ColorSpace == ColorSpace.CMYK ? ColorService.ToSrgbCopy(part) : null;
                MagickImage p = ink ?? part;
                p.Grayscale();
                // Thresholding at 96% turns near-white pixels white and everything else black. The
                // mean then measures the share of ink pixels, not how dark they are.
                p.Threshold(new Percentage(96));
                double meanGray = p.Statistics().Composite().Mean / Quantum.Max;
                // More than 0.2% ink pixels in any one band counts as ink touching the edge. The
                // check stops at the first band that qualifies.
                if (1 - meanGray > 0.002) return true;
            }
            return false;
        }
        catch { return true; }
    }

    private bool _edgeInk;
    private MagickImage? _edgeImg;
    private bool _originalEdgeInkKnown;
    private bool _originalEdgeInk;
    private int _edgeFixes = -1;

    /// <summary>
    /// Whether any pixel is actually non-opaque. Thousands of PNGs carry an alpha channel that is all 255, which would otherwise look transparent.
    /// </summary>
    internal static bool AlphaIsUsed(MagickImage img)
    {
        if (!img.HasAlpha) return false;
        try
        {
            using var a = (MagickImage)img.Clone();
            a.Alpha(AlphaOption.Extract);
            // Alpha is extracted as a grey image, so its minimum is the most transparent pixel. A
            // value below 254 out of 255 means at least one pixel is not fully opaque.
            return a.Statistics().Composite().Minimum < Quantum.Max - 1;
        }
        catch { return true; }
    }

    private bool _alphaUsed;
    private MagickImage? _alphaChecked;

    public bool HasTransparency
    {
        get
        {
            if (!Working.HasAlpha) return false;
            if (!ReferenceEquals(_alphaChecked, Working)) { _alphaUsed = AlphaIsUsed(Working); _alphaChecked = Working; }
            return _alphaUsed;
        }
    }

    public double PhysicalWidthIn => Working.Width / Dpi;
    public double PhysicalHeightIn => Working.Height / Dpi;

    // ---------- load ----------

    public static ArtworkDocument Load(string path, int pageIndex = 0)
    {
        // 300 is the DPI used to rasterise vector pages or to assume for rasters. The loader
        // decides which applies.
        LoadResult r = ImageLoader.Load(path, pageIndex, 300);

        var doc = new ArtworkDocument
        {
            SourcePath = path,
            FormatLabel = r.FormatLabel,
            FileSizeBytes = new FileInfo(path).Length,
            DensityMissing = r.DensityMissing && r.Vector == null,
            Original = r.Image,
            PageIndex = r.PageIndex,
            PageCount = r.PageCount,
            Vector = r.Vector,
            _origVector = r.Vector?.Clone(),
            Boxes = r.Boxes,
        };
        doc.LoadNotes.AddRange(r.Notes);
        // Working starts as a clone, so Original stays unchanged until the document is disposed.
        doc.Working = (MagickImage)r.Image.Clone();
        return doc;
    }

    public static ArtworkDocument FromImages(MagickImage original, MagickImage working,
        string sourcePath, string formatLabel, long fileSize, VectorLayer? vector = null, VectorLayer? originalVector = null, PdfPageBoxes? boxes = null,
        int pageIndex = 0, int pageCount = 1)
    {
        return new ArtworkDocument
        {
            Original = original,
            Working = working,
            SourcePath = sourcePath,
            FormatLabel = formatLabel,
            FileSizeBytes = fileSize,
            Vector = vector,
            _origVector = originalVector,
            Boxes = boxes,
            PageIndex = pageIndex,
            PageCount = pageCount,
        };
    }

    // ---------- edit operations ----------

    private void Snapshot(string description)
    {
        // The undo entry keeps the image as it was before the edit, together with its vector clone
        // and pristine flag. Every edit method calls this before it changes Working.
        _undo.Add(new Snap((MagickImage)Working.Clone(), Vector?.Clone(), _pristine));
        // Only the last 8 states are kept. The oldest image is disposed, so undoing past that
        // point is no longer possible.
        if (_undo.Count > MaxUndo)
        {
            _undo[0].Img.Dispose();
            _undo.RemoveAt(0);
        }
        // A new edit always discards the redo branch and disposes its images.
        foreach (var s in _redo) s.Img.Dispose();
        _redo.Clear();
        IsModified = true;
        _pristine = false;
        // An edit may change Working in place, so its transparency is checked again.
        _alphaChecked = null;
        AppliedFixes.Add(description);
    }

    private void DropVector(string why)
    {
        if (Vector == null) return;
        Vector = null;
        // Joined to the entry of the edit that dropped it, so an undo takes both back.
        AppliedFixes[^1] += $"; vector layer dropped ({why}): the exported PDF will contain a picture of the artwork.";
    }

    public void Undo()
    {
        if (!CanUndo) return;
        // The current image moves onto the redo stack without being cloned. Ownership passes
        // between the two stacks, so exactly one place holds each image.
        _redo.Add(new Snap(Working, Vector, _pristine));
        var s = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        Working = s.Img;
        Vector = s.Vec;
        _pristine = s.Pristine;
        // Undo removes the last fix description. Redo adds "Redo" instead of restoring the removed
        // text, so the list can differ from the fixes actually applied.
        if (AppliedFixes.Count > 0) AppliedFixes.RemoveAt(AppliedFixes.Count - 1);
    }

    public void Redo()
    {
        if (!CanRedo) return;
        _undo.Add(new Snap(Working, Vector, _pristine));
        var s = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        Working = s.Img;
        Vector = s.Vec;
        _pristine = s.Pristine;
        AppliedFixes.Add("Redo");
    }

    public void ResetToOriginal()
    {
        // The snapshot is taken first so that the reset can be undone. The snapshot holds its own
        // clone, which means disposing Working afterwards is safe for undo.
        Snapshot("Reset to original");
        Working.Dispose();
        Working = (MagickImage)Original.Clone();
        Vector = _origVector?.Clone();
        _pristine = true;
        // After the reset the fix list holds only this entry. The entry added by Snapshot is
        // cleared along with the rest.
        AppliedFixes.Clear();
        AppliedFixes.Add("Reset to original");
    }

    // ---------- best fit: layout ----------

    private static double RelDiff(double a, double b) => Math.Abs(a - b) / Math.Max(a, b);

    private void RotateWorking90()
    {
        var oldHeight = Working.Height;
        Working.Rotate(90);
        // The vector is given the pre-rotation height because a 90° clockwise turn maps y to x' =
        // oldHeight − y.
        Vector?.Rotate90Cw(oldHeight);
    }

    private void ResizeExact(uint w, uint h)
    {
        // The scale factors are taken from the size before the resize. Vector scaling must match
        // the actual pixel change.
        double sx = (double)w / Working.Width, sy = (double)h / Working.Height;
        Working.Resize(new MagickGeometry(w, h) { IgnoreAspectRatio = true });
        Vector?.Scale(sx, sy);
    }

    /// <summary>
    /// Reshapes the artwork for the product: rotates it to the product's orientation, fills the trim size at the recommended DPI (cropping any overflow
    /// around the centre), adds the preset's bleed and sets the resolution.
    /// </summary>
    public void BestFit(ProductPreset preset, BleedMode mode)
    {
        Snapshot($"Best fit → {preset.Name} ({preset.SizeLabel}) @ {preset.RecommendedDpi} DPI, bleed {preset.BleedMm:0.##} mm ({mode})");
        int dpi = preset.RecommendedDpi;
        var trimW = (uint)ProductPreset.MmToPx(preset.TrimWidthMm, dpi);
        var trimH = (uint)ProductPreset.MmToPx(preset.TrimHeightMm, dpi);
        // A negative bleed is clamped to zero before the cast to uint, which would otherwise wrap
        // the value.
        var bleedPx = (uint)Math.Max(0, ProductPreset.MmToPx(preset.BleedMm, dpi));

        bool artLandscape = Working.Width > Working.Height;
        bool targetLandscape = trimW > trimH;
        // Square artwork or a square product is never rotated, because their orientation is
        // undefined.
        if (artLandscape != targetLandscape && Working.Width != Working.Height && trimW != trimH)
            RotateWorking90();

        // Fill the trim rectangle, centre, crop overflow (FillArea resizes then crops, which works even when the image is smaller than the trim box).
        uint prevW = Working.Width, prevH = Working.Height;
        Working.Resize(new MagickGeometry(trimW, trimH) { FillArea = true });
        // FillArea can overshoot in one dimension. The vector is scaled by the size actually
        // produced, not by the trim size.
        Vector?.Scale((double)Working.Width / prevW, (double)Working.Height / prevH);
        double offX = Math.Floor(((double)Working.Width - trimW) / 2.0), offY = Math.Floor(((double)Working.Height - trimH) / 2.0);
        Working.Crop(trimW, trimH, Gravity.Center);
        Working.ResetPage();
        Vector?.CropTo(Math.Max(0, offX), Math.Max(0, offY), trimW, trimH);

        if (bleedPx > 0)
        {
            ApplyBleed(bleedPx, mode);

            // Rounding can leave the canvas a few pixels off the bleed box: snap it to the exact size.
            uint bbW = (uint)ProductPreset.MmToPx(preset.BleedBoxWidthMm, dpi), bbH = (uint)ProductPreset.MmToPx(preset.BleedBoxHeightMm, dpi);
            // The canvas is snapped only when it is within 3 px of the bleed box. A larger gap
            // points to a different cause and is left as it is.
            if ((Working.Width != bbW || Working.Height != bbH) && Math.Abs((int)Working.Width - (int)bbW) <= 3 && Math.Abs((int)Working.Height - (int)bbH) <= 3)
                ResizeExact(bbW, bbH);
        }
        // Density is set last because the resizes above do not set the intended print resolution.
        Working.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
    }

    /// <summary>Grows the canvas by <paramref name="bleedMm"/> on every edge and fills the new band.</summary>
    public void AddBleed(double bleedMm, BleedMode mode, double? dpiOverride = null)
    {
        double dpi = dpiOverride ?? Dpi;
        // At least 1 px of bleed is always added, even for a tiny bleed in mm or a low DPI.
        var b = (uint)Math.Max(1, ProductPreset.MmToPx(bleedMm, dpi));
        Snapshot($"Added {bleedMm:0.##} mm bleed ({mode})");
        ApplyBleed(b, mode);
    }

    /// <summary>
    /// Bleed is added as b pixels on every side, so the canvas grows by 2b in each direction; b =
    /// 35 on a 1000×700 image gives 1070×770. Vector content is shifted or scaled to match in every
    /// branch.
    /// </summary>
    private void ApplyBleed(uint b, BleedMode mode)
    {
        uint w = Working.Width, h = Working.Height;

        if (mode == BleedMode.Zoom)
        {
            // Zoom enlarges the artwork to cover the larger canvas and crops the overflow about
            // the centre, so a strip of the design is lost at each edge and no new pixels are
            // invented.
            Working.Resize(new MagickGeometry(w + 2 * b, h + 2 * b) { FillArea = true });
            Vector?.Scale((double)Working.Width / w, (double)Working.Height / h);
            // The offsets are computed before the crop because Crop with Gravity.Center discards
            // how much was cut; the floor keeps the vector shift in step with the pixel crop.
            double offX = Math.Floor(((double)Working.Width - (w + 2 * b)) / 2.0), offY = Math.Floor(((double)Working.Height - (h + 2 * b)) / 2.0);
            Working.Crop(w + 2 * b, h + 2 * b, Gravity.Center);
            Working.ResetPage();
            Vector?.CropTo(Math.Max(0, offX), Math.Max(0, offY), w + 2 * b, h + 2 * b);
            return;
        }

        if (mode == BleedMode.EdgeColor)
        {
            // One-pixel average of the whole artwork = its average colour.
            IMagickColor<byte> avg;
            using (var tiny = (MagickImage)Working.Clone())
            {
                tiny.Resize(1, 1);
                // A null colour from the pixel read falls back to white.
                avg = tiny.GetPixels().GetPixel(0, 0).ToColor() ?? MagickColors.White;
            }
            Working.BackgroundColor = avg;
            // Extent grows the canvas about the centre and fills with BackgroundColor. This makes
            // the bleed a flat band of the average colour.
            Working.Extent(w + 2 * b, h + 2 * b, Gravity.Center);
            Working.ResetPage();
            Vector?.Translate(b, b);
            return;
        }

        // Mirror: build the bleed from the artwork's own edge bands, flipped outward; the corners are flipped both ways.
        var canvas = NewCanvas(Working.HasAlpha ? MagickColors.Transparent : MagickColors.White, w + 2 * b, h + 2 * b, Working);

        // The bands are at most as wide as the artwork itself.
        uint bX = Math.Min(b, w), bY = Math.Min(b, h);
        // The artwork goes in first at offset (b, b). The edge bands are then placed only in the
        // surrounding ring, so they never overwrite it.
        canvas.Composite(Working, (int)b, (int)b, CompositeOperator.Copy);
        // Place disposes each band after compositing it. Band clones are therefore owned here and
        // must not be reused.
        void Place(IMagickImage<byte> part, int x, int y) { canvas.Composite(part, x, y, CompositeOperator.Copy); part.Dispose(); }
        IMagickImage<byte> Band(int x, int y, uint bw, uint bh, bool flop, bool flip)
        {
            var band = Working.Clone();
            band.Crop(new MagickGeometry(x, y, bw, bh));
            band.ResetPage();
            if (flop) band.Flop();
            if (flip) band.Flip();
            return band;
        }
        //                 left edge      right edge
        Place(Band(0, 0, bX, h, true, false), (int)(b - bX), (int)b);
        Place(Band((int)(w - bX), 0, bX, h, true, false), (int)(w + b), (int)b);
        //                 top edge       bottom edge
        Place(Band(0, 0, w, bY, false, true), (int)b, (int)(b - bY));
        Place(Band(0, (int)(h - bY), w, bY, false, true), (int)b, (int)(h + b));
        //                 top-left       top-right       bottom-left     bottom-right
        Place(Band(0, 0, bX, bY, true, true), (int)(b - bX), (int)(b - bY));
        Place(Band((int)(w - bX), 0, bX, bY, true, true), (int)(w + b), (int)(b - bY));
        Place(Band(0, (int)(h - bY), bX, bY, true, true), (int)(b - bX), (int)(h + b));
        Place(Band((int)(w - bX), (int)(h - bY), bX, bY, true, true), (int)(w + b), (int)(h + b));

        Working.Dispose();
        // Working is replaced by a new canvas object. This changes the reference that the EdgeInk
        // and HasTransparency caches compare against, so both are recomputed.
        Working = canvas;
        Vector?.Translate(b, b);
    }

    /// <summary>
    /// New canvas of the given colour and size, with the density, format and colour space of <paramref name="like"/>.
    /// </summary>
    private static MagickImage NewCanvas(IMagickColor<byte> color, uint w, uint h, MagickImage like)
    {
        var canvas = new MagickImage(color, w, h) { Density = like.Density, Format = like.Format };
        MatchColorSpace(canvas, like);
        return canvas;
    }


    private static void MatchColorSpace(MagickImage canvas, MagickImage like)
    {
        if (like.ColorSpace == ColorSpace.CMYK && canvas.ColorSpace != ColorSpace.CMYK)
        {
            // Use the artwork's own CMYK profile, or US Web Coated SWOP when it carries none.
            var profile = CmykProfileOf(like);
            // The canvas is created in sRGB, so it is transformed into the artwork's CMYK space
            // before compositing. Mismatched spaces would shift the colours.
            canvas.TransformColorSpace(ColorProfiles.SRGB, profile);
        }
        else if (like.ColorSpace is ColorSpace.Gray or ColorSpace.LinearGray && canvas.ColorSpace == ColorSpace.sRGB)
        {
            canvas.ColorSpace = ColorSpace.Gray;
        }
    }

    private static IColorProfile CmykProfileOf(MagickImage like)
    {
        try
        {
            var resolved = like.GetColorProfile();
            // Only an embedded CMYK profile is used. An RGB or unreadable profile falls back to
            // the default.
            if (resolved is { ColorSpace: ColorSpace.CMYK }) return resolved;
        }
        catch { }
        return ColorProfiles.USWebCoatedSWOP;
    }


    /// <summary>
    /// When the untouched file carries a PDF TrimBox matching the product size, crop straight to it (with the preset's bleed when the file's BleedBox
    /// provides enough) instead of guessing the frame from picture statistics. Returns true when it did.
    /// </summary>
    private bool TryFitToPdfBoxes(ProductPreset preset, BleedMode mode)
    {
        var boxes = Boxes;
        // The PDF boxes describe the source page, so they are trusted only while the image still
        // equals the original.
        if (boxes is not { Trim: not null } || !_pristine) return false;

        // PDF boxes are in points at 72 per inch. At 300 DPI one point is 4.17 px.
        double scale = Dpi / 72;
        var (tX, tY, tW, tH) = boxes.Trim!.Value;
        double trimWmm = tW / 72 * 25.4, trimHmm = tH / 72 * 25.4;
        // The sizes must agree within 2% on both sides. For example, a 210 mm trim matches presets
        // from about 205.8 mm to 214.3 mm.
        bool Matches(double wmm, double hmm) => RelDiff(trimWmm, wmm) < 0.02 && RelDiff(trimHmm, hmm) < 0.02;
        bool normal = Matches(preset.TrimWidthMm, preset.TrimHeightMm);
        bool rotated = !normal && Matches(preset.TrimHeightMm, preset.TrimWidthMm);
        if (!normal && !rotated) return false; // not the right size for this product: let the frame-guessing path handle it.

        // Bleed the file's BleedBox leaves around the TrimBox; it is used only when it covers the preset's bleed.
        double pdfBleedMm = 0;
        if (boxes.Bleed is { } bl)
        {
            // The usable bleed is the smallest of the four BleedBox margins around the TrimBox,
            // clamped at zero, in mm.
            pdfBleedMm = Math.Max(0, Math.Min(Math.Min(tX - bl.X, tY - bl.Y),
                                              Math.Min((bl.X + bl.W) - (tX + tW), (bl.Y + bl.H) - (tY + tH)))) / 72 * 25.4;
        }
        // A 5% shortfall plus 0.01 mm is allowed. For a 3 mm preset, a PDF bleed of 2.84 mm or
        // more is accepted.
        bool useBleed = preset.BleedMm <= 0 || pdfBleedMm >= preset.BleedMm * 0.95 - 0.01;

        Snapshot($"Smart Fix → {preset.Name} ({preset.SizeLabel})" + (useBleed && preset.BleedMm > 0
            ? $": used the PDF's own TrimBox and its {pdfBleedMm:0.##} mm bleed" : ": used the PDF's own TrimBox"));

        double ex = useBleed ? preset.BleedMm / 25.4 * 72 : 0;
        double px = (tX - ex) * scale, py = (tY - ex) * scale;
        double pw = (tW + 2 * ex) * scale, ph = (tH + 2 * ex) * scale;
        int x0 = (int)Math.Max(0, Math.Round(px)), y0 = (int)Math.Max(0, Math.Round(py));
        // The crop is clipped to the image so that a box reaching past the rendered page cannot
        // run out of bounds.
        uint cropW = (uint)Math.Min(Working.Width - (long)x0, Math.Round(pw));
        uint cropH = (uint)Math.Min(Working.Height - (long)y0, Math.Round(ph));
        Working.Crop(new MagickGeometry(x0, y0, cropW, cropH));
        Working.ResetPage();
        Vector?.CropTo(x0, y0, cropW, cropH);
        // The rotation happens after cropping because the boxes are in the source page's own
        // orientation.
        if (rotated) RotateWorking90();

        int dpi = preset.RecommendedDpi;
        uint trimW = (uint)ProductPreset.MmToPx(preset.TrimWidthMm, dpi), trimH = (uint)ProductPreset.MmToPx(preset.TrimHeightMm, dpi);
        uint bleedPx = (uint)Math.Max(0, ProductPreset.MmToPx(preset.BleedMm, dpi));
        if (useBleed && preset.BleedMm > 0)
            ResizeExact((uint)ProductPreset.MmToPx(preset.BleedBoxWidthMm, dpi), (uint)ProductPreset.MmToPx(preset.BleedBoxHeightMm, dpi));
        else
        {
            ResizeExact(trimW, trimH);
            // No bleed in the file: if the artwork's ink comes right out to the frame, build the bleed from it instead of leaving a gap.
            if (bleedPx > 0 && InkTouchesEdge(Working)) ApplyBleed(bleedPx, mode);
        }
        Working.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
        return true;
    }

    /// <summary>
    /// Smart Fix: makes the artwork print-ready. A matching PDF TrimBox is used directly; artwork with no ink at the edge keeps its layout without bleed;
    /// artwork that already includes the bleed is kept as is. Otherwise blank paper is trimmed away, the content is fitted inside the product's safe area
    /// and a background reaching to the bleed edge is built from its edges.
    /// </summary>
    public void SmartFix(ProductPreset preset, BleedMode bleedMode = BleedMode.Mirror)
    {
        if (TryFitToPdfBoxes(preset, bleedMode)) return;

        PreflightService.ArtFit artFit = PreflightService.Classify(this, preset, false);

        bool noEdgeInk = preset.BleedMm > 0 && !EdgeInk;
        // This is attempted only when the preset has bleed, no ink reaches the edge, and the fit
        // class is known.
        if (noEdgeInk && artFit != PreflightService.ArtFit.Other && KeepLayoutNoBleed(preset, artFit)) return;

        // Artwork that already includes the bleed: nothing to add.
        if (artFit == PreflightService.ArtFit.Bleed && preset.BleedMm > 0) { KeepAsIs(preset); return; }

        // All work is done on clones. If trimming fails, the code restarts from the current state
        // and leaves Working untouched until the end.
        VectorLayer? origVector = Vector?.Clone();
        MagickImage working = (MagickImage)Working.Clone();
        bool didTrim = false;
        try
        {
            // An untouched PDF with a TrimBox is cropped to it; otherwise blank paper is trimmed away when all corners are paper.
            if (Boxes?.Trim is { } box && _pristine)
            {
                double boxScale = Dpi / 72;
                int bx = (int)Math.Max(0, Math.Round(box.X * boxScale)), by = (int)Math.Max(0, Math.Round(box.Y * boxScale));
                uint bw = (uint)Math.Min(working.Width - (long)bx, Math.Round(box.W * boxScale));
                uint bh = (uint)Math.Min(working.Height - (long)by, Math.Round(box.H * boxScale));
                // Crops smaller than 8 px in either direction are ignored, so a faulty box cannot
                // reduce the artwork to a sliver.
                if (bw >= 8 && bh >= 8) { working.Crop(new MagickGeometry(bx, by, bw, bh)); working.ResetPage(); origVector?.CropTo(bx, by, bw, bh); didTrim = true; }
            }
            if (!didTrim && CornersArePaper(working))
            {
                working.ColorFuzz = new Percentage(4);
                working.Trim();
                // Trim records the removed left and top margins in the page offset. They are read
                // before ResetPage clears them.
                long tLeft = working.Page.X, tTop = working.Page.Y;
                working.ResetPage();
                // A trim down to almost nothing, such as a blank page, is discarded and the
                // untrimmed image is restored.
                if (working.Width < 8 || working.Height < 8)
                {
                    working.Dispose();
                    working = (MagickImage)Working.Clone();
                    origVector = Vector?.Clone();
                }
                else
                    origVector?.CropTo(Math.Max(0, tLeft), Math.Max(0, tTop), working.Width, working.Height);
            }
        }
        catch
        {
            working.Dispose();
            working = (MagickImage)Working.Clone();
            origVector = Vector?.Clone();
        }

        // The snapshot is taken after the trimming attempts, which worked on clones. Undo
        // therefore returns to the state from before SmartFix.
        Snapshot($"Smart Fix → {preset.Name} ({preset.SizeLabel}) @ {preset.RecommendedDpi} DPI — content fitted inside safe area, bleed built from content");

        int dpi = preset.RecommendedDpi;
        // Without ink at the edge the canvas is the trim size (no bleed); otherwise it is the bleed box.
        uint canvasW = (uint)ProductPreset.MmToPx(noEdgeInk ? preset.TrimWidthMm : preset.BleedBoxWidthMm, dpi), canvasH = (uint)ProductPreset.MmToPx(noEdgeInk ? preset.TrimHeightMm : preset.BleedBoxHeightMm, dpi);
        // The safe area is reduced by 2 px and kept at 8 px or more, so rounding cannot push
        // content onto the safe line.
        uint safeW = (uint)Math.Max(8, ProductPreset.MmToPx(preset.SafeBoxWidthMm, dpi) - 2), safeH = (uint)Math.Max(8, ProductPreset.MmToPx(preset.SafeBoxHeightMm, dpi) - 2);

        // Fit the content (aspect kept) to the safe area, centred: leftover space later becomes background and bleed, never squashes the design.
        // Rotate the content first if its orientation doesn't match the product's, so a portrait drawing can still fill a landscape product.
        bool contentLandscape = working.Width > working.Height, safeLandscape = safeW > safeH;
        if (contentLandscape != safeLandscape && working.Width != working.Height && safeW != safeH)
        {
            uint oldH = working.Height;
            working.Rotate(90);
            origVector?.Rotate90Cw(oldH);
        }
        // Debug dump of the intermediate stages when AFP_DEBUG_SMARTFIX=1.
        bool dumpStages = Environment.GetEnvironmentVariable("AFP_DEBUG_SMARTFIX") == "1";
        string dumpDir = Path.Combine(SettingsService.TempDir, "smartfix-debug");
        if (dumpStages) { Directory.CreateDirectory(dumpDir); working.Write(Path.Combine(dumpDir, "1-trimmed-rotated.png")); }

        // The same factor is used on both axes to preserve aspect ratio. Content can therefore
        // grow as well as shrink to touch the safe area.
        double scale = Math.Min((double)safeW / working.Width, (double)safeH / working.Height);
        uint preW = working.Width, preH = working.Height;
        working.FilterType = FilterType.Mitchell;
        working.Resize(new MagickGeometry((uint)Math.Max(1, Math.Round(working.Width * scale)), (uint)Math.Max(1, Math.Round(working.Height * scale))));
        origVector?.Scale((double)working.Width / preW, (double)working.Height / preH);
        if (dumpStages) working.Write(Path.Combine(dumpDir, "2-foreground-scaled.png"));

        // Background: white paper when nothing reaches the edge, a flat colour for flat edges, each side's solid edge colour,
        // or else a blurred, slightly dimmed stretch of the content.
        MagickImage? solidEdges = null;
        MagickImage canvas;
        if (noEdgeInk) canvas = NewCanvas(MagickColors.White, canvasW, canvasH, working);
        else if (HasFlatEdges(working)) canvas = NewCanvas(EdgeAverageColor(working), canvasW, canvasH, working);
        else if ((solidEdges = BuildSolidEdgeCanvas(working, canvasW, canvasH)) != null) canvas = solidEdges;
        else
        {
            canvas = (MagickImage)working.Clone();
            canvas.Resize(new MagickGeometry(canvasW, canvasH) { FillArea = true });
            canvas.Crop(canvasW, canvasH, Gravity.Center);
            canvas.ResetPage();
            BlurFast(canvas, Math.Max(6, canvasW / 120.0));
            canvas.BrightnessContrast(new Percentage(-4), new Percentage(-6));
        }
        // Make the background opaque when the content does not actually use transparency.
        if (canvas.HasAlpha && !AlphaIsUsed(working)) canvas.Alpha(AlphaOption.Opaque);
        if (dumpStages) canvas.Write(Path.Combine(dumpDir, "3-background-canvas.png"));

        canvas.Composite(working, Gravity.Center, CompositeOperator.Copy);
        // The vector shift uses the same floor that Composite with Gravity.Center applies to the
        // pixels.
        origVector?.Translate(Math.Floor(((double)canvasW - working.Width) / 2.0), Math.Floor(((double)canvasH - working.Height) / 2.0));
        working.Dispose();
        if (dumpStages) canvas.Write(Path.Combine(dumpDir, "4-final-composite.png"));

        canvas.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
        var oldImg = Working;
        Working = canvas;
        Vector = origVector;
        // The old image is disposed only after the swap. The undo snapshot holds its own clone.
        oldImg.Dispose();
    }

    private static void BlurFast(MagickImage img, double sigma)
    {
        uint w = img.Width, h = img.Height;
        // Images under 256 px are blurred directly. Larger ones are blurred at quarter size with a
        // quarter sigma, which gives about the same look much faster.
        if (w < 256 || h < 256) { img.Blur(0, sigma); return; }
        img.FilterType = FilterType.Triangle;
        img.Resize(new MagickGeometry(Math.Max(1, w / 4), Math.Max(1, h / 4)) { IgnoreAspectRatio = true });
        img.Blur(0, sigma / 4);
        img.FilterType = FilterType.Triangle;
        img.Resize(new MagickGeometry(w, h) { IgnoreAspectRatio = true });
        img.ResetPage();
    }

    /// <summary>
    /// Crops away a uniform border around the whole artwork (a white margin, or a flat colour frame).
    /// </summary>
    public void TrimBorders()
    {
        var trimmed = (MagickImage)Working.Clone();
        trimmed.ColorFuzz = new Percentage(4);
        trimmed.Trim();
        long offX = trimmed.Page.X, offY = trimmed.Page.Y;
        trimmed.ResetPage();
        // Nothing is recorded when the trim leaves less than 8 px or removes nothing, so no empty
        // undo step is created.
        if (trimmed.Width < 8 || trimmed.Height < 8 || (trimmed.Width == Working.Width && trimmed.Height == Working.Height))
        {
            trimmed.Dispose();
            return;
        }
        Snapshot($"Trimmed borders ({Working.Width}×{Working.Height} → {trimmed.Width}×{trimmed.Height})");
        Vector?.CropTo(Math.Max(0, offX), Math.Max(0, offY), trimmed.Width, trimmed.Height);
        var old = Working;
        Working = trimmed;
        old.Dispose();
    }

    /// <summary>Artwork that already includes the bleed: only sized to the bleed box and given the product resolution.</summary>
    private void KeepAsIs(ProductPreset preset)
    {
        int dpi = preset.RecommendedDpi;
        uint boxW = (uint)ProductPreset.MmToPx(preset.BleedBoxWidthMm, dpi);
        uint boxH = (uint)ProductPreset.MmToPx(preset.BleedBoxHeightMm, dpi);
        Snapshot($"Smart Fix → {preset.Name} ({preset.SizeLabel}) @ {dpi} DPI: the artwork already includes the bleed, so its layout was left unchanged");
        if (Working.Width != boxW || Working.Height != boxH) ResizeExact(boxW, boxH);
        Working.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
    }

    /// <summary>True when all four corners of the artwork are near-white paper.</summary>
    private static bool CornersArePaper(MagickImage img)
    {
        try
        {
            // The corner sample is 1% of the short side, clamped to 2–16 px.
            uint size = Math.Min(Math.Max(2u, Math.Min(img.Width, img.Height) / 100), 16u);
            var corners = new[]
            {
                (0, 0),
                ((int)(img.Width - size), 0),
                (0, (int)(img.Height - size)),
                ((int)(img.Width - size), (int)(img.Height - size)),
            };
            foreach (var (x, y) in corners)
            {
                using var corner = (MagickImage)img.Clone(new MagickGeometry(x, y, size, size));
                corner.ResetPage();
                if (corner.HasAlpha)
                {
                    corner.BackgroundColor = MagickColors.White;
                    corner.Alpha(AlphaOption.Remove);
                    corner.Alpha(AlphaOption.Off);
                }
                using var srgb = corner.ColorSpace == ColorSpace.CMYK ? ColorService.ToSrgbCopy(corner) : null;
                MagickImage p = srgb ?? corner;
                p.Grayscale();
                // The darkest pixel must be at least 96% grey. A single dark pixel in any corner
                // rules out paper.
                if (p.Statistics().Composite().Minimum / Quantum.Max < 0.96) return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Artwork with no ink at the trim edge keeps its layout and gets no bleed: it is sized to the product, and its content is scaled down about
    /// the centre only when it reaches outside the safe area.
    /// </summary>
    private bool KeepLayoutNoBleed(ProductPreset preset, PreflightService.ArtFit fit)
    {
        int dpi = preset.RecommendedDpi;
        uint trimW = (uint)ProductPreset.MmToPx(preset.TrimWidthMm, dpi);
        uint trimH = (uint)ProductPreset.MmToPx(preset.TrimHeightMm, dpi);
        // Bleed is kept only when the artwork already spans the bleed box. Otherwise the canvas is
        // the trim size.
        uint bleedPx = (uint)(fit == PreflightService.ArtFit.Bleed ? ProductPreset.MmToPx(preset.BleedMm, dpi) : 0);
        uint canvasW = trimW + 2 * bleedPx, canvasH = trimH + 2 * bleedPx;
        // Content must stay this far from each canvas edge: the bleed, then the safe margin, then
        // 1 px.
        double inset = bleedPx + ProductPreset.MmToPx(preset.SafeMarginMm, dpi) + 1;

        long dx = 0, dy = 0; uint ow = 0, oh = 0;
        using (var mask = (MagickImage)Working.Clone())
        {
            mask.BackgroundColor = MagickColors.White;
            if (mask.HasAlpha) { mask.Alpha(AlphaOption.Remove); mask.Alpha(AlphaOption.Off); }
            if (mask.ColorSpace == ColorSpace.CMYK) mask.ColorSpace = ColorSpace.sRGB;
            mask.ColorFuzz = new Percentage(4);
            // Trimming a blank image can fail. A zero size then skips the scaling and keeps the
            // layout.
            try { mask.Trim(); dx = mask.Page.X; dy = mask.Page.Y; ow = mask.Width; oh = mask.Height; }
            catch { ow = oh = 0; }
        }
        double k = 1;
        if (ow >= 2 && oh >= 2)
        {
            double rx = (double)canvasW / Working.Width, ry = (double)canvasH / Working.Height;
            // Content bounds are mapped into canvas coordinates because the image is resized to
            // the canvas before scaling.
            double left = dx * rx, right = (dx + ow) * rx, top = dy * ry, bottom = (dy + oh) * ry;
            double cx = canvasW / 2.0, cy = canvasH / 2.0;
            double reachX = Math.Max(cx - left, right - cx), reachY = Math.Max(cy - top, bottom - cy);
            double maxX = cx - inset, maxY = cy - inset;          // the content must stay this close to the centre
            if (maxX > 1 && maxY > 1)
            {
                if (reachX > maxX + 0.5) k = Math.Min(k, maxX / reachX);
                if (reachY > maxY + 0.5) k = Math.Min(k, maxY / reachY);
            }
        }
        // Factors within 0.05% of 1 are treated as 1, to avoid a needless resample.
        if (k > 0.9995) k = 1;
        string how = k < 1
            ? $"content scaled to {k:P0} about the centre so everything is inside the safe area"
            : "everything is already inside the safe area, so the layout is unchanged";
        Snapshot($"Smart Fix → {preset.Name} ({preset.SizeLabel}) @ {dpi} DPI: no bleed added (nothing touches the trim edge); {how}");
        if (Working.Width != canvasW || Working.Height != canvasH) ResizeExact(canvasW, canvasH);
        if (k < 1)
        {
            uint sw = (uint)Math.Max(1, Math.Round(canvasW * k)), sh = (uint)Math.Max(1, Math.Round(canvasH * k));
            ResizeExact(sw, sh);
            Working.BackgroundColor = MagickColors.White;
            Working.Extent(canvasW, canvasH, Gravity.Center);
            Working.ResetPage();
            Vector?.Translate(Math.Floor(((double)canvasW - sw) / 2.0), Math.Floor(((double)canvasH - sh) / 2.0));
        }
        Working.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
        return true;
    }

    /// <summary>
    /// Canvas whose four sides are filled with the dominant colour of the content's matching edge strip, or null when an edge has no dominant colour.
    /// </summary>
    private static MagickImage? BuildSolidEdgeCanvas(MagickImage content, uint canvasW, uint canvasH)
    {
        try
        {
            // Solid-colour edges are not used for transparent content, where the edge colours
            // would be misleading.
            if (AlphaIsUsed(content)) return null;

            using var sample = (MagickImage)content.Clone();
            double scale = Math.Min(1.0, 320.0 / Math.Max(sample.Width, sample.Height));
            // Strips are measured on a copy scaled with a point filter to at most 320 px, which
            // keeps DominantColor's pairwise scan cheap without blending colours.
            if (scale < 1) { sample.FilterType = FilterType.Point; sample.Resize(new MagickGeometry((uint)Math.Max(8, Math.Round(sample.Width * scale)), (uint)Math.Max(8, Math.Round(sample.Height * scale))) { IgnoreAspectRatio = true }); }
            uint band = Math.Max(2, Math.Min(sample.Width, sample.Height) / 40);
            var regions = new[]
            {
                new MagickGeometry(0, 0, sample.Width, band),
                new MagickGeometry(0, (int)(sample.Height - band), sample.Width, band),
                new MagickGeometry(0, 0, band, sample.Height),
                new MagickGeometry((int)(sample.Width - band), 0, band, sample.Height),
            };
            var colors = new IMagickColor<byte>[4];
            var values = new double[4][];
            for (int i = 0; i < 4; i++)
            {
                using var strip = (MagickImage)sample.Clone();
                strip.Crop(regions[i]);
                strip.ResetPage();
                // Each edge needs one colour covering at least 60% of its sampled pixels, or the
                // whole approach is dropped.
                if (!DominantColor(strip, out var col, out var v, out double share) || share < 0.6) return null;
                colors[i] = col!; values[i] = v!;
            }
            double spread = 0;
            for (int i = 1; i < 4; i++) spread = Math.Max(spread, RmsDistance(values[0], values[i]));
            // When all four edge colours are within 0.1 RMS, a single flat canvas is used.
            if (spread <= 0.1) return NewCanvas(colors[0], canvasW, canvasH, content);
            // Trapezoid drawing is skipped for CMYK.
            if (content.ColorSpace == ColorSpace.CMYK) return null;

            var canvas = NewCanvas(colors[0], canvasW, canvasH, content);
            void Poly(IMagickColor<byte> col, PointD[] pts) => new Drawables().FillColor(col).StrokeColor(col).StrokeWidth(1).Polygon(pts).Draw(canvas);
            double iw = content.Width, ih = content.Height;
            double l = Math.Floor((canvasW - iw) / 2), t = Math.Floor((canvasH - ih) / 2), r = canvasW, b = canvasH;
            // Each side is a trapezoid running from the canvas edge to the content's edge, so the
            // four colours meet on the diagonals.
            Poly(colors[0], new[] { new PointD(0, 0), new PointD(r, 0), new PointD(l + iw, t), new PointD(l, t) });
            Poly(colors[1], new[] { new PointD(0, b), new PointD(r, b), new PointD(l + iw, t + ih), new PointD(l, t + ih) });
            Poly(colors[2], new[] { new PointD(0, 0), new PointD(0, b), new PointD(l, t + ih), new PointD(l, t) });
            Poly(colors[3], new[] { new PointD(r, 0), new PointD(r, b), new PointD(l + iw, t + ih), new PointD(l + iw, t) });
            return canvas;
        }
        catch { return null; }
    }

    private static double RmsDistance(double[] a, double[] b)
    {
        double s = 0;
        for (int i = 0; i < a.Length; i++) s += (a[i] - b[i]) * (a[i] - b[i]);
        // This is the RMS difference per channel, in the 0–1 range.
        return Math.Sqrt(s / Math.Max(1, a.Length));
    }

    private static bool DominantColor(MagickImage strip, out IMagickColor<byte>? color, out double[]? values, out double share)
    {
        color = null; values = null; share = 0;
        var data = strip.GetPixels().ToArray();
        if (data == null) return false;
        int channels = (int)strip.ChannelCount;
        int coord = strip.HasAlpha ? channels - 1 : channels; // alpha doesn't count as colour difference
        if (coord < 1) return false;
        int n = data.Length / channels;
        if (n < 4) return false;
        // Up to about 48 candidate pixels are each compared with about 3000 samples, which limits
        // the work to roughly 144 000 comparisons.
        int step = Math.Max(1, n / 48), stride = Math.Max(1, n / 3000);
        double tol = 0.08;
        int bestI = -1, best = 0, sampled = 0;
        for (int i = 0; i < n; i += stride) sampled++;
        for (int i = 0; i < n; i += step)
        {
            int cnt = 0;
            for (int j = 0; j < n; j += stride)
            {
                double d = 0;
                for (int c = 0; c < coord; c++) { double diff = (data[i * channels + c] - data[j * channels + c]) / (double)Quantum.Max; d += diff * diff; }
                if (Math.Sqrt(d / coord) <= tol) cnt++;
            }
            if (cnt > best) { best = cnt; bestI = i; }
        }
        if (bestI < 0) return false;
        int px = bestI % (int)strip.Width, py = bestI / (int)strip.Width;
        color = strip.GetPixels().GetPixel(px, py).ToColor();
        values = new double[coord];
        for (int c = 0; c < coord; c++) values[c] = data[bestI * channels + c] / (double)Quantum.Max;
        // The share is the best candidate's match count divided by the number of samples: 1800
        // matches out of 3000 gives 0.6.
        share = sampled == 0 ? 0 : (double)best / sampled;
        return color != null;
    }

    /// <summary>True when every edge strip's pixels are close to the others (artwork background is flat paper/colour; a photo is not).</summary>
    private static bool HasFlatEdges(MagickImage img)
    {
        try
        {
            uint band = Math.Max(2, Math.Min(img.Width, img.Height) / 50);
            double spread = 0;
            foreach (var g in new[]
            {
                new MagickGeometry(0, 0, img.Width, band),
                new MagickGeometry(0, (int)(img.Height - band), img.Width, band),
                new MagickGeometry(0, 0, band, img.Height),
                new MagickGeometry((int)(img.Width - band), 0, band, img.Height),
            })
            {
                using var part = img.Clone();
                part.Crop(g);
                part.ResetPage();
                double sd = part.Statistics().Composite().StandardDeviation / Quantum.Max;
                spread = Math.Max(spread, sd);
            }
            // The edges count as flat only when no strip's standard deviation is 5% or more.
            return spread < 0.05;
        }
        catch { return false; }
    }

    /// <summary>
    /// Average colour of the artwork's four edge strips.
    /// </summary>
    private static MagickColor EdgeAverageColor(MagickImage img)
    {
        try
        {
            uint band = Math.Max(2, Math.Min(img.Width, img.Height) / 50);
            using var merged = new MagickImageCollection();
            foreach (var g in new[]
            {
                new MagickGeometry(0, 0, img.Width, band),
                new MagickGeometry(0, (int)(img.Height - band), img.Width, band),
                new MagickGeometry(0, 0, band, img.Height),
                new MagickGeometry((int)(img.Width - band), 0, band, img.Height),
            })
            {
                var part = img.Clone();
                part.Crop(g);
                part.ResetPage();
                // Each strip is reduced to 1 px before appending. Every side then counts equally,
                // whatever its length.
                part.Resize(1, 1);
                merged.Add(part);
            }

            using var all = merged.AppendHorizontally();
            all.Resize(1, 1);
            return (MagickColor)(all.GetPixels().GetPixel(0, 0).ToColor() ?? MagickColors.White);
        }
        catch { return MagickColors.White; }
    }

    // ---------- layout ----------

    public void ResizeTo(uint widthPx, uint heightPx, bool keepAspect)
    {
        Snapshot($"Resized to {widthPx}×{heightPx}px{(keepAspect ? "" : " (stretched)")}");
        uint prevW = Working.Width, prevH = Working.Height;
        Working.Resize(new MagickGeometry(widthPx, heightPx) { IgnoreAspectRatio = !keepAspect });
        Vector?.Scale((double)Working.Width / prevW, (double)Working.Height / prevH);
    }

    public void Rotate90()
    {
        Snapshot("Rotated 90°");
        RotateWorking90();
    }

    public void RotateLeft()
    {
        Snapshot("Rotated 90° left");
        // Three clockwise turns give one counter-clockwise turn and reuse the vector rotation.
        for (int i = 0; i < 3; i++) RotateWorking90();
    }

    public void Flip(bool horizontal)
    {
        Snapshot(horizontal ? "Mirrored left to right" : "Flipped top to bottom");
        DropVector("mirroring changes the layout");
        if (horizontal) Working.Flop();
        else Working.Flip();
        Working.ResetPage();
    }

    public void Straighten()
    {
        Snapshot("Straightened (deskew)");
        DropVector("straightening changes pixels");
        Working.BackgroundColor = MagickColors.White;
        Working.Deskew(new Percentage(40));
        Working.ResetPage();
    }

    public void Enhance(bool sharpen, bool denoise, bool autoColor, double brightness, double contrast)
    {
        var parts = new List<string>();
        if (autoColor) parts.Add("auto color/levels");
        if (denoise) parts.Add("noise reduction");
        if (sharpen) parts.Add("sharpen");
        if (Math.Abs(brightness) > 0.1 || Math.Abs(contrast) > 0.1) parts.Add($"brightness {brightness:+0;-0}, contrast {contrast:+0;-0}");
        // When nothing is selected, no snapshot or fix entry is created.
        if (parts.Count == 0) return;
        Snapshot("Enhanced: " + string.Join(", ", parts));
        DropVector("enhancing changes pixels");

        if (autoColor)
        {
            Working.AutoLevel();
            Working.AutoGamma();
        }
        if (denoise) Working.Enhance();
        if (Math.Abs(brightness) > 0.1 || Math.Abs(contrast) > 0.1) Working.BrightnessContrast(new Percentage(brightness), new Percentage(contrast));
        if (sharpen) Working.UnsharpMask(0, 1.0, 1.0, 0.02);
    }

    // ---------- upscale ----------

    /// <summary>Factor needed to bring this artwork up to the preset's recommended DPI at its physical size (bleed box, so the printed area is covered).</summary>
    public double ScaleToTargetDpi(ProductPreset preset)
    {
        // A vector page returns 1 so that callers never resample it.
        if (Vector != null) return 1; // vector content scales losslessly: no resample needed for print
        bool landscape = Working.Width > Working.Height;
        bool presetLandscape = preset.TrimWidthMm > preset.TrimHeightMm;
        // The artwork's long side is matched to the preset's matching side, using the bleed box
        // width or height.
        double physicalMm = (landscape == presetLandscape) ? preset.BleedBoxWidthMm : preset.BleedBoxHeightMm;
        return physicalMm / 25.4 * preset.RecommendedDpi / Working.Width;
    }

    /// <summary>Upscales raster artwork by <paramref name="scale"/> with the chosen AI model.</summary>
    public async Task UpscaleWithAiAsync(double scale, AiModel model, IProgress<double> progress, CancellationToken ct)
    {
        // Factors up to 2% are ignored as too small to be worth a resample.
        if (Vector != null || scale <= 1.02) return;
        // The snapshot is taken only after the upscale succeeds. Cancellation or failure leaves no
        // undo entry.
        MagickImage upscaled = await AiUpscaler.UpscaleAsync(Working, scale, model, progress, ct);
        Snapshot($"AI upscaled {scale:0.0}× ({(model == AiModel.Photo ? "photo" : model == AiModel.Illustration ? "illustration" : "fast")} model)");
        Working.Dispose();
        Working = upscaled;
    }

    /// <summary>Resamples raster artwork up to the preset's recommended DPI.</summary>
    public void UpscaleToDpi(ProductPreset preset)
    {
        if (Vector != null) return;
        double scale = ScaleToTargetDpi(preset);
        if (scale <= 1.02) return;
        Snapshot($"Upscaled {scale:0.0}× (high-quality resample)");
        Working.FilterType = FilterType.Mitchell;
        Working.Resize(new MagickGeometry((uint)Math.Round(Working.Width * scale), (uint)Math.Round(Working.Height * scale)));
    }

    // ---------- dispose ----------

    public void Dispose()
    {
        Original?.Dispose();
        Working?.Dispose();
        foreach (var s in _undo) s.Img.Dispose();
        foreach (var s in _redo) s.Img.Dispose();
        _undo.Clear();
        _redo.Clear();
    }

    private sealed record Snap(MagickImage Img, VectorLayer? Vec, bool Pristine);
}
