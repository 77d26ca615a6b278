/*
 * Lays out repeated copies of one artwork on a print sheet, previews the arrangement and exports
 * it as a PDF. The constructor measures the item in millimetres, renders a thumbnail, fills the
 * sheet presets and runs a first Recompute. Every input change ends in Recompute, which parses the
 * fields, builds millimetre ImpositionOptions, asks ImpositionService for a layout, updates the
 * statistics and redraws the preview. The _ready flag mutes the change handlers while the code
 * writes into the fields itself. Export_Click passes the last computed options and layout to
 * ImpositionService.ExportPdf.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;
using Microsoft.Win32;

namespace ArtworkFixPro;

public partial class ImpositionWindow : Window
{
    private readonly ArtworkDocument _doc;
    private readonly ProductPreset _preset;
    private readonly double _itemWmm, _itemHmm;   // single-item size (bleed if present)
    private readonly BitmapSource? _thumb;
    /// <summary>
    /// Holds millimetre values and is replaced only by a Recompute whose input is valid, so export
    /// and unit switching use the last valid settings.
    /// </summary>
    private ImpositionOptions _options = new();
    private ImpositionLayout? _layout;
    /// <summary>
    /// When set, the sheet size comes straight from the preset in millimetres rather than from the
    /// rounded text fields. Converting to inches at three decimals and back could shift the size by
    /// a fraction of a millimetre. Null means a custom size taken from the fields.
    /// </summary>
    private (double w, double h)? _presetSheetMm;
    /// <summary>
    /// False until the fields are filled, and briefly while code writes them, so the change events
    /// those writes raise return early instead of recomputing on half-set values.
    /// </summary>
    private bool _ready;
    private const int MaxThumbSlots = 150;   // skip per-slot bitmaps for very dense layouts

    public ImpositionWindow(ArtworkDocument doc, ProductPreset preset)
    {
        InitializeComponent();
        _doc = doc; _preset = preset;
        // Physical size is in inches, so 1 in = 25.4 mm; for example, 3.5 in becomes 88.9 mm.
        _itemWmm = doc.PhysicalWidthIn * 25.4;
        _itemHmm = doc.PhysicalHeightIn * 25.4;
        _thumb = RenderThumb(doc.Working);

        foreach (var p in ImpositionService.SheetPresets) SheetPresetBox.Items.Add(p.Name);
        // Setting the index here does not run AnyInput_Changed's preset logic because _ready is
        // still false, so the preset size is mirrored into _presetSheetMm by hand.
        SheetPresetBox.SelectedIndex = 1;
        _presetSheetMm = (ImpositionService.SheetPresets[1].W, ImpositionService.SheetPresets[1].H);
        LoadDefaultsIntoFields();
        _ready = true;
        Recompute();
    }

    /// <summary>
    /// Clones the image so the working copy is untouched, converts CMYK to sRGB for screen display,
    /// and shrinks it to fit a 300 × 300 box. It then round-trips it through BMP bytes into a WPF
    /// bitmap. Returns null on any failure, and the preview then falls back to plain coloured
    /// rectangles.
    /// </summary>
    private static BitmapSource? RenderThumb(ImageMagick.MagickImage img)
    {
        try
        {
            using var thumb = (ImageMagick.MagickImage)img.Clone();
            if (thumb.ColorSpace == ImageMagick.ColorSpace.CMYK) thumb.ColorSpace = ImageMagick.ColorSpace.sRGB;
            thumb.Resize(new ImageMagick.MagickGeometry(300, 300));
            var bytes = thumb.ToByteArray(ImageMagick.MagickFormat.Bmp);
            var bi = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed on
            // return. Freeze makes the bitmap immutable so one instance can back many Image
            // elements.
            bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    /// <summary>
    /// Unit index 0 means inches and anything else millimetres. Values are stored in millimetres
    /// and converted only when shown or parsed.
    /// </summary>
    private bool InInches => UnitBox.SelectedIndex == 0;
    private double ToMm(double v) => InInches ? v * 25.4 : v;
    private double FromMm(double mm) => InInches ? mm / 25.4 : mm;
    /// <summary>
    /// Inches keep three decimals and millimetres one; for example, 12 mm shown in inches is 0.472.
    /// </summary>
    private string Fmt(double v) => v.ToString(InInches ? "0.###" : "0.#");

    /// <summary>
    /// Fills the fields from _options rather than from the current text, so a unit switch discards
    /// unparsed edits and shows the last valid values in the new unit.
    /// </summary>
    private void LoadDefaultsIntoFields()
    {
        SheetW.Text = Fmt(FromMm(_options.SheetWidthMm));
        SheetH.Text = Fmt(FromMm(_options.SheetHeightMm));
        MarginBox.Text = Fmt(FromMm(_options.MarginMm));
        GripperBox.Text = Fmt(FromMm(_options.GripperMm));
        GutterBox.Text = Fmt(FromMm(_options.GutterMm));
    }

    private void Unit_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        _ready = false;
        LoadDefaultsIntoFields(); // re-renders the displayed numbers in the new unit
        _ready = true;
        Recompute();
    }

    private void AnyInput_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        if (sender == SheetPresetBox)
        {
            int i = SheetPresetBox.SelectedIndex;
            // Presets whose width is not positive act as Custom and leave the typed size alone.
            if (i >= 0 && ImpositionService.SheetPresets[i].W > 0)
            {
                _presetSheetMm = (ImpositionService.SheetPresets[i].W, ImpositionService.SheetPresets[i].H);
                // Writing the two fields would otherwise raise this handler twice more and clear
                // _presetSheetMm as a manual edit; the single Recompute below runs afterwards.
                _ready = false;
                SheetW.Text = Fmt(FromMm(ImpositionService.SheetPresets[i].W));
                SheetH.Text = Fmt(FromMm(ImpositionService.SheetPresets[i].H));
                _ready = true;
            }
            else _presetSheetMm = null; // Custom
        }
        else if (sender == SheetW || sender == SheetH)
            _presetSheetMm = null; // user edited → treat as custom
        Recompute();
    }

    private void Recompute()
    {
        // All five fields must parse. Sheet sizes must be positive and spacings non-negative. On
        // failure only the message changes; _options, _layout and the preview stay as they were.
        if (!Num.TryParse(SheetW.Text, out double sw) || !Num.TryParse(SheetH.Text, out double sh) ||
            !Num.TryParse(MarginBox.Text, out double m) || !Num.TryParse(GripperBox.Text, out double g) ||
            !Num.TryParse(GutterBox.Text, out double gu) || sw <= 0 || sh <= 0 || m < 0 || g < 0 || gu < 0)
        {
            StatsText.Text = "Enter valid sheet and spacing values.";
            return;
        }

        // A preset size takes precedence over the parsed fields. Orientation index 1 is AsIs and 2
        // is Rotated; 0 or no selection means Auto.
        _options = new ImpositionOptions
        {
            SheetWidthMm = _presetSheetMm?.w ?? ToMm(sw),
            SheetHeightMm = _presetSheetMm?.h ?? ToMm(sh),
            MarginMm = ToMm(m),
            GripperMm = ToMm(g),
            GutterMm = ToMm(gu),
            Orientation = OrientationBox.SelectedIndex switch
            { 1 => ArtOrientation.AsIs, 2 => ArtOrientation.Rotated, _ => ArtOrientation.Auto },
            FillLeftover = ChkFill.IsChecked == true,
            PerItemMarks = ChkMarks.IsChecked == true,
            RegistrationMarks = ChkReg.IsChecked == true,
        };
        _layout = ImpositionService.Compute(_itemWmm, _itemHmm, _options);

        string itemKind = PreflightService.Classify(_doc, _preset, original: false) == PreflightService.ArtFit.Bleed
            ? "with bleed" : "trim size, no bleed";
        ItemInfo.Text = $"Artwork ({itemKind}): {_itemWmm / 25.4:0.##} × {_itemHmm / 25.4:0.##} in  ({_itemWmm:0.#} × {_itemHmm:0.#} mm)";
        string stats = _layout.Summary;
        // Quantity is optional and used only when it is a positive integer and at least one item
        // fits.
        if (Num.TryParseInt(QuantityBox.Text, out int qty) && qty > 0 && _layout.Count > 0)
        {
            int sheets = ImpositionService.SheetsFor(qty, _layout);
            // Spares are the unused slots on the printed sheets. For example, if SheetsFor gives 5
            // sheets at 24-up for 100 copies, 120 − 100 leaves 20 spares.
            stats += $"\n{qty} copies → print {sheets} sheet{(sheets == 1 ? "" : "s")} ({sheets * _layout.Count - qty} spare{(sheets * _layout.Count - qty == 1 ? "" : "s")})";
        }
        StatsText.Text = stats;
        DrawPreview();
    }

    private void DrawPreview()
    {
        PreviewCanvas.Children.Clear();
        if (_layout is null) return;
        var o = _options;

        // fit the sheet into the canvas with a margin for labels
        const double frameMargin = 26;
        // Pixels per millimetre: the smaller of the two axis fits, so the whole sheet fits inside
        // the canvas less frameMargin. For example, a 500 × 400 canvas and a 1000 × 700 mm sheet
        // give min(0.474, 0.534) = 0.474.
        double scale = Math.Min((PreviewCanvas.Width - frameMargin) / o.SheetWidthMm,
                                (PreviewCanvas.Height - frameMargin) / o.SheetHeightMm);
        double sw = o.SheetWidthMm * scale, sh = o.SheetHeightMm * scale;
        double ox = (PreviewCanvas.Width - sw) / 2;
        // Centres horizontally, but vertically only within the height less frameMargin, leaving
        // room below the sheet for the caption.
        double oy = (PreviewCanvas.Height - frameMargin - sh) / 2;

        // sheet (white, on the surrounding dark canvas)
        var sheetRect = new Rectangle { Width = sw, Height = sh, Fill = Brushes.White,
            Stroke = (Brush)FindResource("BorderBr"), StrokeThickness = 1.5 };
        Canvas.SetLeft(sheetRect, ox); Canvas.SetTop(sheetRect, oy);
        PreviewCanvas.Children.Add(sheetRect);

        // gripper band
        if (o.GripperMm > 0)
        {
            var gripper = new Rectangle { Width = sw, Height = o.GripperMm * scale,
                Fill = new SolidColorBrush(Color.FromArgb(60, 200, 60, 60)) };
            // The gripper band is drawn along the bottom edge of the sheet.
            Canvas.SetLeft(gripper, ox); Canvas.SetTop(gripper, oy + sh - o.GripperMm * scale);
            PreviewCanvas.Children.Add(gripper);
        }

        // margin (printable area) — dashed
        var printable = new Rectangle
        {
            Width = Math.Max(0, (o.SheetWidthMm - 2 * o.MarginMm) * scale),
            Height = Math.Max(0, (o.SheetHeightMm - 2 * o.MarginMm - o.GripperMm) * scale),
            Stroke = new SolidColorBrush(Color.FromArgb(120, 120, 130, 140)),
            StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 }
        };
        Canvas.SetLeft(printable, ox + o.MarginMm * scale);
        Canvas.SetTop(printable, oy + o.MarginMm * scale);
        PreviewCanvas.Children.Add(printable);

        // items
        bool useThumb = _thumb != null && _layout.Count <= MaxThumbSlots;
        var accent = new SolidColorBrush(Color.FromArgb(200, 45, 140, 255));
        var accentRot = new SolidColorBrush(Color.FromArgb(130, 45, 140, 255));
        foreach (var it in _layout.Items)
        {
            double x = ox + it.Xmm * scale, y = oy + it.Ymm * scale;
            double dispW = it.Wmm * scale, dispH = it.Hmm * scale;
            if (useThumb)
            {
                var img = new Image { Source = _thumb, Stretch = Stretch.Fill };
                if (it.Rotated)
                {
                    // The image is sized with width and height swapped, then turned 90°. Because
                    // LayoutTransform changes the laid-out size, its footprint on the canvas
                    // becomes dispW × dispH at the slot's top-left.
                    img.Width = dispH; img.Height = dispW;
                    img.LayoutTransform = new RotateTransform(90);
                }
                else { img.Width = dispW; img.Height = dispH; }
                Canvas.SetLeft(img, x); Canvas.SetTop(img, y);
                PreviewCanvas.Children.Add(img);
            }
            // An outline goes on every slot: dark over a thumbnail, white over a filled rectangle.
            var border = new Rectangle { Width = dispW, Height = dispH,
                Fill = useThumb ? Brushes.Transparent : (it.Rotated ? accentRot : accent),
                Stroke = useThumb ? new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)) : Brushes.White,
                StrokeThickness = 0.8 };
            Canvas.SetLeft(border, x); Canvas.SetTop(border, y);
            PreviewCanvas.Children.Add(border);
        }

        // sheet dimension caption
        string unit = InInches
            ? $"{o.SheetWidthMm / 25.4:0.##} × {o.SheetHeightMm / 25.4:0.##} in  ({o.SheetWidthMm:0.#} × {o.SheetHeightMm:0.#} mm)"
            : $"{o.SheetWidthMm:0.#} × {o.SheetHeightMm:0.#} mm  ({o.SheetWidthMm / 25.4:0.##} × {o.SheetHeightMm / 25.4:0.##} in)";
        var caption = new TextBlock { Text = $"Sheet: {unit}   ·   {_layout.Count}-up",
            Foreground = (Brush)FindResource("Fg"), FontSize = 13, FontWeight = FontWeights.SemiBold };
        // Measuring first gives the caption's width so it can be centred on the canvas.
        caption.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(caption, (PreviewCanvas.Width - caption.DesiredSize.Width) / 2);
        // Placed 8 px below the sheet, inside the space kept free by frameMargin.
        Canvas.SetTop(caption, oy + sh + 8);
        PreviewCanvas.Children.Add(caption);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_layout is null || _layout.Count == 0)
        {
            MessageBox.Show(this, "Nothing fits on the sheet — enlarge the sheet or reduce margins/gutter.",
                "Imposition", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Exporting is blocked when the licence service forbids it, even with a valid layout.
        if (!LicenseService.CanExport)
        {
            MessageBox.Show(this, "Your 30-day trial has ended, so exporting is switched off until you buy or activate a licence (Help → About).",
                "Trial ended", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new SaveFileDialog
        {
            Filter = "PDF file (*.pdf)|*.pdf",
            FileName = System.IO.Path.GetFileNameWithoutExtension(_doc.SourcePath) + $"-imposed-{_layout.Count}up.pdf",
            Title = "Export imposed gang sheet",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            Mouse.SetCursor(Cursors.Wait);
            ImpositionService.ExportPdf(_doc, _preset, _options, _layout, dlg.FileName,
                trialWatermark: !LicenseService.IsLicensed);
            Mouse.SetCursor(Cursors.Arrow);
            MessageBox.Show(this, $"Imposed sheet exported ({_layout.Count}-up, {_layout.UtilizationPct:0.#}% utilization):\n{dlg.FileName}",
                "Imposition", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The cursor is reset on both paths, and any export exception is shown as an error
            // message instead of propagating.
            Mouse.SetCursor(Cursors.Arrow);
            MessageBox.Show(this, ex.Message, "Imposition", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
