/*
 * Prepares artwork files for print. It loads a file into an ArtworkDocument and matches or builds
 * a ProductPreset for it. It runs a preflight check, applies fixes, draws trim, bleed, safe,
 * finishing and cut guides over a scaled preview, and exports PDFs, images, panels, cut files and
 * reports. Long jobs go through RunBusy, which sets _busy, disables the window, runs the work on a
 * pool thread and then runs a follow-up on the UI thread. Preview renders and cut traces also read
 * the document on pool threads, so they are recorded in _reads, and anything that changes or
 * disposes the document waits for them first. Control states are restored from App.Settings at
 * startup and written back by SaveExportPrefs and SaveGuidePrefs, and the _suppress flags keep
 * list changes made by code from re-running the selection handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace ArtworkFixPro;

public partial class MainWindow : Window
{
    /// <summary>
    /// The open artwork, null until a file loads; commands stop through RequireDoc or their own
    /// null checks while it is.
    /// </summary>
    private ArtworkDocument? _doc;
    /// <summary>
    /// The product that every check, preview and export is measured against; the constructor sets
    /// it before any handler that reads it can run.
    /// </summary>
    private ProductPreset _preset = null!;
    /// <summary>
    /// Last preflight result, kept so the text report can be written without running the check
    /// again.
    /// </summary>
    private PreflightReport? _report;
    /// <summary>
    /// True while RunBusy runs a job; new jobs, page switches and cut traces refuse or retry while
    /// it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set around code that changes PresetList's selection itself, so PresetList_SelectionChanged
    /// does not treat the change as a user pick and reset the product, note and layout.
    /// </summary>
    private bool _suppressPresetEvent;
    /// <summary>
    /// Cached bitmaps for the compare toggle: the working one is rendered again after each edit,
    /// the original only when a file or page is loaded.
    /// </summary>
    private BitmapSource? _workingPreview;
    private BitmapSource? _originalPreview;
    /// <summary>
    /// Index the custom-size unit box had before its last change, so CustomUnit_Changed converts
    /// the numbers only on a real switch.
    /// </summary>
    private int _lastCustomUnit;
    private string? _autoNote;  // set when the product/size was chosen automatically

    // 96 screen pixels per inch, in millimetres
    private const double ScreenPxPerMm = 3.7795275590551185;

    // ---------------- startup ----------------

    public MainWindow()
    {
        // The timer is a field initialiser, so it already exists here; each tick traces the cut
        // line again.
        InitializeComponent();
        _cutTimer.Tick += CutTimer_Tick;

        // The built-in list is bound first so the remembered product can be found in it by id
        // below.
        PresetList.ItemsSource = PresetService.BuiltIn();
        foreach (var b in PresetService.BleedPresets)
            BleedSizeBox.Items.Add(b.Label);

        // The remembered product is selected under suppression, so the change handler does not lay
        // out a page or start a check while no document is loaded.
        _suppressPresetEvent = true;
        var idx = PresetService.BuiltIn().FindIndex(p => p.Id == App.Settings.LastPresetId);
        // When the stored id is not in the list, the second product (index 1) is the fallback.
        PresetList.SelectedIndex = idx >= 0 ? idx : 1;
        // Keeps Clone's result rather than the list item, as every other place that takes a
        // product from the list does.
        _preset = ((ProductPreset)PresetList.SelectedItem).Clone();
        _suppressPresetEvent = false;

        SelectBleedPresetClosest(_preset.BleedMm);
        // The bleed mode is stored as text; anything unknown, including an empty value, gives
        // index 0, which SelectedBleedMode reads as Mirror.
        BleedModeBox.SelectedIndex = App.Settings.DefaultBleedMode switch
        {
            "Zoom" => 1,
            "EdgeColor" => 2,
            _ => 0
        };

        // Same index order as SelectedOutputColor, so a saved name comes back as the same choice;
        // unknown text means Keep.
        ColorBox.SelectedIndex = App.Settings.ExportColor switch
        {
            "Rgb" => 1,
            "CmykSwop" => 2,
            "CmykFogra" => 3,
            _ => 0
        };
        ChkRegMarks.IsChecked = App.Settings.ExportRegMarks;
        ChkColorBars.IsChecked = App.Settings.ExportColorBars;
        ChkPageInfo.IsChecked = App.Settings.ExportPageInfo;
        ChkKeepVector.IsChecked = App.Settings.ExportKeepVector;
        // Indices match SelectedStandard; index 0 is a plain PDF with no standard.
        StandardBox.SelectedIndex = App.Settings.ExportPdfStandard switch
        {
            "X4" => 1,
            "X1a" => 2,
            "X3" => 3,
            "A2b" => 4,
            "X6" => 5,
            _ => 0
        };
        ChkPrepRgb.IsChecked = App.Settings.PrepRgb;
        ChkPrepSpot.IsChecked = App.Settings.PrepSpot;
        ChkPrepFonts.IsChecked = App.Settings.PrepFonts;
        ChkPrepRich.IsChecked = App.Settings.PrepRich;
        ChkPrepOpBlack.IsChecked = App.Settings.PrepOpBlack;
        ChkPrepOpWhite.IsChecked = App.Settings.PrepOpWhite;
        ChkPrepTrap.IsChecked = App.Settings.PrepTrap;
        // Clamped so a stored index out of range still selects one of the five shapes, 0 to 4.
        CutShapeBox.SelectedIndex = Math.Clamp(App.Settings.CutShape, 0, 4);
        CutInnerBleedBox.Text = App.Settings.CutInnerBleed.ToString(CultureInfo.InvariantCulture);
        ChkCutTrim.IsChecked = App.Settings.CutTrim;
        // Shows or hides the window-cut options for the restored shape before the offset box is
        // filled.
        UpdateCutPanel();
        CutOffsetBox.Text = App.Settings.CutOffset.ToString(CultureInfo.InvariantCulture);
        CutCornerBox.Text = App.Settings.CutCorner.ToString(CultureInfo.InvariantCulture);
        ChkCutSmooth.IsChecked = App.Settings.CutSmooth;
        ChkCutHoles.IsChecked = App.Settings.CutHoles;
        // Three detail levels, 0 to 2.
        CutDetailBox.SelectedIndex = Math.Clamp(App.Settings.CutDetail, 0, 2);
        // A blank stored name falls back to the same default spot name that CutOptionsFromUi uses.
        CutNameBox.Text = string.IsNullOrWhiteSpace(App.Settings.CutName) ? "CutContour" : App.Settings.CutName;
        ChkCutExport.IsChecked = App.Settings.CutExport;
        ChkCutShow.IsChecked = App.Settings.CutShow;
        LfHemBox.Text = App.Settings.LfHem.ToString(CultureInfo.InvariantCulture);
        // Hem sides are stored as the letters T, B, L and R in one string, the form Sides builds
        // on save; each box is on when its letter appears.
        ChkHemT.IsChecked = App.Settings.LfHemSides.Contains('T');
        ChkHemB.IsChecked = App.Settings.LfHemSides.Contains('B');
        ChkHemL.IsChecked = App.Settings.LfHemSides.Contains('L');
        ChkHemR.IsChecked = App.Settings.LfHemSides.Contains('R');
        ChkLfGrommets.IsChecked = App.Settings.LfGrommets;
        LfGromDiaBox.Text = App.Settings.LfGrommetDia.ToString(CultureInfo.InvariantCulture);
        LfGromSpaceBox.Text = App.Settings.LfGrommetSpacing.ToString(CultureInfo.InvariantCulture);
        LfGromInsetBox.Text = App.Settings.LfGrommetInset.ToString(CultureInfo.InvariantCulture);
        ChkGromT.IsChecked = App.Settings.LfGrommetSides.Contains('T');
        ChkGromB.IsChecked = App.Settings.LfGrommetSides.Contains('B');
        ChkGromL.IsChecked = App.Settings.LfGrommetSides.Contains('L');
        ChkGromR.IsChecked = App.Settings.LfGrommetSides.Contains('R');
        LfPocketTopBox.Text = App.Settings.LfPocketTop.ToString(CultureInfo.InvariantCulture);
        LfPocketBottomBox.Text = App.Settings.LfPocketBottom.ToString(CultureInfo.InvariantCulture);
        // Clamped to the eleven entries of RollMm.
        LfRollBox.SelectedIndex = Math.Clamp(App.Settings.LfRoll, 0, 10);
        LfMaxLenBox.Text = App.Settings.LfMaxLength.ToString(CultureInfo.InvariantCulture);
        LfOverlapBox.Text = App.Settings.LfOverlap.ToString(CultureInfo.InvariantCulture);
        ChkLfShow.IsChecked = App.Settings.LfShow;
        // The ink limit is stored as a total percentage; 0 or any value not in the list selects
        // the first entry, which BuildExportOptions turns back into 0.
        InkBox.SelectedIndex = App.Settings.PrepInk switch
        {
            260 => 1,
            280 => 2,
            300 => 3,
            320 => 4,
            340 => 5,
            _ => 0
        };

        // Any theme value other than "Light" shows as dark.
        MenuDarkTheme.IsChecked = App.Settings.Theme != "Light";
        MenuSimpleMode.IsChecked = App.Settings.SimpleMode;
        ApplySimpleMode(App.Settings.SimpleMode);
        // The sidebar check boxes and the menu items show the same guide state, so both are set
        // from one stored value.
        ChkTrim.IsChecked = MenuShowTrim.IsChecked = App.Settings.ShowTrim;
        ChkBleed.IsChecked = MenuShowBleed.IsChecked = App.Settings.ShowBleed;
        ChkSafe.IsChecked = MenuShowSafe.IsChecked = App.Settings.ShowSafe;
        RebuildRecentMenu();

        UpdateLicenseBadge();
        RefreshUpdateButton();

        // Not awaited, because a constructor cannot await; the check runs on after the window is
        // built and reports through the update button.
        CheckForUpdatesAsync(manual: false);

        // Keyboard shortcuts (work anywhere in the window)
        PreviewKeyDown += MainWindow_PreviewKeyDown;
    }

    // ---------------- file opening ----------------

    private void OpenArtwork_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = ImageLoader.OpenFilter,
            Title = "Open artwork"
        };
        if (dlg.ShowDialog(this) == true)
            OpenPath(dlg.FileName);
    }

    /// <summary>
    /// Opens either a project or an artwork file. The load runs on a pool thread inside RunBusy,
    /// and the old document is disposed only after the new one has loaded, so a failed load leaves
    /// the previous artwork open. The follow-up resets the view, asks for a print size when the
    /// file has no DPI, matches a product, and then renders and checks the new file.
    /// </summary>
    public async void OpenPath(string path)
    {
        // A second open while a job runs is dropped without a message.
        if (_busy) return;
        // Project files are recognised by their extension alone, in any letter case.
        if (Path.GetExtension(path).Equals(ProjectService.Extension, StringComparison.OrdinalIgnoreCase))
        {
            await OpenProjectPath(path);
            return;
        }
        await RunBusy("Opening " + Path.GetFileName(path) + "…",
            () =>
            {
                var doc = ArtworkDocument.Load(path);
                _doc?.Dispose();
                _doc = doc;
            },
            async () =>
            {
                App.Settings.PushRecent(App.Settings.RecentFiles, path);
                RebuildRecentMenu();
                EmptyHint.Visibility = Visibility.Collapsed;
                PageBorder.Visibility = Visibility.Visible;
                LegendBar.Visibility = Visibility.Visible;
                CompareToggle.IsChecked = false;
                _autoNote = null;
                // The size question comes before the product match, because AutoPickProduct
                // compares the file's physical size against the product list.
                AskFileSizeIfUnknown();
                AutoPickProduct();
                RefreshPagePanel();
                // Both previews are rendered, because the compare toggle needs the untouched
                // original of the new file.
                await RefreshPreviewAsync(alsoOriginal: true);
                // AnalyzeAsync can start its own RunBusy here because RunBusy clears _busy before
                // it calls this follow-up.
                await AnalyzeAsync();
            });
    }

    /// <summary>
    /// Same flow as OpenPath, but for a saved project: the document and its product come back
    /// together, so no product is matched automatically and no size question is asked.
    /// </summary>
    private async Task OpenProjectPath(string path)
    {
        await RunBusy("Opening project…",
            () =>
            {
                var (doc, preset) = ProjectService.Load(path);
                _doc?.Dispose();
                _doc = doc;
                _preset = PresetService.Refresh(preset);
            },
            async () =>
            {
                App.Settings.PushRecent(App.Settings.RecentProjects, path);
                RebuildRecentMenu();
                EmptyHint.Visibility = Visibility.Collapsed;
                PageBorder.Visibility = Visibility.Visible;
                LegendBar.Visibility = Visibility.Visible;
                // The project's product is its own choice, not an automatic one.
                _autoNote = null;
                // Selects the project's product in the list, or nothing when its id is not a
                // built-in one, without firing the change handler.
                SyncPresetSelection();
                RefreshPagePanel();
                await RefreshPreviewAsync(alsoOriginal: true);
                await AnalyzeAsync();
            });
    }

    private void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = ProjectService.Filter,
            Title = "Open project"
        };
        if (dlg.ShowDialog(this) == true)
            OpenProjectPath(dlg.FileName);
    }

    private async void SaveProject_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        var dlg = new SaveFileDialog
        {
            Filter = ProjectService.Filter,
            FileName = Path.GetFileNameWithoutExtension(_doc!.SourcePath) + ProjectService.Extension,
            InitialDirectory = SettingsService.ProjectsDir,
            Title = "Save project"
        };
        if (dlg.ShowDialog(this) != true) return;
        var path = dlg.FileName;
        // The save runs on a pool thread; the recent list and status change only when it succeeds,
        // because RunBusy skips the follow-up after an exception.
        await RunBusy("Saving project…",
            () => ProjectService.Save(_doc!, _preset, path),
            () =>
            {
                App.Settings.PushRecent(App.Settings.RecentProjects, path);
                RebuildRecentMenu();
                SetStatus("Project saved: " + path);
                return Task.CompletedTask;
            });
    }

    // Drag and drop anywhere on the window
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; anything else is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            // Several items, or a single folder, lead to a question first; one plain file opens
            // directly.
            if (files.Length > 1 || Directory.Exists(files[0]))
            {
                var r = WpfMessageBox.Show(this,
                    (files.Length > 1 ? $"You dropped {files.Length} items." : "You dropped a folder.")
                    + "\n\nYes = process them all in Batch: each file is checked, fixed and saved as its own print-ready PDF (your originals are never changed)."
                    + (files.Length > 1 ? "\nNo = open just the first file." : "\nNo = do nothing."),
                    "Several files",
                    files.Length > 1 ? WpfMessageBoxButton.YesNoCancel : WpfMessageBoxButton.YesNo,
                    WpfMessageBoxImage.Question);
                // Yes passes every dropped path, folders included, to the batch window with the
                // current product, export options and bleed mode; the export preferences are saved
                // first.
                if (r == WpfMessageBoxResult.Yes)
                {
                    if (_busy || !EnsureCanExport()) return;
                    SaveExportPrefs();
                    var win = new BatchWindow(_preset, BuildExportOptions(false), SelectedBleedMode)
                    {
                        Owner = this
                    };
                    win.AddPaths(files);
                    win.ShowDialog();
                    return;
                }
                else if (r == WpfMessageBoxResult.No && files.Length > 1)
                    OpenPath(files[0]);
                // No with a single folder dropped, and Cancel in any case, do nothing.
                return;
            }
            OpenPath(files[0]);
        }
    }

    /// <summary>
    /// Shows at most ten entries: all recent files first, then up to three recent projects to fill
    /// the rest. Example: nine files and three projects show the nine files and one project. Each
    /// item reopens its path through OpenPath, which sends project files to the project loader by
    /// extension.
    /// </summary>
    private void RebuildRecentMenu()
    {
        RecentMenu.Items.Clear();
        var all = App.Settings.RecentFiles.Concat(App.Settings.RecentProjects.Take(3)).Take(10).ToList();
        if (all.Count == 0)
        {
            RecentMenu.Items.Add(new MenuItem { Header = "(empty)", IsEnabled = false });
            return;
        }
        foreach (var p in all)
        {
            var item = new MenuItem { Header = p };
            item.Click += (_, _) => OpenPath(p);
            RecentMenu.Items.Add(item);
        }
    }

    // ---------------- preset & bleed ----------------

    private void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by code under the suppression flag and the -1 selection that a
        // custom size sets.
        if (_suppressPresetEvent || PresetList.SelectedItem is not ProductPreset p) return;
        // A real pick clears the automatic-choice note, remembers the product and moves the bleed
        // box to the nearest preset bleed.
        _preset = p.Clone();
        _autoNote = null;
        App.Settings.LastPresetId = p.Id;
        SelectBleedPresetClosest(_preset.BleedMm);
        RelayoutPageForPreset();
        // Restarting the debounce timer traces the cut line once, 300 ms after the last change.
        _cutTimer.Stop();
        _cutTimer.Start();   // the cut line belongs to the product too
        // Not awaited; the handler returns while the new check runs.
        if (_doc != null) _ = AnalyzeAsync(); // re-run against the new spec
    }

    private void UseCustom_Click(object sender, RoutedEventArgs e)
    {
        // All five boxes must parse, with width and height above zero, bleed and safe margin not
        // negative and at least 30 DPI; the numbers are in the unit picked in CustomUnit.
        if (!Num.TryParse(CustomW.Text, out var w) || !Num.TryParse(CustomH.Text, out var h) ||
            !Num.TryParse(CustomBleed.Text, out var b) || !Num.TryParse(CustomSafe.Text, out var s) ||
            !Num.TryParseInt(CustomDpi.Text, out var dpi) || w <= 0 || h <= 0 || b < 0 || s < 0 || dpi < 30)
        {
            WpfMessageBox.Show(this,
                "Please enter valid numbers for width, height, bleed, safe margin and DPI (for example 8.5, 11, 0.125, 0.125, 300).",
                "Custom size", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            return;
        }
        // Index 0 of the unit box is inches, so the values are multiplied by 25.4; millimetres are
        // used as typed.
        bool inch = CustomUnit.SelectedIndex == 0;
        double mul = inch ? 25.4 : 1.0; // everything is handled in mm internally

        if (s * 2 >= Math.Min(w, h) || b * 2 >= Math.Min(w, h) * 4)
        {
            WpfMessageBox.Show(this, "The safe margin is too big for this size: it would leave no room inside the trim. Use a smaller safe margin.",
                "Custom size", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            return;
        }
        // A resolution above 1200 is capped rather than refused.
        if (dpi > 1200) dpi = 1200;
        // A long side over 500 mm marks the product as large format. Example: 24 × 36 in is 609.6
        // × 914.4 mm, so it is large.
        bool large = Math.Max(w * mul, h * mul) > 500;
        _preset = PresetService.Custom(w * mul, h * mul, b * mul, s * mul, dpi, large);
        // The product keeps the unit it was typed in, so its size labels use that unit.
        _preset.InchesOverride = inch;
        _autoNote = null;

        // Clearing the list selection under suppression leaves no built-in product highlighted
        // without running the list handler.
        _suppressPresetEvent = true;
        PresetList.SelectedIndex = -1;
        _suppressPresetEvent = false;
        SelectBleedPresetClosest(_preset.BleedMm);
        SetStatus($"Custom product: {_preset.SizeLabel}, bleed {_preset.BleedMm:0.##} mm, safe {_preset.SafeMarginMm:0.##} mm, {dpi} DPI");
        RelayoutPageForPreset();
        _cutTimer.Stop();
        _cutTimer.Start();   // the finishing marks must be re-drawn for the new size
        if (_doc != null) _ = AnalyzeAsync();
    }

    /// <summary>
    /// Converts the four size boxes when the unit switches. Index 1 is millimetres, so switching to
    /// it multiplies by 25.4 and rounds to 0.1 mm; switching back divides and rounds to 0.001 in.
    /// Example: 8.5 in becomes 215.9 mm, and 215.9 mm becomes 8.5 in. Boxes that do not parse are
    /// left as they are.
    /// </summary>
    private void CustomUnit_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The box fires while XAML sets it up, before the window is loaded; the stored last unit
        // stops a repeated selection from converting twice.
        if (!IsLoaded || _lastCustomUnit == CustomUnit.SelectedIndex) return;
        double factor = CustomUnit.SelectedIndex == 1 ? 25.4 : 1 / 25.4;
        foreach (var box in new[] { CustomW, CustomH, CustomBleed, CustomSafe })
            if (Num.TryParse(box.Text, out var v))
                box.Text = Math.Round(v * factor, CustomUnit.SelectedIndex == 1 ? 1 : 3).ToString("0.###", CultureInfo.InvariantCulture);
        _lastCustomUnit = CustomUnit.SelectedIndex;
    }

    /// <summary>
    /// The file has no DPI inside (SVG/BMP/raw), so its print size is only a guess. Ask once how big it is meant to
    /// print. Scripted runs skip the question with AFP_NO_SIZE_PROMPT=1 so nothing waits for a person.
    /// </summary>
    private void AskFileSizeIfUnknown()
    {
        // Asked only when the loaded document reports no density of its own.
        if (_doc == null || !_doc.DensityMissing) return;
        if (Environment.GetEnvironmentVariable("AFP_NO_SIZE_PROMPT") == "1") return;
        var win = new FileSizeWindow(_doc) { Owner = this };
        // Cancelling leaves the document's own size guess untouched.
        if (win.ShowDialog() == true) _doc.AssumeDpi(win.Dpi);
    }

    /// <summary>
    /// Pick the product from the artwork itself: the product whose trim size, with or without its bleed, matches the
    /// file's size. When none matches, the canvas takes the file's own size.
    /// </summary>
    private void AutoPickProduct()
    {
        if (_doc == null) return;
        // The file's physical size, or its trim box when it has one.
        double w = _doc.PhysicalWidthIn * 25.4, h = _doc.PhysicalHeightIn * 25.4;
        // Trim box values are in PDF points (72 per inch). Example: 612 pt → 8.5 in → 215.9 mm.
        if (_doc.Boxes?.Trim is var t && t.HasValue) { w = t.Value.W / 72.0 * 25.4; h = t.Value.H / 72.0 * 25.4; }

        // The current product already fits the file: keep it.
        if (_preset != null && (MatchesSize(_preset, w, h, 0) || MatchesSize(_preset, w, h, _preset.BleedMm))) return;

        // The first product in list order that matches wins, either at trim size or with its own
        // bleed added. Example: a file of 222.25 × 285.75 mm matches a 215.9 × 279.4 mm product
        // with 3.175 mm bleed, because the trim plus twice the bleed is exactly that size.
        var hit = PresetList.ItemsSource is List<ProductPreset> all
            ? all.FirstOrDefault(p => MatchesSize(p, w, h, 0) || MatchesSize(p, w, h, p.BleedMm))
            : null;

        // With no match, the canvas is built from the file size instead, and that method sets its
        // own note.
        if (hit == null) { UseFileSizeAsCanvas(w, h); return; }

        _suppressPresetEvent = true;   // do not reset the canvas the user has already seen
        PresetList.SelectedItem = hit;
        PresetList.ScrollIntoView(hit);
        _suppressPresetEvent = false;

        // The same steps as a user pick, except that the note is kept so the report can tell the
        // user why this product appeared.
        _preset = hit.Clone();
        App.Settings.LastPresetId = hit.Id;
        SelectBleedPresetClosest(_preset.BleedMm);
        _autoNote = $"Your file is {w / 25.4 :0.##} × {h / 25.4:0.##} in, which is the size of {hit.Name}, so that product was chosen for you.";
    }

    // Two sizes match within two per cent, in either orientation.
    private static bool MatchesSize(ProductPreset p, double w, double h, double bleed)
    {
        // The target size: passing the product's bleed compares against the bleed box, passing 0
        // compares against the trim.
        double pw = p.TrimWidthMm + 2 * bleed, ph = p.TrimHeightMm + 2 * bleed;
        // && binds tighter than ||, so this tests the same orientation or the rotated one.
        // Example: a 279 × 216 mm file matches a 215.9 × 279.4 mm product through the second test.
        return RelDiff(w, pw) < 0.02 && RelDiff(h, ph) < 0.02 || RelDiff(w, ph) < 0.02 && RelDiff(h, pw) < 0.02;
    }

    /// <summary>
    /// The difference as a share of the larger value, so the order of the arguments does not
    /// matter. Example: 100 and 98 give 0.02. Two zeros give NaN, which fails every comparison.
    /// </summary>
    internal static double RelDiff(double a, double b) => Math.Abs(a - b) / Math.Max(a, b);

    /// <summary>
    /// The artwork is not a standard product size, so the canvas takes the artwork's own size. Bleed and safe margin
    /// are 3.175 mm, or a quarter of the short side when that is smaller. A size within 0.02 in of a quarter inch is
    /// snapped to it, any other is rounded to 0.01 in, so that 21.0006 x 8.0001 in becomes 21 x 8.
    /// </summary>
    private void UseFileSizeAsCanvas(double wMm, double hMm)
    {
        // Example: 8.43 in times 4 is 33.72, which rounds to 34, that is 8.5 in. That is 0.07
        // away, more than 0.02, so the size stays 8.43 in.
        static double Clean(double mm) { double i = mm / 25.4, r = Math.Round(i * 4) / 4.0; return (Math.Abs(i - r) < 0.02 ? r : Math.Round(i, 2)) * 25.4; }
        wMm = Clean(wMm); hMm = Clean(hMm);
        // A side under 5 mm after cleaning leaves the current product in place and sets no note.
        if (wMm < 5 || hMm < 5) return;

        double shortMm = Math.Min(wMm, hMm);
        // Both margins are capped at a quarter of the short side, so a 10 mm wide strip gets at
        // most 2.5 mm.
        double bleed = Math.Min(PresetService.StdBleedMm, shortMm * 0.25), safe = Math.Min(PresetService.StdSafeMm, shortMm * 0.25);
        bool large = Math.Max(wMm, hMm) > 500;
        // Large canvases get 150 DPI, all others 300.
        _preset = PresetService.Custom(wMm, hMm, bleed, safe, large ? 150 : 300, large);
        // Show the numbers in the unit picked in the custom size box.
        bool inch = CustomUnit.SelectedIndex == 0;
        // Converts mm to inches for display when the inch unit is picked.
        double mul = inch ? 1 / 25.4 : 1;
        _preset.InchesOverride = inch;

        _suppressPresetEvent = true;
        PresetList.SelectedIndex = -1;
        _suppressPresetEvent = false;
        SelectBleedPresetClosest(_preset.BleedMm);

        // The custom boxes are filled with the new size so that pressing the custom button
        // rebuilds the same product; L writes inches to three decimals and millimetres to one.
        CustomW.Text = L(wMm); CustomH.Text = L(hMm);
        CustomBleed.Text = L(bleed); CustomSafe.Text = L(safe);
        CustomDpi.Text = (large ? 150 : 300).ToString();
        _autoNote = $"The canvas was set to your file's own size, {wMm / 25.4:0.##} × {hMm / 25.4:0.##} in, because it is not a standard product size. Pick a product on the left if you want a standard size instead.";

        string L(double mm) => (mm * mul).ToString(inch ? "0.###" : "0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Size the page preview for the current product and re-draw the guide lines. Called on every change of product
    /// or size.
    /// </summary>
    private void RelayoutPageForPreset()
    {
        // Without a document only the guides are cleared. Otherwise fitting the zoom resizes the
        // page frame, and that size change redraws the guides through PageBorder_SizeChanged.
        if (_doc == null) { UpdateGuides(); return; }
        ZoomFit_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Used after a project load; a product id that is not in the built-in list gives index -1, so
    /// nothing is selected.
    /// </summary>
    private void SyncPresetSelection()
    {
        _suppressPresetEvent = true;
        var list = (List<ProductPreset>)PresetList.ItemsSource;
        PresetList.SelectedIndex = list.FindIndex(p => p.Id == _preset.Id);
        _suppressPresetEvent = false;
        SelectBleedPresetClosest(_preset.BleedMm);
    }

    /// <summary>
    /// Searches the bleed presets for the one nearest the given millimetres; on a tie the earlier
    /// preset stays, because the test is strict.
    /// </summary>
    private void SelectBleedPresetClosest(double mm)
    {
        int best = 0;
        double bestDiff = double.MaxValue;
        for (int i = 0; i < PresetService.BleedPresets.Length; i++)
        {
            double d = Math.Abs(PresetService.BleedPresets[i].Mm - mm);
            if (d < bestDiff) { bestDiff = d; best = i; }
        }
        BleedSizeBox.SelectedIndex = best;
    }

    /// <summary>
    /// Falls back to the product's own bleed when the box has no selection.
    /// </summary>
    private double SelectedBleedMm => BleedSizeBox.SelectedIndex >= 0
        ? PresetService.BleedPresets[BleedSizeBox.SelectedIndex].Mm
        : _preset.BleedMm;

    /// <summary>
    /// The index order matches the constructor's mapping of the stored bleed mode.
    /// </summary>
    private BleedMode SelectedBleedMode => BleedModeBox.SelectedIndex switch
    {
        1 => BleedMode.Zoom,
        2 => BleedMode.EdgeColor,
        _ => BleedMode.Mirror
    };

    // ---------------- preflight & fixes ----------------

    private async void Analyze_Click(object sender, RoutedEventArgs e) => await AnalyzeAsync();

    /// <summary>
    /// The check runs on a pool thread; its result is stored and shown only in the follow-up on the
    /// UI thread. When another job holds _busy, RunBusy returns at once and the shown report stays
    /// as it was.
    /// </summary>
    private async Task AnalyzeAsync()
    {
        if (_doc == null) return;
        PreflightReport? rep = null;
        await RunBusy("Running print check…",
            () => rep = PreflightService.Analyze(_doc, _preset),
            () =>
            {
                _report = rep;
                // rep is set here, because the follow-up runs only after the work finished without
                // throwing.
                ShowReport(rep!);
                UpdateStatusInfo();
                return Task.CompletedTask;
            });
    }

    private void ShowReport(PreflightReport r)
    {
        ScoreValue.Text = r.Score.ToString();
        ScoreLevel.Text = r.LevelLabel;
        // Brushes are looked up on each call, so after a theme switch the next report uses the new
        // colours.
        Brush statusBrush = r.Level switch
        {
            ReadinessLevel.Ready => (Brush)FindResource("Good"),
            ReadinessLevel.NeedsReview => (Brush)FindResource("Warn"),
            _ => (Brush)FindResource("Bad")
        };
        ScoreDot.Fill = statusBrush;
        ScoreValue.Foreground = statusBrush;

        var p = EffectivePreset;
        // Vector artwork shows no DPI figure. For bleed, present wins over missing, and neither
        // one means no bleed is needed.
        ScoreDetail.Text = $"{p.Name} · trim {p.SizeLabel} · bleed {p.BleedMm:0.##} mm · {(_doc?.Vector != null ? "vector artwork" : $"effective ~{r.EffectiveDpi:0} DPI")} · {(r.BleedPresent ? "bleed present" : r.BleedNeeded ? "bleed missing" : "no bleed needed")}";

        var items = r.Issues.Select(i => new IssueVm
        {
            Title = i.Title,
            Detail = i.Detail,
            FixHint = i.FixHint,
            Dot = i.Severity switch
            {
                IssueSeverity.Problem => (Brush)FindResource("Bad"),
                IssueSeverity.Warning => (Brush)FindResource("Warn"),
                _ => (Brush)FindResource("FgDim")
            }
        }).ToList();

        // The automatic-choice note goes first and counts as an item, so the "no issues" text does
        // not appear while it is set.
        if (_autoNote != null)
            items.Insert(0, new IssueVm
            {
                Title = "Product chosen for you",
                Detail = _autoNote,
                FixHint = "Not right? Pick another product in the list on the left.",
                Dot = (Brush)FindResource("Accent")
            });

        IssuesList.ItemsSource = items;
        // Guides are redrawn because the legend and the hatch depend on the document state the
        // check just looked at.
        UpdateGuides();

        NoIssuesText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoIssuesText.Text = items.Count == 0 ? "No issues found — file looks good!" : "";
    }

    private async void SmartFix_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        // The bleed mode is read on the UI thread before the work moves to a pool thread, where
        // controls cannot be read.
        var mode = SelectedBleedMode;
        await RunBusy("Smart Fix — fitting content inside the safe area and building bleed from the artwork…",
            () => _doc!.SmartFix(_preset, mode),
            AfterEdit);
    }

    private async void BestFit_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        var mode = SelectedBleedMode;
        await RunBusy("Filling product size (photo crop)…",
            () => _doc!.BestFit(_preset, mode),
            AfterEdit);
    }

    private async void TrimBorders_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        // The pixel width before the trim; if it is the same afterwards, nothing is taken as
        // trimmed.
        uint before = _doc!.PixelWidth;
        await RunBusy("Trimming borders…",
            () => _doc!.TrimBorders(),
            async () =>
            {
                if (_doc!.PixelWidth == before) SetStatus("No uniform border found to trim.");
                await AfterEdit();
            });
    }

    private async void AddBleed_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        // Read on the UI thread, because the work delegate runs on a pool thread.
        double mm = SelectedBleedMm;
        var mode = SelectedBleedMode;
        await RunBusy($"Adding {mm:0.##} mm bleed…",
            () => _doc!.AddBleed(mm, mode),
            AfterEdit);
    }

    private async void Rotate_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        await RunBusy("Rotating…", () => _doc!.Rotate90(), AfterEdit);
    }

    private async void RotateLeft_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        await RunBusy("Rotating…", () => _doc!.RotateLeft(), AfterEdit);
    }

    private async void FlipH_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        await RunBusy("Mirroring…", () => _doc!.Flip(true), AfterEdit);
    }

    private async void FlipV_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        await RunBusy("Flipping…", () => _doc!.Flip(false), AfterEdit);
    }

    private async void Straighten_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        await RunBusy("Straightening…", () => _doc!.Straighten(), AfterEdit);
    }

    private async void Upscale_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        await RunBusy("Upscaling (high-quality resample)…",
            () => _doc!.UpscaleToDpi(_preset), AfterEdit);
    }

    private async void AiUpscale_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        // The upscale replaces and disposes the working picture, which a preview render or cut
        // trace may still read.
        await _reads;
        // Vector artwork is refused before the dialog opens.
        if (_doc!.Vector != null)
        {
            WpfMessageBox.Show(this, "This artwork is vector, so it has no resolution to restore: it stays sharp at any size.", "AI upscale", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            return;
        }
        var win = new AiUpscaleWindow(_doc!, _preset) { Owner = this };
        // The dialog does the upscale itself; a true result only starts the refresh and the new
        // check, which is not awaited.
        if (win.ShowDialog() == true) _ = AfterEdit();
    }

    private async void Enhance_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        bool sharpen = ChkSharpen.IsChecked == true;
        bool denoise = ChkDenoise.IsChecked == true;
        bool auto = ChkAutoColor.IsChecked == true;
        double bri = SlBrightness.Value, con = SlContrast.Value;
        // Slider values within 0.1 of zero count as untouched, so nothing runs unless at least one
        // option is set.
        if (!sharpen && !denoise && !auto && Math.Abs(bri) < 0.1 && Math.Abs(con) < 0.1)
        {
            SetStatus("No enhancement options selected.");
            return;
        }
        await RunBusy("Enhancing image…", () => _doc!.Enhance(sharpen, denoise, auto, bri, con), AfterEdit);
    }

    private async void Resize_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        // Parsing as uint rejects negative numbers and text; zero is refused separately.
        if (!uint.TryParse(ResizeW.Text, out uint w) || !uint.TryParse(ResizeH.Text, out uint h) || w == 0 || h == 0)
        {
            WpfMessageBox.Show(this, "Enter a valid pixel width and height.", "Resize", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            return;
        }
        bool keep = ChkKeepAspect.IsChecked == true;
        await RunBusy("Resizing…", () => _doc!.ResizeTo(w, h, keep), AfterEdit);
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        // Undo and redo run on the UI thread, not through RunBusy; the preview and check then
        // follow as after any edit.
        if (_doc == null || !_doc.CanUndo) return;
        _doc.Undo();
        await RefreshPreviewAsync();
        await AnalyzeAsync();
    }

    private async void Redo_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null || !_doc.CanRedo) return;
        _doc.Redo();
        await RefreshPreviewAsync();
        await AnalyzeAsync();
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        // The reset disposes the working picture, which a preview render or cut trace may still read.
        await _reads;
        _doc!.ResetToOriginal();
        await RefreshPreviewAsync();
        await AnalyzeAsync();
    }

    /// <summary>
    /// Every edit ends here: a new working preview first, then a new preflight check once the
    /// preview is done.
    /// </summary>
    private async Task AfterEdit()
    {
        await RefreshPreviewAsync();
        await AnalyzeAsync();
    }

    // ---------------- PDF export ----------------

    private async void ExportPdf_Click(object sender, RoutedEventArgs e) => await ExportPdfCore(false);
    private async void ExportProof_Click(object sender, RoutedEventArgs e) => await ExportPdfCore(true);

    /// <summary>
    /// Shared by print-ready and proof exports. The PDF is written on a pool thread. A refusal to
    /// build the chosen PDF standard is caught inside the work, so it does not reach RunBusy's
    /// error box, and the user is then offered a flattened export once.
    /// </summary>
    private async Task ExportPdfCore(bool proof)
    {
        if (!RequireDoc()) return;
        if (!EnsureCanExport()) return;
        var dlg = new SaveFileDialog
        {
            Filter = "PDF file (*.pdf)|*.pdf",
            FileName = SuggestName(proof ? "-proof" : "-print-ready") + ".pdf",
            Title = proof ? "Export client proof PDF" : "Export print-ready PDF"
        };
        if (!string.IsNullOrEmpty(App.Settings.ExportFolder) && Directory.Exists(App.Settings.ExportFolder))
            dlg.InitialDirectory = App.Settings.ExportFolder;
        if (dlg.ShowDialog(this) != true) return;
        string path = dlg.FileName;
        // Options are read from the controls now, before the work moves to a pool thread.
        var opts = BuildExportOptions(proof);
        // Kept for the status text; the same flag is in the options.
        bool trial = opts.TrialWatermark;

        PdfExportResult? res = null;
        PdfXException? refused = null;
        Action work = () =>
        {
            try { res = ExportService.ExportPdf(_doc!, _preset, path, opts); }
            catch (PdfXException ex) { refused = ex; }   // asked for a standard that cannot be made: the user chooses
        };
        Func<Task> done = () =>
        {
            // After a refusal nothing is saved or noted; the question after RunBusy handles it.
            if (refused != null) return Task.CompletedTask;   // handled below, outside the busy lock
            App.Settings.ExportFolder = Path.GetDirectoryName(path) ?? "";
            SaveExportPrefs();
            NoteExport(path);
            SetStatus("Exported: " + path +
                      (res?.Standard is { } s && s != PdfStandard.None ? "  (" + PdfXChecker.Name(s) + ")" : "") +
                      (res?.UsedVector == true ? "  (live vector)" : "") +
                      $"  ({res?.ColorUsed ?? "RGB"})" +
                      (trial ? "  (trial watermark applied — activate a license to remove)" : ""));
            // Only notes that start with these two prefixes are shown in a message box.
            if (res != null && res.Notes.Any(n => n.StartsWith("PDF artwork prepared", StringComparison.Ordinal) ||
                                                          n.StartsWith("Not changed", StringComparison.Ordinal)))
                WpfMessageBox.Show(this, string.Join("\n\n", res.Notes.Where(n => n.StartsWith("PDF artwork prepared", StringComparison.Ordinal) ||
                                                                                  n.StartsWith("Not changed", StringComparison.Ordinal))), "Export notes",
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            return Task.CompletedTask;
        };
        await RunBusy("Exporting PDF…", work, done);

        // Asked for a standard the artwork could not be made into as a live PDF: the user chooses, and the answer is to
        // re-run WITH the flatten flag, never a silent switch.
        if (refused != null)
        {
            var r = WpfMessageBox.Show(this,
                $"{PdfXChecker.Name(opts.Standard)} cannot be made with this artwork as live vector:\n\n • "
                    + string.Join("\n • ", refused.Issues.Select(x => x.Message))
                    + "\n\nExport it as a picture instead? The file will still be "
                    + $"{PdfXChecker.Name(opts.Standard)}, but text and shapes become pixels."
                    + "\n\nYes = export as a picture      No = cancel (fix the PDF in your design program, or pick Standard PDF)",
                "PDF/X", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Warning);
            if (r != WpfMessageBoxResult.Yes)
            {
                SetStatus("PDF/X export cancelled.");
                return;
            }
            // The second run reuses the same work and follow-up with the flatten flag set, so a
            // success is recorded just like a success on the first try.
            opts.PdfXFlattenIfNeeded = true;
            refused = null;
            await RunBusy("Exporting PDF…", work, done);
        }
    }

    private async void ExportRaster_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        if (!EnsureCanExport()) return;
        var dlg = new SaveFileDialog
        {
            Filter = "JPEG (*.jpg)|*.jpg|PNG (*.png)|*.png|TIFF (*.tif)|*.tif",
            FileName = SuggestName("-fixed") + ".jpg",
            Title = "Export flattened image"
        };
        if (!string.IsNullOrEmpty(App.Settings.ExportFolder) && Directory.Exists(App.Settings.ExportFolder))
            dlg.InitialDirectory = App.Settings.ExportFolder;
        if (dlg.ShowDialog(this) != true) return;
        string path = dlg.FileName;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // The format comes from the typed extension; a missing or unknown one falls back to the
        // chosen filter, where 1 is JPEG, 2 PNG and 3 TIFF. Example: "poster.bak" with the PNG
        // filter gives png, and the path becomes "poster.bak.png".
        string fmt = ext switch { ".png" => "png", ".tif" or ".tiff" => "tiff", ".jpg" or ".jpeg" => "jpg", _ => dlg.FilterIndex switch { 2 => "png", 3 => "tiff", _ => "jpg" } };
        if (ext is not ".png" and not ".tif" and not ".tiff" and not ".jpg" and not ".jpeg")
            path += fmt switch { "png" => ".png", "tiff" => ".tif", _ => ".jpg" };

        bool trial = !LicenseService.IsLicensed;                // watermark on unlicensed exports
        // Read on the UI thread before the export runs on a pool thread.
        var outColor = SelectedOutputColor;
        await RunBusy("Exporting image…",
            () => ExportService.ExportRaster(_doc!, path, fmt, trial, outColor),
            () =>
            {
                App.Settings.ExportFolder = Path.GetDirectoryName(path) ?? "";
                NoteExport(path);
                SetStatus("Exported: " + path + (trial ? "  (trial watermark applied)" : ""));
                return Task.CompletedTask;
            });
    }

    private void Imposition_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        var win = new ImpositionWindow(_doc!, _preset) { Owner = this };
        win.ShowDialog();
    }

    /// <summary>
    /// Runs the check first when no report exists; if there is still none, for example because
    /// another job held _busy, nothing is saved.
    /// </summary>
    private async void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        if (_report == null) await AnalyzeAsync();
        if (_report == null) return;
        var dlg = new SaveFileDialog
        {
            Filter = "Text report (*.txt)|*.txt",
            FileName = SuggestName("-preflight") + ".txt",
            Title = "Save preflight report"
        };
        if (dlg.ShowDialog(this) != true) return;
        // Written on the UI thread; a failure is logged and shown rather than ending the handler.
        try
        {
            ExportService.WritePreflightReport(_doc!, _preset, _report, dlg.FileName);
            NoteExport(dlg.FileName);
            SetStatus("Report saved: " + dlg.FileName);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Falls back to "artwork" when the document has no source path.
    /// </summary>
    private string SuggestName(string suffix)
        => Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(_doc!.SourcePath) ? "artwork" : _doc.SourcePath) + suffix;

    private OutputColor SelectedOutputColor => ColorBox.SelectedIndex switch
    {
        1 => OutputColor.Rgb,
        2 => OutputColor.CmykSwop,
        3 => OutputColor.CmykFogra,
        _ => OutputColor.Keep
    };

    private PdfStandard SelectedStandard => StandardBox.SelectedIndex switch
    {
        1 => PdfStandard.X4,
        2 => PdfStandard.X1a,
        3 => PdfStandard.X3,
        4 => PdfStandard.A2b,
        5 => PdfStandard.X6,
        _ => PdfStandard.None
    };

    /// <summary>
    /// A proof never carries a PDF standard, crop or registration marks or colour bars, while page
    /// info follows its box in both cases. The trial watermark is on whenever no licence is active,
    /// and the cut contour is included only when its export box is ticked.
    /// </summary>
    private PdfExportOptions BuildExportOptions(bool proof) => new()
    {
        Standard = proof ? PdfStandard.None : SelectedStandard,
        CropMarks = ChkCropMarks.IsChecked == true && !proof,
        RegistrationMarks = ChkRegMarks.IsChecked == true && !proof,
        ColorBars = ChkColorBars.IsChecked == true && !proof,
        PageInfo = ChkPageInfo.IsChecked == true,
        Proof = proof,
        TrialWatermark = !LicenseService.IsLicensed,
        Color = SelectedOutputColor,
        PreserveVector = ChkKeepVector.IsChecked == true,
        PrepConvertRgb = ChkPrepRgb.IsChecked == true,
        PrepConvertSpot = ChkPrepSpot.IsChecked == true,
        PrepEmbedFonts = ChkPrepFonts.IsChecked == true,
        PrepRichBlack = ChkPrepRich.IsChecked == true,
        PrepOverprintBlack = ChkPrepOpBlack.IsChecked == true,
        PrepFixWhiteOverprint = ChkPrepOpWhite.IsChecked == true,
        PrepTrap = ChkPrepTrap.IsChecked == true,
        Cut = ChkCutExport.IsChecked == true ? CutOptionsFromUi() : null,
        PrepInkLimit = InkBox.SelectedIndex switch { 1 => 260, 2 => 280, 3 => 300, 4 => 320, 5 => 340, _ => 0 }
    };

    /// <summary>
    /// Writes every export, prep, cut and large-format control back into App.Settings. Text boxes
    /// are saved only when ParseMm accepts them, so a half-typed value keeps the last good one.
    /// Eyelet spacing and maximum length accept any finite size; the other boxes must be under 500.
    /// </summary>
    private void SaveExportPrefs()
    {
        App.Settings.ExportColor = SelectedOutputColor.ToString();
        App.Settings.ExportRegMarks = ChkRegMarks.IsChecked == true;
        App.Settings.ExportColorBars = ChkColorBars.IsChecked == true;
        App.Settings.ExportPageInfo = ChkPageInfo.IsChecked == true;
        App.Settings.ExportKeepVector = ChkKeepVector.IsChecked == true;
        App.Settings.ExportPdfStandard = SelectedStandard.ToString();
        App.Settings.PrepRgb = ChkPrepRgb.IsChecked == true;
        App.Settings.PrepSpot = ChkPrepSpot.IsChecked == true;
        App.Settings.PrepFonts = ChkPrepFonts.IsChecked == true;
        App.Settings.PrepRich = ChkPrepRich.IsChecked == true;
        App.Settings.PrepOpBlack = ChkPrepOpBlack.IsChecked == true;
        App.Settings.PrepOpWhite = ChkPrepOpWhite.IsChecked == true;
        App.Settings.PrepTrap = ChkPrepTrap.IsChecked == true;
        App.Settings.CutShape = CutShapeBox.SelectedIndex;
        App.Settings.CutTrim = ChkCutTrim.IsChecked == true;
        // A negative inner bleed is not saved.
        if (ParseMm(CutInnerBleedBox.Text, out var ib) && ib >= 0) App.Settings.CutInnerBleed = ib;
        App.Settings.CutSmooth = ChkCutSmooth.IsChecked == true;
        App.Settings.CutHoles = ChkCutHoles.IsChecked == true;
        // No selection (-1) is stored as 0.
        App.Settings.CutDetail = Math.Max(0, CutDetailBox.SelectedIndex);
        App.Settings.CutName = CutNameBox.Text;
        App.Settings.CutExport = ChkCutExport.IsChecked == true;
        App.Settings.CutShow = ChkCutShow.IsChecked == true;
        if (ParseMm(LfHemBox.Text, out var hem)) App.Settings.LfHem = hem;
        // Example: with top and bottom ticked this stores "TB", which the constructor reads back
        // letter by letter.
        App.Settings.LfHemSides = Sides((ChkHemT.IsChecked == true, 'T'), (ChkHemB.IsChecked == true, 'B'), (ChkHemL.IsChecked == true, 'L'), (ChkHemR.IsChecked == true, 'R'));
        App.Settings.LfGrommets = ChkLfGrommets.IsChecked == true;
        if (ParseMm(LfGromDiaBox.Text, out var gd)) App.Settings.LfGrommetDia = gd;
        if (ParseMm(LfGromSpaceBox.Text, out var gs, double.PositiveInfinity)) App.Settings.LfGrommetSpacing = gs;
        if (ParseMm(LfGromInsetBox.Text, out var gin)) App.Settings.LfGrommetInset = gin;
        App.Settings.LfGrommetSides = Sides((ChkGromT.IsChecked == true, 'T'), (ChkGromB.IsChecked == true, 'B'), (ChkGromL.IsChecked == true, 'L'), (ChkGromR.IsChecked == true, 'R'));
        if (ParseMm(LfPocketTopBox.Text, out var pt)) App.Settings.LfPocketTop = pt;
        if (ParseMm(LfPocketBottomBox.Text, out var pb)) App.Settings.LfPocketBottom = pb;
        App.Settings.LfRoll = LfRollBox.SelectedIndex;
        if (ParseMm(LfMaxLenBox.Text, out var ml, double.PositiveInfinity)) App.Settings.LfMaxLength = ml;
        if (ParseMm(LfOverlapBox.Text, out var ov)) App.Settings.LfOverlap = ov;
        App.Settings.LfShow = ChkLfShow.IsChecked == true;
        if (ParseMm(CutOffsetBox.Text, out var off)) App.Settings.CutOffset = off;
        if (ParseMm(CutCornerBox.Text, out var cor)) App.Settings.CutCorner = cor;
        App.Settings.PrepInk = InkBox.SelectedIndex switch { 1 => 260, 2 => 280, 3 => 300, 4 => 320, 5 => 340, _ => 0 };
    }

    // ---------------- pages ----------------

    private void RefreshPagePanel()
    {
        // The page picker shows only for files with more than one page.
        if (_doc == null || _doc.PageCount <= 1)
        {
            PagePanel.Visibility = Visibility.Collapsed;
            return;
        }
        // Refilling the list fires selection changes; the flag keeps them from loading pages.
        _suppressPageEvent = true;
        PageBox.Items.Clear();
        // Items show page numbers from 1, while the selected index is the zero-based page.
        for (int i = 1; i <= _doc.PageCount; i++) PageBox.Items.Add(i);
        PageBox.SelectedIndex = _doc.PageIndex;
        PageOfLabel.Text = $"of {_doc.PageCount}";
        PagePanel.Visibility = Visibility.Visible;
        _suppressPageEvent = false;
    }

    private bool _suppressPageEvent;

    /// <summary>
    /// Switching page reloads that page from the source file as a new document, so edits to the
    /// current page are lost; when the document is modified, the user is asked first.
    /// </summary>
    private async void PageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by code, a cleared selection and choosing the current page again.
        if (_suppressPageEvent || _doc == null || PageBox.SelectedIndex < 0 || PageBox.SelectedIndex == _doc.PageIndex) return;
        int page = PageBox.SelectedIndex;
        if (_doc.IsModified && WpfMessageBox.Show(this,
                "Switching pages starts this page from its original. Changes you made to the current page will be lost unless you saved a project.\n\nSwitch anyway?",
                "Switch page", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Question) != WpfMessageBoxResult.Yes)
        {
            // On No, refilling the panel puts the selection back on the current page.
            RefreshPagePanel();
            return;
        }
        string path = _doc.SourcePath;
        await RunBusy($"Opening page {page + 1}…",
            () => { var doc = ArtworkDocument.Load(path, page); _doc?.Dispose(); _doc = doc; },
            async () =>
            {
                CompareToggle.IsChecked = false;
                RefreshPagePanel();
                await RefreshPreviewAsync(alsoOriginal: true);
                await AnalyzeAsync();
            });
    }

    // ---------------- batch ----------------

    private void Batch_Click(object sender, RoutedEventArgs e)
    {
        // The batch window gets the current product, export options and bleed mode, and the
        // preferences are saved first so they persist.
        if (_busy) return;
        if (!EnsureCanExport()) return;
        SaveExportPrefs();
        var win = new BatchWindow(_preset, BuildExportOptions(false), SelectedBleedMode) { Owner = this };
        win.ShowDialog();
    }

    // ---------------- editable PDF ----------------

    private void EditPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc() || _busy) return;
        // Needs live vector artwork, either the original or the working copy.
        if (_doc!.OriginalVector == null && _doc.Vector == null)
        {
            WpfMessageBox.Show(this, "Editing colours and text works on PDF, AI, SVG and EPS artwork that is kept as live vector. This file is a picture.",
                "Edit PDF", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            return;
        }
        var win = new EditPdfWindow(_doc) { Owner = this };
        // The editor writes a new file, which is opened through OpenPath like any other file.
        if (win.ShowDialog() == true && win.ResultPath != null)
        {
            SetStatus("Edited copy opened. Your original file was not changed; run Smart Fix again if you need to.");
            OpenPath(win.ResultPath);
        }
    }

    private void EditObjects_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc() || _busy) return;
        if (_doc!.OriginalVector == null && _doc.Vector == null)
        {
            WpfMessageBox.Show(this, "Editing objects works on PDF, AI, SVG and EPS artwork that is kept as live vector. This file is a picture.",
                "Edit PDF objects", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            return;
        }
        var win = new ObjectEditWindow(_doc) { Owner = this };
        if (win.ShowDialog() == true && win.ResultPath != null)
        {
            SetStatus("Edited copy opened. Your original file was not changed; run Smart Fix again if you need to.");
            OpenPath(win.ResultPath);
        }
    }


    // ---------------- hot folder ----------------

    private HotFolderWindow? _hotWin;
    private void HotFolder_Click(object sender, RoutedEventArgs e)
    {
        // Only one hot folder window exists at a time; a second click brings the open one forward.
        if (_hotWin != null) { _hotWin.Activate(); return; }
        if (!EnsureCanExport()) return;
        SaveExportPrefs();
        _hotWin = new HotFolderWindow(_preset, BuildExportOptions(false), SelectedBleedMode) { Owner = this };
        // Clearing the field on close lets the next click create a new window.
        _hotWin.Closed += (_, _) => _hotWin = null;
        _hotWin.Show();
    }

    // ---------------- preview & zoom ----------------

    private async Task RefreshPreviewAsync(bool alsoOriginal = false)
    {
        if (_doc == null) return;
        // The document is captured so the pool thread keeps rendering the one it started with,
        // even if _doc is replaced meanwhile.
        var doc = _doc;
        BitmapSource? working = null, original = null;
        var render = Task.Run(() =>
        {
            working = RenderPreview(doc.Working);
            if (alsoOriginal) original = RenderPreview(doc.Original);
        });
        // Registering the render makes RunBusy and the reset wait for it before they change or
        // dispose the images it reads.
        Reading(render);
        await render;
        _workingPreview = working;
        if (alsoOriginal) _originalPreview = original;
        // Shows whichever side the compare toggle asks for.
        PreviewImage.Source = CompareToggle.IsChecked == true ? _originalPreview : _workingPreview;
        UpdateStatusInfo();
        // Fitting the zoom sizes the page frame for the current product before the guides and the
        // artwork position are redrawn.
        ZoomFit_Click(this, new RoutedEventArgs());
        UpdateGuides();
        // When the cut line is shown, it is traced again for the new picture; this is not awaited.
        if (ChkCutShow.IsChecked == true) _ = RebuildCutAsync();
    }

    /// <summary>
    /// Makes a display bitmap off the UI thread: an sRGB copy is scaled down to fit within 2400 ×
    /// 2400, encoded as PNG and decoded into a WPF bitmap. Example: 6000 × 4000 px becomes 2400 ×
    /// 1600, because an ImageMagick geometry without the ! flag keeps the aspect ratio.
    /// </summary>
    private static BitmapSource RenderPreview(ImageMagick.MagickImage img)
    {
        // The copy is disposed at the end; the document's image itself is not resized.
        using var copy = ColorService.ToSrgbCopy(img);
        if (copy.Width > 2400 || copy.Height > 2400)
            copy.Resize(new ImageMagick.MagickGeometry(2400, 2400));
        byte[] bytes = copy.ToByteArray(ImageMagick.MagickFormat.Png);
        var bmp = new BitmapImage();
        using (var ms = new MemoryStream(bytes))
        {
            bmp.BeginInit();
            // OnLoad reads all pixels during EndInit, so the memory stream can be closed right
            // after.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
        }
        // Frozen so that the bitmap, made on a pool thread, can be used on the UI thread.
        bmp.Freeze();
        return bmp;
    }

    private void Compare_Changed(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        // Only swaps the cached bitmaps; nothing is rendered again.
        PreviewImage.Source = CompareToggle.IsChecked == true ? _originalPreview : _workingPreview;
        UpdateGuides();
        SetStatus(CompareToggle.IsChecked == true ? "Showing ORIGINAL file (before changes)." : "Showing current working copy.");
    }

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider fires during XAML loading before ZoomLabel exists, so both must be ready.
        if (_doc == null || ZoomLabel == null) return;
        ApplyZoom(ZoomSlider.Value);
    }

    private void ApplyZoom(double zoom)
    {
        if (_doc == null) return;
        var p = EffectivePreset;
        // The page frame is the bleed box in screen pixels times the zoom; the artwork and guides
        // are placed inside it afterwards.
        PageBorder.Width = p.BleedBoxWidthMm * ScreenPxPerMm * zoom;
        PageBorder.Height = p.BleedBoxHeightMm * ScreenPxPerMm * zoom;
        ZoomLabel.Text = $"{zoom * 100:0}%";
    }

    /// <summary>
    /// Picks the zoom that fits the whole bleed box in the scroll viewer with a 60 px margin.
    /// Example: a 100 × 150 mm bleed box is 378 × 567 px at 100%; in an 860 × 700 viewport the
    /// space is 800 × 640, so the zoom is min(2.12, 1.13) = 1.13.
    /// </summary>
    private void ZoomFit_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        var p = EffectivePreset;
        double pageW = p.BleedBoxWidthMm * ScreenPxPerMm;
        double pageH = p.BleedBoxHeightMm * ScreenPxPerMm;
        // At least 50 px, so a viewport that is not laid out yet still gives a positive zoom.
        double availW = Math.Max(50, CanvasScroll.ViewportWidth - 60);
        double availH = Math.Max(50, CanvasScroll.ViewportHeight - 60);
        double fit = Math.Min(availW / pageW, availH / pageH);
        // Clamped to the slider range. Setting the slider runs ApplyZoom through its change
        // handler, and the direct call covers the case where the value did not change.
        fit = Math.Clamp(fit, ZoomSlider.Minimum, ZoomSlider.Maximum);
        ZoomSlider.Value = fit;
        ApplyZoom(fit);
    }

    private void Zoom100_Click(object sender, RoutedEventArgs e)
    {
        ZoomSlider.Value = 1.0;
        ApplyZoom(1.0);
    }

    private void CanvasScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
    }

    /// <summary>
    /// Every change of the frame size, from zoom or window layout, redraws the guides.
    /// </summary>
    private void PageBorder_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateGuides();

    private void GuideChk_Changed(object sender, RoutedEventArgs e)
    {
        // The check boxes copy their state into the menu items; events raised while the
        // constructor sets them are skipped.
        if (!IsLoaded) return;
        MenuShowTrim.IsChecked = ChkTrim.IsChecked == true;
        MenuShowBleed.IsChecked = ChkBleed.IsChecked == true;
        MenuShowSafe.IsChecked = ChkSafe.IsChecked == true;
        SaveGuidePrefs();
        UpdateGuides();
    }

    private void GuideToggle_Click(object sender, RoutedEventArgs e)
    {
        // Here the menu items are the source and copy into the check boxes, which may also fire
        // GuideChk_Changed.
        ChkTrim.IsChecked = MenuShowTrim.IsChecked;
        ChkBleed.IsChecked = MenuShowBleed.IsChecked;
        ChkSafe.IsChecked = MenuShowSafe.IsChecked;
        SaveGuidePrefs();
        UpdateGuides();
    }

    private void SaveGuidePrefs()
    {
        App.Settings.ShowTrim = ChkTrim.IsChecked == true;
        App.Settings.ShowBleed = ChkBleed.IsChecked == true;
        App.Settings.ShowSafe = ChkSafe.IsChecked == true;
    }

    /// <summary>
    /// The product the page preview, the guide lines and the finishing marks are all measured against.
    /// </summary>
    private ProductPreset EffectivePreset => _preset;

    /// <summary>
    /// Lay the artwork image in screen space at the same physical size and position the guide lines use, so the
    /// preview shows the artwork at the real size of the product.
    /// </summary>
    private void PositionArtwork(double w, double h, ProductPreset p)
    {
        if (_doc == null) return;
        bool original = CompareToggle.IsChecked == true;

        // Placement comes back in millimetres within the bleed box (offset and size), for the
        // original or the working picture depending on the compare toggle.
        var (offX, offY, aw, ah) = PreflightService.PlacementMm(_doc, p, original);

        // Separate X and Y scales; the frame has the bleed box's aspect, so they differ only by
        // rounding.
        double kX = w / p.BleedBoxWidthMm;       // screen px per mm
        double kY = h / p.BleedBoxHeightMm;

        // Fill with an explicit size and a top-left margin puts the picture exactly on the
        // computed rectangle.
        PreviewImage.Stretch = Stretch.Fill;
        PreviewImage.HorizontalAlignment = HorizontalAlignment.Left;
        PreviewImage.VerticalAlignment = VerticalAlignment.Top;
        PreviewImage.Margin = new Thickness(offX * kX, offY * kY, 0, 0);
        PreviewImage.Width = aw * kX;
        PreviewImage.Height = ah * kY;

        // The hatched bleed area shows only when the check service says this picture needs bleed.
        BleedHatch.Visibility = PreflightService.NeedsBleed(_doc, p, original) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateLegend(ProductPreset p)
    {
        if (_doc == null) { LegendBar.Visibility = Visibility.Collapsed; return; }
        LegendBar.Visibility = Visibility.Visible;
        LegendTrim.Text = "Trim " + p.BoxLabel(p.TrimWidthMm, p.TrimHeightMm);
        LegendBleed.Text = "Bleed " + p.BoxLabel(p.BleedBoxWidthMm, p.BleedBoxHeightMm);
        LegendSafe.Text = "Safe " + p.BoxLabel(p.SafeBoxWidthMm, p.SafeBoxHeightMm);
        bool original = CompareToggle.IsChecked == true;
        // The switch tests, in order: artwork that already has bleed, then any case where no bleed
        // is needed, then artwork that stops at the trim, then anything else, which is artwork of
        // a different shape.
        var cls = PreflightService.Classify(_doc, p, original);
        bool need = PreflightService.NeedsBleed(_doc, p, original);
        (LegendFit.Text, LegendFit.Foreground) = cls switch
        {
            PreflightService.ArtFit.Bleed => ("✔ The artwork already includes the bleed.", (Brush)FindResource("Good")),
            _ when !need => ("✔ Nothing touches the trim edge, so no bleed is needed. Keep text and logos inside the dashed safe line.", (Brush)FindResource("Good")),
            PreflightService.ArtFit.Trim => ("No bleed yet: the artwork stops at the trim line (hatched = empty bleed). Smart Fix builds it.", (Brush)FindResource("Warn")),
            _ => ("The artwork's proportions differ from this product, so it is fitted inside the trim line. Smart Fix places it safely.", (Brush)FindResource("Warn"))
        };
    }

    /// <summary>
    /// Rebuilds everything drawn over the preview from scratch: artwork placement, legend, the
    /// bleed, trim and safe rectangles, large-format marks and the cut line. It needs the page
    /// frame's laid-out size, so it draws nothing until the frame is at least 4 px each way.
    /// </summary>
    private void UpdateGuides()
    {
        GuideCanvas.Children.Clear();
        if (_doc == null) return;
        double W = PageBorder.ActualWidth, H = PageBorder.ActualHeight;
        if (W < 4 || H < 4) return;
        GuideCanvas.Width = W;
        GuideCanvas.Height = H;

        var p = EffectivePreset;
        PositionArtwork(W, H, p);
        UpdateLegend(p);

        double kX = W / p.BleedBoxWidthMm;
        double kY = H / p.BleedBoxHeightMm;
        double trimInX = p.BleedMm * kX;              // bleed width in screen px
        double trimInY = p.BleedMm * kY;
        double safeInX = trimInX + p.SafeMarginMm * kX;
        double safeInY = trimInY + p.SafeMarginMm * kY;

        // The bleed outline sits half a pixel in so that its whole stroke stays on the canvas.
        if (ChkBleed.IsChecked == true)
            AddGuideRect(0.5, 0.5, W - 1, H - 1, (Brush)FindResource("BleedLine"), dashed: false);
        if (ChkTrim.IsChecked == true)
            AddGuideRect(trimInX, trimInY, W - 2 * trimInX, H - 2 * trimInY, (Brush)FindResource("TrimLine"), dashed: false);
        if (ChkSafe.IsChecked == true)
            AddGuideRect(safeInX, safeInY, W - 2 * safeInX, H - 2 * safeInY, (Brush)FindResource("SafeLine"), dashed: true);

        // The note is updated first, then the drawings are added; the cut line comes last so it
        // lies on top.
        UpdateLfNote();
        DrawLargeFormatPreview(W, H, p);
        DrawCutPreview(W, H, p);
    }

    // Joins the sides that are on (hem T/B/L/R, eyelets T/B/L/R) back into the string the layout service reads.
    private static string Sides(params (bool On, char Side)[] s)
        => new(s.Where(x => x.On).Select(x => x.Side).ToArray());

    /// <summary>
    /// Builds finishing options from the text boxes. ParseMm's result is ignored, so a bad entry
    /// counts as 0 or as whatever number was parsed. The floors keep eyelets at least 1 mm wide and
    /// 20 mm apart and keep the other sizes from going negative.
    /// </summary>
    private FinishingOptions FinishingFromUi()
    {
        ParseMm(LfHemBox.Text, out var hem); ParseMm(LfGromDiaBox.Text, out var dia);
        ParseMm(LfGromSpaceBox.Text, out var sp); ParseMm(LfGromInsetBox.Text, out var ins);
        ParseMm(LfPocketTopBox.Text, out var pt); ParseMm(LfPocketBottomBox.Text, out var pb);
        return new FinishingOptions
        {
            HemMm = Math.Max(0, hem), HemTop = ChkHemT.IsChecked == true, HemBottom = ChkHemB.IsChecked == true, HemLeft = ChkHemL.IsChecked == true, HemRight = ChkHemR.IsChecked == true,
            Grommets = ChkLfGrommets.IsChecked == true, GrommetDiaMm = Math.Max(1, dia), GrommetSpacingMm = Math.Max(20, sp),
            GrommetInsetMm = Math.Max(0, ins), GrommetTop = ChkGromT.IsChecked == true, GrommetBottom = ChkGromB.IsChecked == true,
            GrommetLeft = ChkGromL.IsChecked == true, GrommetRight = ChkGromR.IsChecked == true,
            PocketTopMm = Math.Max(0, pt), PocketBottomMm = Math.Max(0, pb)
        };
    }

    /// <summary>
    /// Sets the largest panel size that fits the roll and the maximum file length, each less a 15
    /// mm margin at both ends; the longer side of the bleed box is limited by the length. Example:
    /// a 914 mm roll and a 3000 mm length on a landscape banner allow panels up to 2970 mm wide and
    /// 884 mm high. Zero means no limit.
    /// </summary>
    private TilingOptions TilingFromUi()
    {
        ParseMm(LfMaxLenBox.Text, out var mx); ParseMm(LfOverlapBox.Text, out var ov);
        var t = new TilingOptions { OverlapMm = Math.Max(0, ov), SlugMm = 15 };
        // An unselected box (-1) clamps to the first entry, 0, which means no roll limit.
        double roll = RollMm[Math.Clamp(LfRollBox.SelectedIndex, 0, RollMm.Length - 1)];
        double maxAcrossRoll = roll > 0 ? roll - 2 * t.SlugMm : 0;   // what FIT in the roll, less the gripper margins
        double maxAlong = mx > 0 ? mx - 2 * t.SlugMm : 0;            // what the FILE allows, less the gripper margins
        if (_preset.BleedBoxWidthMm >= _preset.BleedBoxHeightMm) { t.MaxWidthMm = maxAlong; t.MaxHeightMm = maxAcrossRoll; }
        else { t.MaxWidthMm = maxAcrossRoll; t.MaxHeightMm = maxAlong; }
        return t;
    }
    /// <summary>
    /// Saves the preferences, then updates the note and redraws; skipped while the window is
    /// loading.
    /// </summary>
    private void LfOption_Changed(object sender, RoutedEventArgs e) { if (!IsLoaded) return; SaveExportPrefs(); UpdateLfNote(); UpdateGuides(); }

    /// <summary>
    /// Writes the large-format summary and the layout warning into the note; returns early while no
    /// product is set.
    /// </summary>
    private void UpdateLfNote()
    {
        if (_preset == null) return;
        var fin = FinishingFromUi();
        var layout = LargeFormat.Layout(_preset.BleedBoxWidthMm, _preset.BleedBoxHeightMm, TilingFromUi());
        string f = LargeFormat.Describe(_preset, fin, layout);
        LfNote.Text = (f.Length > 0 ? f + ". " : "") + layout.Warning;
    }

    // Roll widths in millimetres, in the order of the roll-width list (0 = no limit).
    private static readonly double[] RollMm = { 0, 610, 914, 1067, 1118, 1372, 1524, 1626, 1829, 2489, 3200 };

    /// <summary>
    /// Finishing drawn over the preview, in the same millimetres as the PDF: coloured bands along hemmed edges and
    /// pole-pocket bands, rings at the eyelet points, and dashed seam lines with a number on each panel.
    /// </summary>
    private void DrawLargeFormatPreview(double w, double h, ProductPreset p)
    {
        // Drawn only when the large-format view is ticked.
        if (ChkLfShow.IsChecked != true) return;
        var fin = FinishingFromUi();
        var layout = LargeFormat.Layout(p.BleedBoxWidthMm, p.BleedBoxHeightMm, TilingFromUi());
        // Millimetres to screen pixels, the same scale UpdateGuides uses.
        double kx = w / p.BleedBoxWidthMm, ky = h / p.BleedBoxHeightMm;

        // Takes millimetres in bleed-box coordinates and skips empty sizes, so a hem or pocket of
        // 0 draws nothing.
        void Band(double bx, double by, double bw, double bh, Color c)
        {
            if (bw <= 0 || bh <= 0) return;
            var r = new System.Windows.Shapes.Rectangle { Width = bw * kx, Height = bh * ky, Fill = new SolidColorBrush(c), IsHitTestVisible = false };
            Canvas.SetLeft(r, bx * kx); Canvas.SetTop(r, by * ky);
            GuideCanvas.Children.Add(r);
        }
        // The trimmed graphic sits INSIDE the bleed box, so bands are drawn from the live box, never from (0,0).
        double bl = p.BleedMm, bw = p.TrimWidthMm, bh = p.TrimHeightMm;
        // An alpha of 70 out of 255 keeps the hem band see-through over the artwork.
        var hem = Color.FromArgb(70, 31, 94, 168);
        if (fin.HemMm > 0)
        {
            if (fin.HemTop) Band(bl, bl, bw, fin.HemMm, hem);
            if (fin.HemBottom) Band(bl, bl + bh - fin.HemMm, bw, fin.HemMm, hem);
            if (fin.HemLeft) Band(bl, bl, fin.HemMm, bh, hem);
            if (fin.HemRight) Band(bl + bw - fin.HemMm, bl, fin.HemMm, bh, hem);
        }
        var pole = Color.FromArgb(80, 220, 130, 30);   // fill kept light
        // Pockets run along the top and bottom edges across the full trim width.
        if (fin.PocketTopMm > 0) Band(bl, bl, bw, fin.PocketTopMm, pole);
        if (fin.PocketBottomMm > 0) Band(bl, bl + bh - fin.PocketBottomMm, bw, fin.PocketBottomMm, pole);
        // The same points the PDF draws, straight from the service, so the preview cannot drift from it.
        foreach (var (px, py) in LargeFormat.GrommetPoints(fin, bw, bh))
        {
            // Rings are at least 3 px in radius so small eyelets stay visible when zoomed out.
            double rx = Math.Max(3, fin.GrommetDiaMm / 2 * kx), ry = Math.Max(3, fin.GrommetDiaMm / 2 * ky);
            var ring = new System.Windows.Shapes.Ellipse { Width = rx * 2, Height = ry * 2, Stroke = Brushes.Black,
                StrokeThickness = 1.1, Fill = Brushes.White, IsHitTestVisible = false };
            // Eyelet points are relative to the trim, so the bleed is added before scaling;
            // subtracting the radius centres the ring on the point.
            Canvas.SetLeft(ring, (bl + px) * kx - rx); Canvas.SetTop(ring, (bl + py) * ky - ry);
            GuideCanvas.Children.Add(ring);
        }
        // Tile diagram: dashed lines at each tile seam (overlap marks) and a big index number per tile.
        if (layout.Count > 1)
        {
            var red = new SolidColorBrush(Color.FromRgb(200, 30, 30));
            foreach (var tl in layout.Cells)
            {
                // A seam is drawn after every column but the last and below every row but the
                // last, in the middle of the overlap shared with the next tile.
                if (tl.Col < layout.Cols - 1)
                {
                    double x = (tl.X + tl.W - layout.OverlapMm / 2) * kx;
                    GuideCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = x, X2 = x, Y1 = 0, Y2 = h, Stroke = red, StrokeThickness = 1.2,
                        StrokeDashArray = new DoubleCollection { 5, 3 }, IsHitTestVisible = false });
                }
                if (tl.Row < layout.Rows - 1)
                {
                    double y = (tl.Y + tl.H - layout.OverlapMm / 2) * ky;
                    GuideCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = 0, X2 = w, Y1 = y, Y2 = y, Stroke = red, StrokeThickness = 1.2,
                        StrokeDashArray = new DoubleCollection { 5, 3 }, IsHitTestVisible = false });
                }
                // The tile number is a quarter of the tile's smaller side on screen, kept between
                // 12 and 60.
                var num = new TextBlock { Text = tl.Index.ToString(), FontSize = Math.Clamp(Math.Min(tl.W * kx, tl.H * ky) * 0.25, 12, 60),
                    FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromArgb(130, 200, 30, 30)), IsHitTestVisible = false };
                // Measured first so that its desired size can centre it on the tile.
                num.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(num, (tl.X + tl.W / 2) * kx - num.DesiredSize.Width / 2);
                Canvas.SetTop(num, (tl.Y + tl.H / 2) * ky - num.DesiredSize.Height / 2);
                GuideCanvas.Children.Add(num);
            }
        }
    }

    private async void ExportPanels_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDoc()) return;
        if (!EnsureCanExport()) return;
        var dlg = new SaveFileDialog
        {
            Filter = "PDF file (*.pdf)|*.pdf",
            FileName = SuggestName("-panels") + ".pdf",
            Title = "Export panels"
        };
        if (!string.IsNullOrEmpty(App.Settings.ExportFolder) && Directory.Exists(App.Settings.ExportFolder))
            dlg.InitialDirectory = App.Settings.ExportFolder;
        if (dlg.ShowDialog(this) != true) return;
        string path = dlg.FileName;
        // Options, finishing and tiling are read from the controls before the export moves to a
        // pool thread.
        var opts = BuildExportOptions(false);
        var fin = FinishingFromUi();
        var til = TilingFromUi();

        PdfExportResult? res = null;
        string? failure = null;
        // Failures are caught inside the work so they show as a panel message instead of RunBusy's
        // generic error; nothing is saved or noted then.
        await RunBusy("Exporting panels…",
            () =>
            {
                // A failure is reported in its own message and nothing else is changed.
                try { res = LargeFormat.ExportPanels(_doc!, _preset, path, opts, fin, til).Result; }
                catch (Exception ex) { failure = ex.GetType().Name + ": " + ex.Message; }
            },
            () =>
            {
                if (failure != null)
                {
                    WpfMessageBox.Show(this, "The panels could not be written (" + failure + "). Nothing was changed.",
                        "Export panels", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                    return Task.CompletedTask;
                }
                App.Settings.ExportFolder = Path.GetDirectoryName(path) ?? "";
                SaveExportPrefs();
                NoteExport(path);
                SetStatus("Panels exported: " + path + (opts.TrialWatermark ? "  (trial watermark applied)" : ""));
                // Only the notes about panels are shown.
                if (res != null) WpfMessageBox.Show(this, string.Join("\n\n", res.Notes.Where(n => n.Contains("panel") || n.StartsWith("Panels are", StringComparison.Ordinal))),
                    "Export panels", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
                return Task.CompletedTask;
            });
    }

    private void ExportFinishingSheet_Click(object sender, RoutedEventArgs e)
    {
        // Runs on the UI thread without the busy lock; a failure is shown by its exception type
        // name only.
        if (!RequireDoc()) return;
        var dlg = new SaveFileDialog
        {
            Filter = "PDF file (*.pdf)|*.pdf",
            FileName = SuggestName("-finishing") + ".pdf",
            Title = "Finishing sheet"
        };
        if (dlg.ShowDialog(this) != true) return;
        try { LargeFormat.ExportFinishingSheet(_doc!, _preset, dlg.FileName, FinishingFromUi(), TilingFromUi()); SetStatus("Finishing sheet saved: " + dlg.FileName); }
        catch (Exception ex) { WpfMessageBox.Show(this, "The finishing sheet could not be written (" + ex.GetType().Name + ").", "Finishing sheet", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning); }
    }

    // ---------------- cut contour ----------------

    private CutPath? _cutPath;
    /// <summary>
    /// Counts trace requests; a finished trace is applied only if no newer one has started.
    /// </summary>
    private int _cutRun;
    private string _cutKey = "";
    /// <summary>
    /// A 300 ms debounce for tracing the cut line; each change stops and restarts it, so only the
    /// last change starts a trace.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _cutTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };

    /// <summary>
    /// Accepts both "2.5" and "2,5", in any culture. Values whose size is 500 or more (or the
    /// given max, which panel lengths and eyelet spacing raise) are rejected, and so are NaN and
    /// infinity, since infinity fails the under-max test. On failure v may still hold a parsed
    /// number, so callers that ignore the result get 0 or that number.
    /// </summary>
    private static bool ParseMm(string text, out double v, double max = 500)
        => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && Math.Abs(v) < max;

    /// <summary>
    /// Offset and corner ignore ParseMm's result, like the finishing boxes. A bad or negative inner
    /// bleed becomes 0 and the corner radius is floored at 0, while the offset may be negative.
    /// </summary>
    private CutOptions CutOptionsFromUi()
    {
        ParseMm(CutOffsetBox.Text, out var off);
        ParseMm(CutCornerBox.Text, out var rad);
        if (!ParseMm(CutInnerBleedBox.Text, out var inBleed) || inBleed < 0) inBleed = 0;
        // A blank spot name falls back to the default.
        string spot = (CutNameBox.Text ?? "").Trim();
        if (spot.Length == 0) spot = "CutContour";
        return new CutOptions
        {
            Shape = CutShapeBox.SelectedIndex switch { 1 => CutShape.Rectangle, 2 => CutShape.RoundedRectangle, 3 => CutShape.Oval, 4 => CutShape.Windows, _ => CutShape.Contour },
            InnerBleedMm = inBleed,
            AlsoTrim = ChkCutTrim.IsChecked == true,
            OffsetMm = off, CornerMm = Math.Max(0, rad),
            Smooth = ChkCutSmooth.IsChecked == true,
            KeepHoles = ChkCutHoles.IsChecked == true,
            SpotName = spot,
            SimplifyMm = CutOptions.SimplifyForDetail(CutDetailBox.SelectedIndex)
        };
    }

    // The window-cut options only show while the window shape is picked.
    private void UpdateCutPanel()
    {
        // The null checks cover events raised while XAML is still creating the controls.
        if (CutWindowPanel == null || CutShapeBox == null) return;
        CutWindowPanel.Visibility = CutShapeBox.SelectedIndex == 4 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CutOption_Changed(object sender, RoutedEventArgs e)
    {
        // Runs before the loaded test so the window panel follows the shape even during setup.
        UpdateCutPanel();
        if (!IsLoaded) return;
        if (sender == CutShapeBox)
        {
            // The window shape starts from no offset; the other shapes go back to the usual 2 mm.
            bool windows = CutShapeBox.SelectedIndex == 4;
            // The offset is swapped only when it is exactly the other shape's default, 2 to 0 or 0
            // to 2, so a value the user typed is kept.
            if (windows && ParseMm(CutOffsetBox.Text, out var cur) && Math.Abs(cur - 2.0) < 1e-9) CutOffsetBox.Text = "0";
            else if (!windows && ParseMm(CutOffsetBox.Text, out var now) && Math.Abs(now) < 1e-9) CutOffsetBox.Text = "2";
        }
        _cutTimer.Stop(); _cutTimer.Start();   // one redraw after the user has stopped typing
        SaveExportPrefs();
    }

    private void CutExport_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        SaveExportPrefs();
    }

    private async void CutTimer_Tick(object? sender, EventArgs e)
    {
        // The timer stops itself first, so each start gives one tick. While a job runs it restarts
        // and tries again 300 ms later.
        _cutTimer.Stop();
        // A job may be changing the document: the trace waits for another tick.
        if (_busy) { _cutTimer.Start(); return; }
        await RebuildCutAsync();
    }

    /// <summary>
    /// Traces the cut line on a pool thread for the current document, product and options, then
    /// stores it and shows a short note. With the cut line hidden or no document, it clears the
    /// path and note and redraws instead.
    /// </summary>
    private async Task RebuildCutAsync()
    {
        if (_doc == null || ChkCutShow.IsChecked != true) { _cutPath = null; _cutKey = ""; CutNote.Text = ""; UpdateGuides(); return; }
        var opts = CutOptionsFromUi();
        // Everything the trace reads is captured now, so later changes to the controls apply to
        // the next request, not this one.
        var doc = _doc; var preset = _preset; int run = ++_cutRun;
        CutNote.Text = "Tracing the cut line…";
        CutPath? path = null; string? err = null;
        var trace = Task.Run(() => ExportService.BuildCutPathMm(doc, preset, opts));
        // Registered as a read so that a job that changes or disposes the document waits for the
        // trace.
        Reading(trace);
        try { path = await trace; }
        catch (Exception ex) { err = ex.GetType().Name; }
        // Stale results are dropped, so overlapping traces cannot replace a newer line with an
        // older one.
        if (run != _cutRun) return;   // a newer request has already been made
        _cutPath = path;
        // An empty result shows its own note; otherwise the note gives the line count, with "line"
        // singular for one. For the window shape with an inner bleed, it adds how far the artwork
        // runs into the window, in the product's unit.
        CutNote.Text = err != null ? "The cut line could not be traced (" + err + ")."
            : path!.IsEmpty ? path.Note
            : path.Note + $" {path.Loops.Count} line{(path.Loops.Count == 1 ? "" : "s")}."
              + (opts.Shape == CutShape.Windows && opts.InnerBleedMm > 0 ? " The PDF will carry the artwork " + preset.LenLabel(opts.InnerBleedMm) + " into the window." : "");
        UpdateGuides();
    }

    /// <summary>
    /// Draws the traced loops as one dashed path over the guides, mapped from bleed-box millimetres
    /// to screen pixels.
    /// </summary>
    private void DrawCutPreview(double w, double h, ProductPreset p)
    {
        if (_cutPath == null || _cutPath.IsEmpty || ChkCutShow.IsChecked != true) return;
        double kx = w / p.BleedBoxWidthMm, ky = h / p.BleedBoxHeightMm;
        System.Windows.Point Pt(double x, double y) => new(x * kx, y * ky);

        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
            foreach (var loop in _cutPath.Loops)
                foreach (var s in loop)
                {
                    switch (s.Op)
                    {
                        // M starts a new closed, unfilled figure; L and C add straight and cubic
                        // segments to it. Other op codes are skipped.
                        case 'M': ctx.BeginFigure(Pt(s.X1, s.Y1), false, true); break;
                        case 'L': ctx.LineTo(Pt(s.X1, s.Y1), true, false); break;
                        case 'C': ctx.BezierTo(Pt(s.X1, s.Y1), Pt(s.X2, s.Y2), Pt(s.X3, s.Y3), true, false); break;
                    }
                }
        // Frozen once built, since it is not changed afterwards.
        geo.Freeze();
        GuideCanvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = geo,
            Stroke = new SolidColorBrush(Color.FromRgb(236, 0, 140)),
            StrokeThickness = 1.6,
            StrokeDashArray = new DoubleCollection { 6, 3 },
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        });
    }

    /// <summary>
    /// Save the cut path on its own, for a cutter that reads files rather than PDFs. SVG for anything that takes SVG,
    /// DXF for the machines that want it, both in the product's own millimetres from its top-left corner.
    /// </summary>
    private void ExportCutFile_Click(object sender, RoutedEventArgs e)
    {
        // Traces again on the UI thread rather than reusing the shown path, so the file uses the
        // options as they are now.
        if (!RequireDoc()) return;
        var opts = CutOptionsFromUi();
        CutPath path;
        try { path = ExportService.BuildCutPathMm(_doc!, _preset, opts); }
        catch (Exception ex) { WpfMessageBox.Show(this, "The cut line could not be traced (" + ex.GetType().Name + ").", "Cut contour", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning); return; }
        // An empty trace shows its note, and no save dialog opens.
        if (path.IsEmpty) { WpfMessageBox.Show(this, path.Note, "Cut contour", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information); return; }

        var dlg = new SaveFileDialog
        {
            Title = "Export cut file", Filter = "SVG (millimetres)|*.svg|DXF (millimetres)|*.dxf",
            AddExtension = true,
            FileName = Path.GetFileNameWithoutExtension(_doc!.SourcePath) + "-cut"
        };
        if (dlg.ShowDialog(this) != true) return;

        // The bleed box size in millimetres: the SVG viewBox uses it so that one user unit is one
        // millimetre and path coordinates go in unchanged, and the DXF flip uses the height.
        double pw = _preset.BleedBoxWidthMm, ph = _preset.BleedBoxHeightMm;
        var inv = CultureInfo.InvariantCulture;
        string file;
        // Example: in a 300 mm tall bleed box, a point 10 mm from the top becomes y = 290 in the
        // DXF.
        if (dlg.FileName.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
            // DXF is y-up, so the same shapes are flipped here instead of upside down at the plotter.
            file = path.Mapped((x, y) => (x, ph - y)).ToDxf(CutOptions.DxfToleranceForDetail(CutDetailBox.SelectedIndex));
        else
            file = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                   $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{pw.ToString("0.###", inv)}mm\" height=\"{ph.ToString("0.###", inv)}mm\" viewBox=\"0 0 {pw.ToString("0.###", inv)} {ph.ToString("0.###", inv)}\">\n" +
                   $"  <g id=\"{System.Security.SecurityElement.Escape(opts.SpotName)}\"><path d=\"{path.ToSvgPath()}\" fill=\"none\" stroke=\"#EC008C\" stroke-width=\"0.25\"/></g>\n</svg>\n";
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(dlg.FileName, file, new System.Text.UTF8Encoding(false));
        StatusText.Text = $"Cut file saved: {Path.GetFileName(dlg.FileName)} ({path.Loops.Count} path{(path.Loops.Count == 1 ? "" : "s")}, millimetres from the bleed box's top-left corner).";
    }

    /// <summary>
    /// Draws one outline rectangle in screen pixels; a zero or negative size, such as a safe margin
    /// wider than half the page, draws nothing.
    /// </summary>
    private void AddGuideRect(double x, double y, double w, double h, Brush brush, bool dashed)
    {
        if (w <= 0 || h <= 0) return;
        var r = new System.Windows.Shapes.Rectangle
        {
            Width = w,
            Height = h,
            Stroke = brush,
            StrokeThickness = 1.4,
            Fill = Brushes.Transparent,
            SnapsToDevicePixels = true
        };
        if (dashed) r.StrokeDashArray = new DoubleCollection { 5, 4 };
        Canvas.SetLeft(r, x);
        Canvas.SetTop(r, y);
        GuideCanvas.Children.Add(r);
    }

    // ---------------- view modes ----------------

    private void SimpleMode_Click(object sender, RoutedEventArgs e)
    {
        App.Settings.SimpleMode = MenuSimpleMode.IsChecked;
        ApplySimpleMode(MenuSimpleMode.IsChecked);
    }

    private void ApplySimpleMode(bool simple)
    {
        // Only one of the simple and full panels is shown at a time.
        SimplePanel.Visibility = simple ? Visibility.Visible : Visibility.Collapsed;
        ProPanels.Visibility = simple ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        // Guides look up their brushes when they are drawn, so they are redrawn to take the new
        // theme's colours.
        App.ApplyTheme(MenuDarkTheme.IsChecked ? "Dark" : "Light");
        UpdateGuides();
    }

    // ---------------- help/licence ----------------

    private void UserGuide_Click(object sender, RoutedEventArgs e)
    {
        string baseDir = AppContext.BaseDirectory;
        // Looks in a docs folder beside the program first, then beside the program itself; the
        // first file found opens in its default handler.
        foreach (var name in new[] { Path.Combine(baseDir, "docs", "UserGuide.html"), Path.Combine(baseDir, "UserGuide.html") })
        {
            if (File.Exists(name))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(name) { UseShellExecute = true });
                return;
            }
        }
        WpfMessageBox.Show(this, "User guide not found next to the application.", "User Guide", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
    }

    private void AnimatedGuide_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://artworkfix.example/user-guide.html") { UseShellExecute = true });
        }
        catch
        {
            WpfMessageBox.Show(this, "Could not open the browser. The animated guide is at https://artworkfix.example/user-guide.html", "Animated User Guide", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var win = new AboutWindow { Owner = this };
        win.ShowDialog();
        // The about window holds the licence, so the badge is refreshed in case it changed.
        UpdateLicenseBadge();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    // ---------------- shortcuts ----------------

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl on its own counts; with Shift or Alt also held, the keys pass through.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // The click handlers are called directly, so each one still applies its own busy and
        // document checks.
        switch (e.Key)
        {
            case Key.O:
                OpenArtwork_Click(this, new RoutedEventArgs());
                e.Handled = true; break;
            case Key.S:
                SaveProject_Click(this, new RoutedEventArgs());
                e.Handled = true; break;
            case Key.E:
                ExportPdf_Click(this, new RoutedEventArgs());
                e.Handled = true; break;
            case Key.B:
                Batch_Click(this, new RoutedEventArgs());
                e.Handled = true; break;
            case Key.Z:
                Undo_Click(this, new RoutedEventArgs());
                e.Handled = true; break;
            case Key.Y:
                Redo_Click(this, new RoutedEventArgs());
                e.Handled = true; break;
        }
    }

    // ---------------- updates ----------------

    /// <summary>What the updater told us, or the older single line if the service is not reachable.</summary>
    private UpdateInfo? _update;
    /// <summary>
    /// A newer version found by the simple fallback check; a check never leaves both this and
    /// _update set.
    /// </summary>
    private string? _legacyVersion;
    /// <summary>
    /// _updateBusy stops overlapping checks; _updateShown limits automatic prompts to one per run.
    /// </summary>
    private bool _updateBusy, _updateShown;

    private void RefreshUpdateButton(string? busyText = null)
    {
        // A busy text replaces the label; otherwise a full update wins over a fallback version,
        // and with neither the button offers a check.
        UpdateSideBtn.Content = busyText ??
            (_update != null ? $"⬆ Update to {_update.Latest} available"
            : _legacyVersion != null ? $"⬆ Update {_legacyVersion} available"
            : $"⬆ Check for updates · v{App.Version}");
        UpdateNotice.Visibility = _update != null || _legacyVersion != null ? Visibility.Visible : Visibility.Collapsed;
        UpdateNotice.Text = _update != null ? $"Update {_update.Latest} is available. Click to install" : _legacyVersion != null ? $"Update {_legacyVersion} is available. Click to download" : "";
    }

    /// <summary>
    /// Checks for a newer version. Manual checks always report back; the automatic one waits 24 hours and only
    /// prompts once per run. When the updater is not reachable, the small version-only check is tried instead;
    /// automatic checks stay silent about it.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool manual)
    {
        if (_updateBusy) return;
        if (!manual)
        {
            if (!App.Settings.AutoUpdate) return;
            // Automatic checks are skipped when the last stamp is under 24 hours old; a stamp in
            // the future does not count, so a wrong clock cannot block checks.
            if (DateTime.TryParse(App.Settings.LastUpdateCheck, null, DateTimeStyles.RoundtripKind, out var last)
                && (DateTime.UtcNow - last).TotalHours < 24 && last <= DateTime.UtcNow) return;
        }

        _updateBusy = true;
        RefreshUpdateButton("⏳ Checking for updates…");
        UpdateSideBtn.IsEnabled = false;

        UpdateInfo? found = null;
        string? err = null;
        try { found = await UpdateService.CheckAsync(UpdateService.Base, App.Version, UpdateService.PublicKeySpki); }
        catch (Exception ex) { err = ex.Message; }

        // Updater not reachable: fall back to the small version check, and stay silent about it when nobody asked.
        if (err != null)
        {
            // The fallback clears an earlier full update only when it finds a version.
            try { _legacyVersion = await UpdateCheck.NewerVersionAsync(); if (_legacyVersion != null) _update = null; }
            catch { /* offline too */ }
            // A manual check that finds a version through the fallback counts as a success, so no
            // error box appears.
            if (_legacyVersion != null && manual) err = null;
        }
        else { _legacyVersion = null; _update = found != null && found.Available ? found : null; }

        // The time is stamped only when an answer came back, so a start without a connection
        // checks again next time.
        if (err == null || _legacyVersion != null)
        {
            App.Settings.LastUpdateCheck = DateTime.UtcNow.ToString("o");
            // The settings are written to disk at once; a failed save is ignored.
            try { SettingsService.Save(App.Settings); } catch { /* best effort */ }
        }

        _updateBusy = false;
        UpdateSideBtn.IsEnabled = true;
        RefreshUpdateButton();

        if (_update != null)
        {
            // One prompt per session for background checks, so a user who has said "not yet" is not chased again.
            if (manual || !_updateShown) { _updateShown = true; ShowUpdateWindow(); }
        }
        else if (_legacyVersion != null)
        {
            // A fallback version has no installer here, so a manual check opens the download page.
            if (manual) OpenDownloadPage();
        }
        else if (manual)
        {
            // A manual check with no update shows an error box on failure and a status line
            // otherwise.
            if (err != null)
                WpfMessageBox.Show(this, "Could not check for updates: " + err + "\n\nCheck your internet connection and try again.",
                    "Updates", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            else
                StatusText.Text = $"You have the newest version ({App.Version}).";
        }
    }

    private void ShowUpdateWindow()
    {
        if (_update == null) return;
        new UpdateWindow(_update) { Owner = this }.ShowDialog();
        // The update window may have hidden the offer, so the button text is rebuilt.
        RefreshUpdateButton();   // "skip" may have hidden it
    }

    private void OpenDownloadPage()
    {
        if (_legacyVersion == null) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UpdateCheck.DownloadUrl(_legacyVersion))
            { UseShellExecute = true });
        }
        catch { /* ignore: no browser handler */ }
    }

    private async void UpdateSide_Click(object sender, RoutedEventArgs e)
    {
        // The side button acts on what is known: install, download, or run a manual check.
        if (_update != null) ShowUpdateWindow();
        else if (_legacyVersion != null) OpenDownloadPage();
        else await CheckForUpdatesAsync(true);
    }

    private void UpdateNotice_Click(object sender, MouseButtonEventArgs e)
    {
        if (_update != null) ShowUpdateWindow(); else OpenDownloadPage();
    }

    // ---------------- licence ----------------

    public void UpdateLicenseBadge()
    {
        LicenseBadge.Text    = LicenseService.BadgeText();
        LicenseBadge.Foreground = (LicenseService.IsLicensed ? (Brush)FindResource("Good") : (Brush)FindResource("Warn"));
    }

    private bool EnsureCanExport()
    {
        // Returns true when exports are allowed. Otherwise it offers the licence window and
        // returns false even if the user activates there, so the export must be started again.
        if (LicenseService.CanExport) return true;
        if (WpfMessageBox.Show(this,
                "Your 30-day trial has ended, so exporting is switched off until you buy or activate a licence.\n\nOpen the licence window now?",
                "Trial ended", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Information) == WpfMessageBoxResult.Yes)
            About_Click(this, new RoutedEventArgs());   // the licence window has the Buy button
        return false;
    }

    // ---------------- status bar info ----------------

    private void UpdateStatusInfo()
    {
        if (_doc == null) return;
        // At 1 MiB and above the size shows in MB with one decimal, below that in whole KB.
        // Example: 1,572,864 bytes shows as 1.5 MB.
        string size = _doc.FileSizeBytes >= 1024 * 1024
            ? $"{_doc.FileSizeBytes / 1024.0 / 1024.0:0.#} MB"
            : $"{_doc.FileSizeBytes / 1024.0:0} KB";
        // For pictures the last part gives print sizes at 300 and 150 DPI. Example: 3000 × 2400 px
        // prints sharp up to 10 × 8 in and acceptable up to 20 × 16 in.
        StatusText.Text = $"{Path.GetFileName(_doc.SourcePath)}  ·  {_doc.FormatLabel}  ·  {size}  ·  {_doc.PixelWidth} × {_doc.PixelHeight} px @ {_doc.Dpi:0} DPI  ·  {_doc.PhysicalWidthIn:0.##} × {_doc.PhysicalHeightIn:0.##} in  ·  {_doc.ColorMode}"
                         + (_doc.HasTransparency ? "  ·  transparency" : "")
                         + (_doc.Vector != null ? "  ·  live vector" : "")
                         + (_doc.PageCount > 1 ? $"  ·  page {_doc.PageIndex + 1} of {_doc.PageCount}" : "")
                         + (_doc.Vector != null ? "" :
                            $"  ·  prints sharp up to {_doc.PixelWidth / 300.0:0.#}×{_doc.PixelHeight / 300.0:0.#} in, acceptable up to {_doc.PixelWidth / 150.0:0.#}×{_doc.PixelHeight / 150.0:0.#} in");
        // The resize boxes are refilled with the current pixel size each time, so a resize starts
        // from it.
        ResizeW.Text = _doc.PixelWidth.ToString();
        ResizeH.Text = _doc.PixelHeight.ToString();
    }

    private string? _lastExport;

    private void NoteExport(string path)
    {
        // Remembers the last written file for the show-folder button, which becomes visible after
        // the first export.
        _lastExport = path;
        ShowFolderBtn.Visibility = Visibility.Visible;
    }

    private void OpenErrorLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If the log cannot be opened, the catch opens the app data folder in Explorer
            // instead.
            if (File.Exists(ErrorLog.Path)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ErrorLog.Path) { UseShellExecute = true });
            else WpfMessageBox.Show(this, "No errors have been recorded. Nothing to send to support.", "Error log", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
        }
        catch { System.Diagnostics.Process.Start("explorer.exe", "\"" + SettingsService.AppDataDir + "\""); }
    }

    private void ShowFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_lastExport)) return;
        try
        {
            // An existing file is selected in Explorer; if only its folder is left, the folder
            // opens.
            if (File.Exists(_lastExport))
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _lastExport + "\"");
            else if (Directory.Exists(Path.GetDirectoryName(_lastExport)))
                System.Diagnostics.Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(_lastExport) + "\"");
        }
        catch { /* ignore */ }
    }

    private void SetStatus(string text) => StatusText.Text = text;

    private bool RequireDoc()
    {
        // Refuses without a message while a job runs; without a document it tells the user how to
        // open one.
        if (_busy) return false;
        if (_doc == null)
        {
            SetStatus("Open an artwork file first (File → Open, or drag and drop).");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs work on a pool thread while the window is disabled and _busy is set, then calls
    /// onSuccess on the UI thread. A call made while busy is dropped without running anything.
    /// </summary>
    private async Task RunBusy(string status, Action work, Func<Task>? onSuccess = null)
    {
        if (_busy) return;
        _busy = true;
        Cursor = Cursors.Wait;
        IsEnabled = false;
        SetStatus(status);
        try
        {
            // The work may change or dispose the document, so it waits for the preview renders
            // and cut traces still reading it.
            await _reads;
            // An exception from the work or from onSuccess lands in the catch, which restores the
            // window and shows the message.
            await Task.Run(work);
            // The window and _busy are restored before onSuccess, because follow-ups such as
            // AnalyzeAsync start their own RunBusy, which would return at once if the flag were
            // still set.
            IsEnabled = true;
            _busy = false;
            Cursor = Cursors.Arrow;
            if (onSuccess != null) await onSuccess();
        }
        catch (Exception ex)
        {
            IsEnabled = true;
            _busy = false;
            Cursor = Cursors.Arrow;
            ShowError(ex);
        }
    }

    // Preview renders and cut traces read the document on pool threads. What changes or disposes
    // it (RunBusy's work, a reset) waits for them; their own errors are handled where they run.
    private Task _reads = Task.CompletedTask;
    /// <summary>
    /// Chains each read onto the ones before it; the empty continuation turns a failed or cancelled
    /// read into a completed task, so awaiting _reads does not throw.
    /// </summary>
    private void Reading(Task read) => _reads = Task.WhenAll(_reads, read.ContinueWith(_ => { }));

    private void ShowError(Exception ex)
    {
        // Each failure is logged, shown in the status bar and shown in a message box.
        ErrorLog.Write(ex, "Action failed");
        SetStatus("Error: " + ex.Message);
        WpfMessageBox.Show(this, ex.Message, "MIMEZA ArtworkFix Pro", WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
    }

    // One line of the report list.
    private class IssueVm
    {
        /// <summary>
        /// The hint row is hidden when an issue has no fix hint.
        /// </summary>
        public Visibility HintVisibility => string.IsNullOrEmpty(FixHint) ? Visibility.Collapsed : Visibility.Visible;
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        public string FixHint { get; set; } = "";
        public Brush Dot { get; set; } = Brushes.Gray;
    }
}
