using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace ArtworkFixPro.Services;

/// <summary>
/// One paragraph as a small-format designer sees it — a text box, not many
/// coded fragments.
/// </summary>
public sealed class Paragraph
{
    public int Id        { get; init; }
    public string Font   { get; init; } = "";
    public double FontSize { get; init; }
    public string Text   { get; init; } = "";
    public int Lines     { get; init; }           // how many lines carry ink
    /// <summary>
    /// When false, ToString appends Why as the reason; otherwise Why is never shown.
    /// </summary>
    public bool Editable { get; init; }
    public string Why    { get; init; } = "";     // when it can't be reflowed, the reason

    /// <summary>
    /// Text over 80 characters is cut to its first 77 plus an ellipsis, so a 120-character
    /// paragraph shows 78 characters.
    /// </summary>
    public override string ToString() =>
        $"{Font} · {Lines} lines:  {(Text.Length > 80 ? Text[..77] + "…" : Text)}{(Editable ? "" : "   (cannot be re-flowed: " + Why + ")")}";
}
