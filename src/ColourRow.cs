/*
 * Holds one colour use with its swatch, display text and editable CMYK strings for a list row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ArtworkFixPro.Services;

namespace ArtworkFixPro;

public sealed class ColourRow
{
    public ColourUse Use { get; init; } = null!;
    public Brush Swatch { get; init; } = Brushes.Gray;
    public string Text => Use.Describe() + (Use.IsStroke ? "  (lines)" : "");
    /// <summary>
    /// For example, a Count of 1 gives "1 use" and a Count of 3 gives "3 uses".
    /// </summary>
    public string CountText => Use.Count + (Use.Count == 1 ? " use" : " uses");

    // CMYK values
    public string C { get; set; } = "";
    public string M { get; set; } = "";
    public string Y { get; set; } = "";
    public string K { get; set; } = "";
}
