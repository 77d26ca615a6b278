using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;

namespace ArtworkFixPro.Services;

/// <summary>Options for <see cref="VectorPrep"/> — real colour and repair edits to the PDF's own content,
/// which stays vector.</summary>
public sealed class VectorPrepOptions
{
    /// <summary>Recolour RGB objects to the output profile so the whole job outputs in one flavour of CMYK.</summary>
    public bool ConvertRgb { get; set; }

    /// <summary>Render Separation / DeviceN colours to the profile rather than leaving their tints untouched.</summary>
    public bool ConvertSpot { get; set; }

    /// <summary>Total ink ceiling applied to PDF colours, 0 = none.</summary>
    public double InkLimit { get; set; }

    /// <summary>Add cyan to black for coverage dense enough to print.</summary>
    public bool RichBlack { get; set; }

    /// <summary>Embed any font the file uses but does not carry.</summary>
    public bool EmbedFonts { get; set; }

    /// <summary>Switch true 100% black to overprint, so a printer's trapping never knocks a hole in it.</summary>
    public bool OverprintBlack { get; set; }

    /// <summary>Strip overprint from white objects, which otherwise drops whatever lies beneath.</summary>
    public bool FixWhiteOverprint { get; set; }

    /// <summary>Area below which a near-black object is too small to carry rich black, in PDF points².</summary>
    public double RichBlackMinAreaPt2 { get; set; } = 7200;

    /// <summary>Target CMYK profile.</summary>
    public OutputColor Profile { get; set; } = OutputColor.CmykSwop;

    /// <summary>
    /// True when at least one edit is requested; a positive InkLimit counts, and
    /// RichBlackMinAreaPt2 and Profile alone never do.
    /// </summary>
    public bool Any => ConvertRgb || ConvertSpot || InkLimit > 0 || RichBlack
        || EmbedFonts || OverprintBlack || FixWhiteOverprint;
}

public sealed class VectorPrepReport
{
    /// <summary>
    /// These are per-category counts of edits made; Changed and Summary read them, and only the
    /// positive ones are reported.
    /// </summary>
    public int RgbColours, SpotColours, InkLimited, RichBlackAreas, Images, Gradients,
               Fonts, OverprintSet, WhiteOverprintRemoved;
    /// <summary>
    /// Created empty and never replaced; callers add their entries to these lists rather than
    /// assigning new ones.
    /// </summary>
    public List<string> Unconverted { get; } = new();
    public List<string> Notes { get; } = new();
    public string? Path { get; set; }

    /// <summary>
    /// Unconverted, Notes and Path are left out, so a report holding only notes still counts as
    /// unchanged.
    /// </summary>
    public bool Changed => RgbColours + SpotColours + InkLimited + RichBlackAreas + Images + Gradients
        + Fonts + OverprintSet + WhiteOverprintRemoved > 0;

    /// <summary>
    /// Produces an empty string when nothing was counted; otherwise the parts are joined with "; "
    /// in a fixed order that differs from the field order.
    /// </summary>
    public string Summary()
    {
        var parts = new List<string>();
        if (RgbColours > 0) parts.Add($"{RgbColours} RGB colour(s) converted to CMYK");
        if (Images > 0) parts.Add($"{Images} picture(s) converted");
        if (Gradients > 0) parts.Add($"{Gradients} gradient(s) converted");
        if (SpotColours > 0) parts.Add($"{SpotColours} spot colour use(s) converted to CMYK");
        if (InkLimited > 0) parts.Add($"{InkLimited} colour(s) limited to the ink maximum");
        if (RichBlackAreas > 0) parts.Add($"{RichBlackAreas} large black area(s) made rich black");
        if (Fonts > 0) parts.Add($"{Fonts} font(s) embedded");
        if (OverprintSet > 0) parts.Add($"{OverprintSet} black object(s) set to overprint");
        if (WhiteOverprintRemoved > 0) parts.Add($"overprint removed from {WhiteOverprintRemoved} white object(s)");
        return string.Join("; ", parts);
    }
}
