using PdfSharp.Fonts;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ArtworkFixPro.Services;

public sealed class PdfExportOptions
{
    public bool RegistrationMarks { get; set; }
    /// <summary>
    /// Slug width in mm: 14 when registration marks, colour bars or page info need room, 8 for crop
    /// marks alone, otherwise 0. Registration marks outrank crop marks, so both on still gives 14.
    /// </summary>
    public double SlugMm => RegistrationMarks || ColorBars || PageInfo ? 14 : CropMarks ? 8 : 0;
    /// <summary>
    /// On by default, so a fresh options object still yields an 8 mm slug.
    /// </summary>
    public bool CropMarks { get; set; } = true;
    public bool ColorBars { get; set; }
    public bool PageInfo { get; set; }
    public bool Proof { get; set; }
    public bool TrialWatermark { get; set; }
    public OutputColor Color { get; set; }
    /// <summary>
    /// On by default.
    /// </summary>
    public bool PreserveVector { get; set; } = true;
    public string JobName { get; set; }

    /// <summary>Archival standard for raster-path output.</summary>
    public PdfStandard Standard { get; set; }
    /// <summary>
    /// Only meaningful together with a non-default Standard.
    /// </summary>
    public bool PdfXFlattenIfNeeded { get; set; }
    /// <summary>Convert the artwork to CMYK before flattening.</summary>
    public bool PrepConvertRgb { get; set; }
    /// <summary>Convert spot (Separation) colours to CMYK.</summary>
    public bool PrepConvertSpot { get; set; }
    /// <summary>0 = off. Total ink % cap enforced during the CMYK conversion.</summary>
    public double PrepInkLimit { get; set; }
    /// <summary>Rich black on inks sitting at 100% K.</summary>
    public bool PrepRichBlack { get; set; }
    /// <summary>Embed non-embedded fonts.</summary>
    public bool PrepEmbedFonts { get; set; }
    /// <summary>Black-only compositing overprint in the output.</summary>
    public bool PrepOverprintBlack { get; set; }
    /// <summary>Repair white ink accidentally set to overprint.</summary>
    public bool PrepFixWhiteOverprint { get; set; }
    /// <summary>Trap at print: spread light-page colour outward behind dark art / overprint-black ink.</summary>
    public bool PrepTrap { get; set; }
    /// <summary>Cut-path options (strokes and cut-contour separation spots).</summary>
    public CutOptions Cut { get; set; }
}

public sealed class PdfExportResult
{
    public List<string> Notes { get; } = new();
    /// <summary>
    /// True when the vector path was taken rather than rasterising.
    /// </summary>
    public bool UsedVector { get; set; }
    public PdfStandard Standard { get; set; }
    /// <summary>What the output actually is, e.g. "RGB".</summary>
    public string ColorUsed { get; set; } = "RGB";
}
