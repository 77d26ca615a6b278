using System.Collections.Generic;

namespace ArtworkFixPro.Services;

public enum ArtOrientation { Auto, Portrait, Landscape, AsIs, Rotated }

public class ImpositionOptions
{
    public double SheetWidthMm { get; set; } = 330.2;   // 13 in, GTO-style press sheet default
    public double SheetHeightMm { get; set; } = 482.6;  // 19 in
    public double MarginMm { get; set; } = 6.35;        // space between every item and around the edge (1/4 in)
    public double GripperMm { get; set; } = 9.525;      // reserved strip at the sheet's long edge for the press grippers (3/8 in)
    public double GutterMm { get; set; } = 3.175;       // extra space on each side of a fold line (1/8 in)
    public ArtOrientation Orientation { get; set; } = ArtOrientation.Auto;
    public bool FillLeftover { get; set; } = true;      // when it doesn't fit exactly, still place as many as will fit
    public bool PerItemMarks { get; set; } = true;      // corner crop marks around each placed item
    public bool RegistrationMarks { get; set; } = true; // a registration target beside the whole 2-up group

    /// <summary>An item this close to fitting gets a warning instead of being dropped silently.</summary>
    public const double FitToleranceMm = 0.15;
}

public class PlacedItem
{
    public double Xmm, Ymm, Wmm, Hmm;       // top-left corner on the sheet (mm)
    public bool Rotated;
}

public class ImpositionLayout
{
    /// <summary>
    /// UtilizationPct uses this size, so margins, gripper and gutters count as waste.
    /// </summary>
    public double ItemWmm, ItemHmm;              // one artwork's own size (before margin), in its natural orientation
    public double SheetWmm, SheetHmm;
    public List<PlacedItem> Items { get; } = new();
    public int Count => Items.Count;
    /// <summary>
    /// For example, 8 items of 90x50 mm on the default sheet give 36000 / 159355, which is about
    /// 22.6%. A zero-area sheet gives 0 instead of dividing by zero.
    /// </summary>
    public double UtilizationPct => SheetWmm * SheetHmm > 0
        ? Count * ItemWmm * ItemHmm / (SheetWmm * SheetHmm) * 100 : 0;
    /// <summary>
    /// The waste figure is simply 100 minus the used percentage.
    /// </summary>
    public string Summary => Count > 0
        ? $"{Count}-up · {UtilizationPct:0.#}% of the sheet used · {100 - UtilizationPct:0.#}% waste"
        : "Artwork does not fit on this sheet with the current margins.";
}
