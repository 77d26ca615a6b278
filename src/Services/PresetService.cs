/*
 * Keeps the catalogue of print product presets and saves and loads projects as a zip archive.
 * Built-in presets are rebuilt from code on each call, and Refresh matches a saved preset to the
 * current catalogue by Id. Save writes project.json from a ProjectMeta, then exactly one image
 * entry: working.tif for a CMYK working image, otherwise working.png. Load reads that JSON and
 * image back, reloads the original from the source path when it can, and rebuilds the
 * ArtworkDocument with the saved preset.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ArtworkFixPro.Models;

namespace ArtworkFixPro.Services;

public static class PresetService
{
    /// <summary>
    /// 3.175 mm is 0.125 in (0.125 × 25.4). New gives every built-in preset this bleed and this
    /// safe margin.
    /// </summary>
    public const double StdBleedMm = 3.175;
    public const double StdSafeMm = 3.175;

    /// <summary>
    /// Shared notes text for both vinyl banner presets.
    /// </summary>
    const string BannerNote = "The hem and grommets run inward from the trim edge (see Large format). Keep text 2 in inside the edges so grommets never cut it.";

    /// <summary>
    /// Converts inches to millimetres, for example In(3.5) = 88.9 mm.
    /// </summary>
    static double In(double inches) => inches * 25.4;

    /// <summary>
    /// Each call builds a new list. Sizes are given in inches and stored in mm. The two integers
    /// are the recommended and minimum dpi. Width comes before height, so Postcard 4×6 is landscape
    /// at 152.4 × 101.6 mm.
    /// </summary>
    public static List<ProductPreset> BuiltIn() =>
    [
        New("business-card", "Business Card", "Small format", In(3.5), In(2), 300, 250),
        New("flyer-letter", "Flyer (Letter)", "Small format", In(8.5), In(11), 300, 200),
        New("flyer-half", "Flyer (Half Letter)", "Small format", In(5.5), In(8.5), 300, 200),
        New("postcard", "Postcard 4×6", "Small format", In(6), In(4), 300, 250),
        New("brochure-trifold", "Brochure Tri-fold (Letter)", "Small format", In(11), In(8.5), 300, 200),
        New("menu-legal", "Menu (Legal)", "Small format", In(8.5), In(14), 300, 200),
        New("letterhead", "Letterhead", "Small format", In(8.5), In(11), 300, 200),
        New("sticker-3in", "Sticker 3×3", "Small format", In(3), In(3), 300, 250),
        New("label-4x3", "Label 4×3", "Small format", In(4), In(3), 300, 250),
        New("poster-18x24", "Poster 18×24", "Large format", In(18), In(24), 150, 100, true),
        New("poster-24x36", "Poster 24×36", "Large format", In(24), In(36), 150, 100, true),
        New("yard-sign", "Yard Sign 24×18 (Coroplast)", "Large format", In(24), In(18), 150, 100, true),
        New("coroplast-24x36", "Coroplast Sign 24×36", "Large format", In(24), In(36), 150, 100, true),
        New("banner-6x3", "Vinyl Banner 6×3 ft", "Large format", In(72), In(36), 100, 72, true, BannerNote),
        New("banner-8x4", "Vinyl Banner 8×4 ft", "Large format", In(96), In(48), 100, 72, true, BannerNote),
        New("rollup-banner", "Roll-up Banner 33.5×80", "Large format", In(33.5), In(80), 150, 100, true,
            "Bottom 8-10 in wraps into the base cassette on most stands; keep text above it."),
        New("canvas-16x20", "Canvas Print 16×20", "Large format", In(16), In(20), 200, 120, true,
            "A gallery wrap folds about 1.5 in of the image around the frame. For a wrap, use Custom size and set the bleed to 1.5 in."),
        New("window-graphic", "Window Graphic 36×48", "Large format", In(36), In(48), 150, 100, true),
        New("vehicle-magnet", "Vehicle Magnet 24×12", "Large format", In(24), In(12), 150, 100, true,
            "Round corners recommended; keep important content 0.5 in from the edges."),
    ];

    /// <summary>
    /// MinimumDpi is half the dpi, using integer division, with a floor of 60. For example, 300
    /// gives 150, 151 gives 75, and 100 gives 60 because 50 is raised to the floor.
    /// </summary>
    public static ProductPreset Custom(double trimWmm, double trimHmm, double bleedMm, double safeMm, int dpi, bool large) => new()
    {
        Id = "custom",
        Name = "Custom Size",
        Category = large ? "Large format" : "Small format",
        TrimWidthMm = trimWmm,
        TrimHeightMm = trimHmm,
        BleedMm = bleedMm,
        SafeMarginMm = safeMm,
        RecommendedDpi = dpi,
        MinimumDpi = Math.Max(60, dpi / 2),
        IsLargeFormat = large,
        IsCustom = true,
    };

    /// <summary>
    /// A saved built-in preset is swapped for its current definition with the same Id, so a later
    /// change in BuiltIn also reaches saved projects.
    /// </summary>
    public static ProductPreset Refresh(ProductPreset saved)
    {
        if (saved.IsCustom || string.IsNullOrEmpty(saved.Id)) return saved;
        // An Id that is no longer in the catalogue keeps the saved copy rather than returning
        // null.
        return BuiltIn().FirstOrDefault(p => p.Id == saved.Id) ?? saved;
    }

    static ProductPreset New(string id, string name, string cat, double wMm, double hMm, int dpi, int minDpi,
                             bool large = false, string notes = "") => new()
    {
        Id = id,
        Name = name,
        Category = cat,
        TrimWidthMm = wMm,
        TrimHeightMm = hMm,
        BleedMm = StdBleedMm,
        SafeMarginMm = StdSafeMm,
        RecommendedDpi = dpi,
        MinimumDpi = minDpi,
        IsLargeFormat = large,
        Notes = notes,
    };

    /// <summary>
    /// Label and millimetre pairs for bleed choices. Inch entries are converted at 25.4 mm per
    /// inch, for example 0.25 in = 6.35 mm.
    /// </summary>
    public static readonly (string Label, double Mm)[] BleedPresets =
    [
        ("1.5 mm", 1.5),
        ("2 mm", 2),
        ("3 mm", 3),
        ("5 mm", 5),
        ("10 mm", 10),
        ("0.125 in (3.18 mm)", 3.175),
        ("0.25 in (6.35 mm)", 6.35),
        ("1 in (25.4 mm)", 25.4),
    ];
}

internal static class ProductSecret
{
    const string Pad = "PLACEHOLDER-PAD-0123456789abcdef";
    const string X = "REPLACE_WITH_PRODUCT_SECRET_HEX";

    /// <summary>
    /// Decodes X from hex, then XORs each byte with the Pad character at the same index. Pad must
    /// therefore be at least as long as the decoded key.
    /// </summary>
    public static byte[] Get()
    {
        byte[] key = Convert.FromHexString(X);
        for (int i = 0; i < key.Length; i++)
            key[i] ^= (byte)Pad[i];
        return key;
    }
}

/// <summary>
/// Serialized as project.json with System.Text.Json, which needs public get/set properties to
/// round-trip.
/// </summary>
public class ProjectMeta
{
    public string AppVersion { get; set; } = "";
    public DateTime SavedAt { get; set; }
    public string SourcePath { get; set; } = "";
    public string FormatLabel { get; set; } = "";
    public long FileSizeBytes { get; set; }
    public ProductPreset Preset { get; set; } = new();
    public List<string> AppliedFixes { get; set; } = [];
    public double WorkingDpi { get; set; }
    public int PageIndex { get; set; }
    /// <summary>
    /// If the JSON has no PageCount, this initializer keeps the value at 1.
    /// </summary>
    public int PageCount { get; set; } = 1;
    /// <summary>
    /// Both vector properties are null when the document has no vector layer, and Load passes that
    /// null through to FromImages.
    /// </summary>
    public VectorState? Vector { get; set; }
    public VectorState? OriginalVector { get; set; }
}

public static class ProjectService
{
    public const string Extension = ".afpx";
    /// <summary>
    /// Uses the file dialog format of description, then "|", then pattern.
    /// </summary>
    public const string Filter = "MIMEZA ArtworkFix project (*.afpx)|*.afpx";

    public static void Save(ArtworkDocument doc, ProductPreset preset, string path)
    {
        var meta = new ProjectMeta
        {
            AppVersion = App.Version,
            SavedAt = DateTime.Now,
            SourcePath = doc.SourcePath,
            FormatLabel = doc.FormatLabel,
            FileSizeBytes = doc.FileSizeBytes,
            Preset = preset,
            AppliedFixes = new List<string>(doc.AppliedFixes),
            WorkingDpi = doc.Dpi,
            PageIndex = doc.PageIndex,
            PageCount = doc.PageCount,
            Vector = doc.Vector?.ToState(),
            OriginalVector = doc.OriginalVector?.ToState(),
        };

        // ZipFile.Open in Create mode throws if the file already exists, so the old project is
        // deleted first.
        if (File.Exists(path)) File.Delete(path);
        using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);

        var metaEntry = zip.CreateEntry("project.json");
        // The writer is disposed inside this block because a zip archive in Create mode allows
        // only one open entry. Opening the image entry while this one is still open would throw.
        using (var s = new StreamWriter(metaEntry.Open()))
            s.Write(JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));

        // Keep the CMYK working image as CMYK so what you saved is what you convert from later.
        bool cmyk = doc.Working.ColorSpace == ImageMagick.ColorSpace.CMYK;
        // Uses Fastest compression because the PNG or LZW TIFF data is already compressed.
        var imgEntry = zip.CreateEntry(cmyk ? "working.tif" : "working.png", System.IO.Compression.CompressionLevel.Fastest);
        using var stream = imgEntry.Open();
        // Works on a clone, so the LZW setting and the encoding never change doc.Working. The
        // clone is disposed when Save returns.
        using var work = (ImageMagick.MagickImage)doc.Working.Clone();
        if (cmyk) work.Settings.Compression = ImageMagick.CompressionMethod.LZW;
        byte[] bytes = work.ToByteArray(cmyk ? ImageMagick.MagickFormat.Tif : ImageMagick.MagickFormat.Png);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Throws InvalidDataException if the JSON entry is missing, the metadata is null or no image
    /// entry is found.
    /// </summary>
    public static (ArtworkDocument doc, ProductPreset preset) Load(string path)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);

        var metaEntry = zip.GetEntry("project.json")
            ?? throw new InvalidDataException("Not a valid ArtworkFix project file.");
        ProjectMeta meta;
        using (var sr = new StreamReader(metaEntry.Open()))
            meta = JsonSerializer.Deserialize<ProjectMeta>(sr.ReadToEnd())
                   ?? throw new InvalidDataException("Project metadata is corrupted.");

        // working.tif is checked first. Save writes only one of the two names, so the order
        // matters only for a hand-made archive.
        var imgEntry = zip.GetEntry("working.tif") ?? zip.GetEntry("working.png")
            ?? throw new InvalidDataException("Project image data is missing.");
        ImageMagick.MagickImage working;
        using (var s = imgEntry.Open())
        using (var ms = new MemoryStream())
        {
            s.CopyTo(ms);
            // The entry is read fully into memory, and ImageMagick detects PNG or TIFF from the
            // bytes.
            working = new ImageMagick.MagickImage(ms.ToArray());
        }
        // Restores the saved pixels-per-inch. A WorkingDpi of 1 or less, including 0 from JSON
        // that lacks the property, keeps the density read from the image.
        if (meta.WorkingDpi > 1)
            working.Density = new ImageMagick.Density(meta.WorkingDpi, meta.WorkingDpi,
                                                      ImageMagick.DensityUnit.PixelsPerInch);

        // The original is loaded again at full quality from the source file.
        ImageMagick.MagickImage original;
        // If the source file is gone or fails to load, the original becomes a copy of the saved
        // working image.
        try
        {
            // Reloads the saved page of the source at 300 dpi.
            original = File.Exists(meta.SourcePath)
                ? ImageLoader.Load(meta.SourcePath, meta.PageIndex, 300).Image
                : (ImageMagick.MagickImage)working.Clone();
        }
        catch { original = (ImageMagick.MagickImage)working.Clone(); }

        var doc = ArtworkDocument.FromImages(original, working,
                                             meta.SourcePath, meta.FormatLabel, meta.FileSizeBytes,
                                             vector: meta.Vector != null ? VectorLayer.FromState(meta.Vector) : null,
                                             originalVector: meta.OriginalVector != null ? VectorLayer.FromState(meta.OriginalVector) : null,
                                             pageIndex: meta.PageIndex, pageCount: meta.PageCount);
        // The applied fixes are appended after construction, so the document's list matches the
        // saved one in order.
        doc.AppliedFixes.AddRange(meta.AppliedFixes);
        return (doc, meta.Preset);
    }
}
