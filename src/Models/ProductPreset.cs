using System.Globalization;

namespace ArtworkFixPro.Models;

/// <summary>
/// A printed product: its trim size, the bleed around it, the safe margin inside it and the
/// resolution it needs. All lengths are millimetres.
/// </summary>
public class ProductPreset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public double TrimWidthMm { get; set; }
    public double TrimHeightMm { get; set; }
    public double BleedMm { get; set; }
    public double SafeMarginMm { get; set; }
    public int RecommendedDpi { get; set; } = 300;
    public int MinimumDpi { get; set; } = 150;
    public bool IsLargeFormat { get; set; }
    public bool IsCustom { get; set; }
    public string Notes { get; set; } = "";
    public string ColorMode { get; set; } = "CMYK";

    /// <summary>Show sizes in inches (true), millimetres (false), or by the product's own habit (null).</summary>
    public bool? InchesOverride { get; set; }

    public double BleedBoxWidthMm => TrimWidthMm + 2 * BleedMm;
    public double BleedBoxHeightMm => TrimHeightMm + 2 * BleedMm;
    public double SafeBoxWidthMm => Math.Max(0, TrimWidthMm - 2 * SafeMarginMm);
    public double SafeBoxHeightMm => Math.Max(0, TrimHeightMm - 2 * SafeMarginMm);

    /// <summary>Built-in products are sold in inches; a custom size follows the unit it was typed in.</summary>
    private bool Inches => InchesOverride ?? !IsCustom;

    public string SizeLabel => BoxLabel(TrimWidthMm, TrimHeightMm);

    public string BoxLabel(double wMm, double hMm) => Inches
        ? $"{In(wMm)} × {In(hMm)} in"
        : $"{Mm(wMm)} × {Mm(hMm)} mm";

    public string LenLabel(double mm) => Inches ? $"{In(mm)} in" : $"{Mm(mm)} mm";

    private static string In(double mm) => (mm / 25.4).ToString("0.###", CultureInfo.InvariantCulture);
    private static string Mm(double mm) => mm.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Millimetres to whole pixels at a resolution, e.g. 25.4 mm at 300 DPI is 300 px.</summary>
    public static int MmToPx(double mm, double dpi) => (int)Math.Round(mm / 25.4 * dpi);

    public ProductPreset Clone() => (ProductPreset)MemberwiseClone();

    public override string ToString() => $"{Name}  ({SizeLabel})";
}
