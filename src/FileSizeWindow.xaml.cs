using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ArtworkFixPro.Services;

namespace ArtworkFixPro;

/// <summary>
/// Asks for the print size when the file did not say how big it was. The canvas,
/// the cut line and the checks need a size in inches, so a file with no embedded
/// resolution has to get one from somewhere.
///
/// Width and height stay linked to the pixel aspect: typing one fills in the other.
/// </summary>
public partial class FileSizeWindow : Window
{
    /// <summary>
    /// Pixel width and height of the artwork. Every size shown in the boxes is worked out from
    /// these, so the aspect comes from the file and never from what was typed.
    /// </summary>
    private readonly double _pixelWidth, _pixelHeight;
    /// <summary>
    /// Set while code writes to a box, so that writing to one box does not raise the other box's
    /// handler and feed back into it.
    /// </summary>
    private bool _busy;

    /// <summary>Pixels per inch implied by the chosen size.</summary>
    public double Dpi { get; private set; } = 72.0;

    /// <summary>
    /// Dpi stays at 72 until Describe runs. Describe only runs once the window has loaded, so
    /// closing before then returns 72.
    /// </summary>
    public FileSizeWindow(ArtworkDocument doc)
    {
        InitializeComponent();
        _pixelWidth = doc.PixelWidth;
        _pixelHeight = doc.PixelHeight;
        Intro.Text = $"This file ({_pixelWidth:0} × {_pixelHeight:0} pixels) does not say how big it is. Tell ArtworkFix Pro the size it should print, so the canvas, the cut line and the checks use the real size. Enter the width or the height; the other follows.";
        Loaded += (_, _) =>
        {
            // Start at 72 DPI rather than blank.
            Fill(_pixelWidth / 72.0);
            WidthBox.Focus();
            WidthBox.SelectAll();
        };
    }

    private bool Inches => UnitBox.SelectedIndex == 0;

    private double ToUnit(double inches) => Inches ? inches : inches * 25.4;
    private double ToInches(double v) => Inches ? v : v / 25.4;

    /// <summary>
    /// Rounds to three decimals and always uses a dot, so TryParseSize can read the text back. For example,
    /// 4.16667 becomes "4.167".
    /// </summary>
    private static string FormatSize(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts a comma as the decimal mark. Rejects zero, negative numbers and values of 100000 or
    /// more, which keeps the divisions below from dividing by zero or going negative.
    /// </summary>
    private static bool TryParseSize(string s, out double v)
    {
        return double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0 && v < 100000;
    }

    private void Fill(double widthIn)
    {
        _busy = true;
        WidthBox.Text = FormatSize(ToUnit(widthIn));
        // The height comes from the width and the pixel aspect. For example, 3000 × 2000 px at 10
        // in wide gives 6.667 in high.
        HeightBox.Text = FormatSize(ToUnit(widthIn * _pixelHeight / _pixelWidth));
        _busy = false;
        Describe(widthIn);
    }

    private void Describe(double widthIn)
    {
        // For example, 3000 px over 10 in gives 300 DPI.
        Dpi = _pixelWidth / widthIn;
        Result.Text = $"{widthIn:0.##} × {widthIn * _pixelHeight / _pixelWidth:0.##} in, which is {Dpi:0.#} DPI.";
        OkBtn.IsEnabled = true;
    }

    private void Width_Changed(object sender, TextChangedEventArgs e)
    {
        // IsLoaded stops these handlers from working before the first Fill has run.
        if (_busy || !IsLoaded) return;
        if (!TryParseSize(WidthBox.Text, out var w)) { OkBtn.IsEnabled = false; Result.Text = "Enter a number."; return; }
        var widthIn = ToInches(w);
        _busy = true;
        HeightBox.Text = FormatSize(ToUnit(widthIn * _pixelHeight / _pixelWidth));
        _busy = false;
        Describe(widthIn);
    }

    private void Height_Changed(object sender, TextChangedEventArgs e)
    {
        if (_busy || !IsLoaded) return;
        if (!TryParseSize(HeightBox.Text, out var h)) { OkBtn.IsEnabled = false; Result.Text = "Enter a number."; return; }
        // The height fixes the aspect, so the width is what follows from it.
        var widthIn = ToInches(h) * _pixelWidth / _pixelHeight;
        _busy = true;
        WidthBox.Text = FormatSize(ToUnit(widthIn));
        _busy = false;
        Describe(widthIn);
    }

    /// <summary>
    /// The boxes still hold numbers in the old unit. Rebuilding them from the DPI avoids reading
    /// those numbers in the wrong unit. If the width box holds bad text, nothing is redrawn.
    /// </summary>
    private void Unit_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _busy) return;
        // Shows the current size again, derived from the DPI, in the new unit.
        if (TryParseSize(WidthBox.Text, out _)) Fill(_pixelWidth / Dpi);
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Keep_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
