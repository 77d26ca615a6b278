namespace ArtworkFixPro.Services;

/// <summary>
/// A font used by the PDF.
/// </summary>
public sealed class PrepressFont
{
    /// <summary>
    /// Defaults to an empty name, so it is never null.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>
    /// False when the PDF refers to the font without embedding it.
    /// </summary>
    public bool Embedded { get; init; }
}
