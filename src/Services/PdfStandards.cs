/*
 * Static lookups over PdfStandard values: which family a standard belongs to, whether it forbids
 * transparency, its number, identifier string and output-intent subtype.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace ArtworkFixPro.Services;

public static class PdfStandards
{
    public static bool IsX(PdfStandard s) => s is PdfStandard.X1a or PdfStandard.X3 or PdfStandard.X4 or PdfStandard.X6;
    public static bool IsA(PdfStandard s) => s is PdfStandard.A2b;

    // PDF/X-1a and PDF/X-3 forbid transparency by standard. X-4/X-6/A-2b permit transparency.
    public static bool ForbidsTransparency(PdfStandard s) => s is PdfStandard.X1a or PdfStandard.X3;

    /// <summary>
    /// Any value not listed falls back to 17, the same number A2b gets.
    /// </summary>
    public static int Version(PdfStandard s) => s switch
    {
        PdfStandard.X1a => 13,
        PdfStandard.X3 => 14,
        PdfStandard.X4 => 16,
        PdfStandard.X6 => 20,
        PdfStandard.A2b => 17,
        _ => 17,
    };

    /// <summary>
    /// Any value not listed gets the plain string PDF.
    /// </summary>
    public static string Id(PdfStandard s) => s switch
    {
        PdfStandard.X1a => "PDF/X-1a:2001",
        PdfStandard.X3 => "PDF/X-3:2003",
        PdfStandard.X4 => "PDF/X-4",
        PdfStandard.X6 => "PDF/X-6",
        PdfStandard.A2b => "PDF/A-2b",
        _ => "PDF",
    };

    /// <summary>
    /// Only A2b gets /GTS_PDFA1; every other value, including any unlisted one, gets /GTS_PDFX.
    /// </summary>
    public static string IntentSubtype(PdfStandard s) => s == PdfStandard.A2b ? "/GTS_PDFA1" : "/GTS_PDFX";
}
