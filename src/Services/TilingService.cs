using System.Collections.Generic;

namespace ArtworkFixPro.Services;

/// <summary>Options for splitting artwork into panels with overlap and a blank slug.</summary>
public sealed class TilingOptions
{
    /// <summary>Per-panel maximum, mm.</summary>
    public double MaxWidthMm { get; set; }
    /// <summary>
    /// Per-panel limits before overlap is added between neighbouring panels.
    /// </summary>
    public double MaxHeightMm { get; set; }
    /// <summary>Image overlap between adjacent panels, mm.</summary>
    public double OverlapMm { get; set; } = 25d;
    /// <summary>Blank slug strip, mm.</summary>
    public double SlugMm { get; set; } = 15.0d;

    public TilingOptions Clone() => (TilingOptions)MemberwiseClone();
}

/// <summary>One output panel: its image rect in finished-artwork mm, plus its grid position.</summary>
public sealed class TileCell
{
    public int Index { get; init; }
    public int Row { get; init; }
    public int Col { get; init; }
    /// <summary>
    /// Overlapping panels share image area, so neighbouring cell rects intersect by the overlap.
    /// </summary>
    public double X { get; init; }   // finished-artwork coordinates, mm (left)
    public double Y { get; init; }   // finished-artwork coordinates, mm (top)
    public double W { get; init; }   // image width, mm
    public double H { get; init; }   // image height, mm
}

/// <summary>The computed panel grid.</summary>
public sealed class TileLayout
{
    public int Cols { get; init; }
    public int Rows { get; init; }
    public double OverlapMm { get; init; }
    public List<TileCell> Cells { get; init; } = new();
    public int Count => Cells.Count;
    /// <summary>
    /// Empty when the layout has no warning to show.
    /// </summary>
    public string Warning { get; init; } = "";
}
