namespace ArtworkFixPro.Services;

/// <summary>How the cut line is made: its shape, how far it stands off the artwork and how it is written.</summary>
public sealed class CutOptions
{
    public CutShape Shape { get; set; } = CutShape.Contour;
    /// <summary>Windows only: how far the artwork is carried into each window, mm.</summary>
    public double InnerBleedMm { get; set; }
    /// <summary>Distance of the line from the artwork, mm; positive is outward.</summary>
    public double OffsetMm { get; set; } = 2;
    public double CornerMm { get; set; } = 3;
    /// <summary>How far the traced line may stray from the outline to save points, mm.</summary>
    public double SimplifyMm { get; set; } = 0.12;
    public double LineWidthPt { get; set; } = 0.25;
    /// <summary>Colour distance (0..1) within which a pixel counts as the paper or the window colour.</summary>
    public double Tolerance { get; set; } = 0.1;
    /// <summary>Windows only: cut the trim edge as well.</summary>
    public bool AlsoTrim { get; set; }
    public bool Smooth { get; set; } = true;
    public bool KeepHoles { get; set; }
    public string SpotName { get; set; } = "CutContour";

    public CutOptions Clone() => (CutOptions)MemberwiseClone();

    private static readonly double[] Simplify = { 0.05, 0.12, 0.3 };
    private static readonly double[] DxfTolerance = { 0.01, 0.03, 0.08 };

    /// <summary>Simplification for the Detail list: Full, High, Smooth.</summary>
    public static double SimplifyForDetail(int index) => Simplify[Math.Clamp(index, 0, Simplify.Length - 1)];

    /// <summary>Curve flattening tolerance of a DXF file for the same Detail list.</summary>
    public static double DxfToleranceForDetail(int index) => DxfTolerance[Math.Clamp(index, 0, DxfTolerance.Length - 1)];
}
