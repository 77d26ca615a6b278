/*
 * Collects artwork files, turns the window's controls into batch export options, and runs them
 * through BatchService on a background task while logging progress. Files arrive from dialogs,
 * folder picks or drag-and-drop, and all of them go through AddPaths, which filters and
 * de-duplicates them before the list view is rebuilt from _files. Run_Click copies the file list
 * and starts the work. The presence of _cts marks a run in progress, so a second click cancels the
 * run, and Finish clears it. After a completed run, the output folder is kept so it can be opened.
 */
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;

namespace ArtworkFixPro;

public partial class BatchWindow : Window
{
    /// <summary>
    /// Path.GetExtension keeps the leading dot, and the ignore-case comparer lets "Art.PDF" match
    /// ".pdf".
    /// </summary>
    private static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif", ".webp",
        ".pdf", ".ai", ".svg", ".psd", ".eps"
    };

    /// <summary>
    /// Full paths kept in the same order as the displayed list, so list index i is _files[i], which
    /// Remove_Click depends on.
    /// </summary>
    private readonly List<string> _files = new();
    /// <summary>
    /// Only the printer preparation flags and Cut are read from this when a run builds its own
    /// options.
    /// </summary>
    private readonly PdfExportOptions _baseOpts;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Output folder of the last finished run; it stays empty until then, so OpenOut_Click does
    /// nothing before the first run.
    /// </summary>
    private string _lastOut = "";

    public BatchWindow(ProductPreset preset, PdfExportOptions opts, BleedMode mode)
    {
        _baseOpts = opts;
        InitializeComponent();

        var builtIn = PresetService.BuiltIn();
        PresetBox.ItemsSource = builtIn;
        // The incoming preset is matched by Id among the built-in presets; a preset that is not
        // among them falls back to the first entry.
        var match = builtIn.FindIndex(p => p.Id == preset.Id);
        PresetBox.SelectedIndex = match >= 0 ? match : 0;

        // These indexes must mirror the reverse mapping in Run_Click; Mirror and any other mode
        // show as index 0.
        BleedBox.SelectedIndex = mode switch { BleedMode.Zoom => 1, BleedMode.EdgeColor => 2, _ => 0 };
        ChkCrop.IsChecked = true;
        ChkReg.IsChecked = opts.RegistrationMarks;
        ChkBars.IsChecked = opts.ColorBars;
        ChkInfo.IsChecked = opts.PageInfo;
        ChkVector.IsChecked = opts.PreserveVector;
        // Same index order as the Standard mapping in Run_Click, where 0 means no standard.
        StandardBox.SelectedIndex = opts.Standard switch
        {
            PdfStandard.X4 => 1, PdfStandard.X1a => 2, PdfStandard.X3 => 3,
            PdfStandard.A2b => 4, PdfStandard.X6 => 5, _ => 0
        };
        ColorBox.SelectedIndex = opts.Color switch
        {
            OutputColor.Rgb => 1, OutputColor.CmykSwop => 2, OutputColor.CmykFogra => 3, _ => 0
        };

        // Uses the folder saved by the last run, or else a folder under Documents.
        OutBox.Text = !string.IsNullOrEmpty(App.Settings.BatchFolder)
            ? App.Settings.BatchFolder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "ArtworkFix Pro output");
    }

    /// <summary>
    /// A folder adds only its top-level files, sorted by name ignoring case, through a recursive
    /// call. Missing paths and unsupported extensions are skipped silently, as are paths already
    /// listed when compared ignoring case.
    /// </summary>
    public void AddPaths(IEnumerable<string> paths)
    {
        foreach (var p in paths)
        {
            if (Directory.Exists(p))
                AddPaths(Directory.EnumerateFiles(p).OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            else if (File.Exists(p) && Supported.Contains(Path.GetExtension(p))
                && !_files.Any(f => string.Equals(f, p, StringComparison.OrdinalIgnoreCase)))
                _files.Add(p);
        }
        RefreshList();
    }

    private void RefreshList()
    {
        FileList.ItemsSource = null;
        FileList.ItemsSource = _files.Select(f => Path.GetFileName(f) + "   (" + Path.GetDirectoryName(f) + ")").ToList();
        // The count is singular only for one file, so 1 gives "1 file" and 3 gives "3 files".
        CountText.Text = _files.Count == 0
            ? "No files yet. Drop files here too."
            : $"{_files.Count} file{(_files.Count == 1 ? "" : "s")}";
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = ImageLoader.OpenFilter, Multiselect = true, Title = "Add artwork files" };
        if (dlg.ShowDialog(this) == true) AddPaths(dlg.FileNames);
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Add every artwork file in this folder" };
        if (dlg.ShowDialog(this) == true) AddPaths(new[] { dlg.FolderName });
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Removing from the highest index down keeps the other indexes valid. With 1 and 3
        // selected, removing 1 first would shift old 3 to 2, and the wrong file would be removed.
        foreach (var i in FileList.SelectedIndexes().OrderByDescending(i => i))
            _files.RemoveAt(i);
        RefreshList();
    }

    private void Clear_Click(object sender, RoutedEventArgs e) { _files.Clear(); RefreshList(); }

    private void FileList_DragOver(object sender, DragEventArgs e)
    {
        // The copy cursor appears only for file drops; other data shows no drop.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void FileList_Drop(object sender, DragEventArgs e)
    {
        // Drops that carry no file list are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddPaths(paths);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Where should the finished files go?" };
        // The dialog starts in the current folder only if that folder exists.
        if (Directory.Exists(OutBox.Text)) dlg.InitialDirectory = OutBox.Text;
        if (dlg.ShowDialog(this) == true) OutBox.Text = dlg.FolderName;
    }

    private void Log(string line)
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (_cts != null) { _cts.Cancel(); return; }   // the button doubles as "Stop"
        if (_files.Count == 0)
        {
            MessageBox.Show(this, "Add some files first.", "Batch", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (string.IsNullOrWhiteSpace(OutBox.Text))
        {
            MessageBox.Show(this, "Choose where to save the finished files.", "Batch", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var preset = (ProductPreset)PresetBox.SelectedItem!;
        // FixBox is not set in the constructor, so index 0, or no selection, gives SmartFix.
        var fix = FixBox.SelectedIndex switch { 1 => BatchFix.FillAndCrop, 2 => BatchFix.CheckOnly, _ => BatchFix.SmartFix };
        var mode = BleedBox.SelectedIndex switch { 1 => BleedMode.Zoom, 2 => BleedMode.EdgeColor, _ => BleedMode.Mirror };

        // A fresh options object is built from the controls at each run, and the watermark follows
        // the licence state at that moment.
        var opts = new PdfExportOptions
        {
            CropMarks = ChkCrop.IsChecked == true,
            RegistrationMarks = ChkReg.IsChecked == true,
            ColorBars = ChkBars.IsChecked == true,
            PageInfo = ChkInfo.IsChecked == true,
            PreserveVector = ChkVector.IsChecked == true,
            TrialWatermark = !LicenseService.IsLicensed,
            Standard = StandardBox.SelectedIndex switch
            {
                1 => PdfStandard.X4, 2 => PdfStandard.X1a, 3 => PdfStandard.X3,
                4 => PdfStandard.A2b, 5 => PdfStandard.X6, _ => PdfStandard.None
            },
            PdfXFlattenIfNeeded = ChkFlatten.IsChecked == true,
            // Printer preparation comes from the same settings as the single-file export.
            PrepConvertRgb = _baseOpts.PrepConvertRgb,
            PrepConvertSpot = _baseOpts.PrepConvertSpot,
            PrepInkLimit = _baseOpts.PrepInkLimit,
            PrepRichBlack = _baseOpts.PrepRichBlack,
            PrepEmbedFonts = _baseOpts.PrepEmbedFonts,
            PrepOverprintBlack = _baseOpts.PrepOverprintBlack,
            PrepFixWhiteOverprint = _baseOpts.PrepFixWhiteOverprint,
            PrepTrap = _baseOpts.PrepTrap,
            Cut = _baseOpts.Cut?.Clone(),
            Color = ColorBox.SelectedIndex switch
            {
                1 => OutputColor.Rgb, 2 => OutputColor.CmykSwop, 3 => OutputColor.CmykFogra, _ => OutputColor.Keep
            }
        };

        var batch = new BatchOptions
        {
            Preset = preset.Clone(),
            Fix = fix,
            BleedMode = mode,
            Export = opts,
            AllPages = ChkAllPages.IsChecked == true,
            OutputFolder = OutBox.Text.Trim()
        };
        // The folder is saved as the default before the run, so it is kept even if the run is
        // stopped or fails.
        App.Settings.BatchFolder = batch.OutputFolder;

        LogBox.Clear();
        Bar.Value = 0;
        OpenOutBtn.IsEnabled = false;
        RunBtn.Content = "Stop";
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The worker gets a snapshot, so adding or removing files during a run does not change
        // what it processes.
        var files = _files.ToList();
        Log($"Product: {preset.Name} ({preset.SizeLabel}), {files.Count} file(s) → {batch.OutputFolder}");
        if (opts.TrialWatermark) Log("Trial mode: exports carry a watermark.");

        List<BatchRow> rows;
        try
        {
            // BatchService.Run runs on a thread-pool thread. Dispatcher.Invoke moves each progress
            // update onto the UI thread and blocks the worker until it completes. The bar shows a
            // fraction, so done 3 of total 12 gives 0.25, and done+1 is the item now being worked
            // on, so done 0 of 5 logs "[1/5]".
            rows = await Task.Run(() => BatchService.Run(files, batch,
                (done, total, what) => Dispatcher.Invoke(() =>
                {
                    Bar.Value = total == 0 ? 0 : (double)done / total;
                    if (what != "done") Log($"[{done + 1}/{total}] {what}");
                }), token));
        }
        catch (OperationCanceledException)
        {
            // A cancelled run logs no results and leaves the open-folder button disabled.
            Log("Stopped."); Finish(); return;
        }
        catch (Exception ex)
        {
            Log("Batch failed: " + ex.Message); Finish(); return;
        }

        Log("");
        Log("RESULTS");
        foreach (var r in rows)
        {
            // A page suffix such as " p2/4" is added only for files with more than one page.
            var page = r.Pages > 1 ? $" p{r.Page}/{r.Pages}" : "";
            // Failed rows leave out the score and level but still show the result text and any
            // issues.
            Log($"{(r.Failed ? "FAIL" : " OK ")}  {r.File}{page}  {(r.Failed ? "" : $"score {r.Score} {r.Level}")}  {r.Result}{(r.Issues.Length > 0 ? $"  [{r.Issues}]" : "")}");
        }
        var failed = rows.Count(r => r.Failed);
        Log("");
        Log($"Done: {rows.Count - failed} OK, {failed} failed. A summary (batch-report.csv) was saved with the PDFs.");
        _lastOut = batch.OutputFolder;
        Bar.Value = 1;
        Finish();
        OpenOutBtn.IsEnabled = true;
    }

    /// <summary>
    /// Setting _cts back to null is what lets the next click start a run instead of cancelling one.
    /// </summary>
    private void Finish()
    {
        RunBtn.Content = "Run";
        _cts?.Dispose();
        _cts = null;
    }

    private void OpenOut_Click(object sender, RoutedEventArgs e)
    {
        // The shell opens the folder with its default handler, and nothing happens if the folder
        // no longer exists.
        if (Directory.Exists(_lastOut))
            Process.Start(new ProcessStartInfo(_lastOut) { UseShellExecute = true });
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Cancels a running batch before the window closes; when no run is active, only the close
        // happens.
        _cts?.Cancel();
        Close();
    }
}

internal static class ListBoxExt
{
    /// <summary>
    /// Indexes come back in selection order, not sorted, so a caller that removes items must sort
    /// them first, as Remove_Click does.
    /// </summary>
    public static List<int> SelectedIndexes(this ListBox lb)
    {
        var result = new List<int>();
        foreach (var item in lb.SelectedItems)
            result.Add(lb.Items.IndexOf(item));
        return result;
    }
}
