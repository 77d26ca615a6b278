/*
 * Runs a folder watcher that turns artwork dropped into one folder into PDFs in another, and lets
 * the user set it up. The constructor fills the controls from the caller's preset and export
 * options and from the remembered folders. Start_Click builds export and batch options from the
 * controls, passes them with the Log callback to HotFolderService and starts a three-second poll.
 * While _svc is set the folder is being watched, and the same button stops it. Closing the window
 * asks first, then stops the watcher.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;

namespace ArtworkFixPro;

public partial class HotFolderWindow : Window
{
    /// <summary>
    /// Set only while watching. Start_Click checks it to choose between starting and stopping, and
    /// StopWatching clears it.
    /// </summary>
    private HotFolderService? _svc;
    /// <summary>
    /// Kept so the prep settings and cut line from the single-file options can be copied into each
    /// hot folder run.
    /// </summary>
    private readonly PdfExportOptions _baseOpts;

    public HotFolderWindow(ProductPreset preset, PdfExportOptions opts, BleedMode mode)
    {
        _baseOpts = opts;
        InitializeComponent();

        var presets = PresetService.BuiltIn();
        PresetBox.ItemsSource = presets;
        // A preset id that is not among the built-in presets gives -1 from FindIndex, so the first
        // preset is selected instead.
        int idx = presets.FindIndex(p => p.Id == preset.Id);
        PresetBox.SelectedIndex = idx >= 0 ? idx : 0;

        ChkCrop.IsChecked = true;
        ChkReg.IsChecked = opts.RegistrationMarks;
        ChkBars.IsChecked = opts.ColorBars;
        ChkInfo.IsChecked = opts.PageInfo;
        ChkVector.IsChecked = opts.PreserveVector;
        // These index numbers must match the reverse switch in Start_Click. Any standard not
        // listed shows as index 0, which Start_Click reads back as PdfStandard.None.
        StandardBox.SelectedIndex = opts.Standard switch
        {
            PdfStandard.X4 => 1, PdfStandard.X1a => 2, PdfStandard.X3 => 3, PdfStandard.A2b => 4, PdfStandard.X6 => 5, _ => 0
        };
        ColorBox.SelectedIndex = opts.Color switch { OutputColor.Rgb => 1, OutputColor.CmykSwop => 2, OutputColor.CmykFogra => 3, _ => 0 };

        // Remembered folders, else folders under Documents.
        string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        InBox.Text = !string.IsNullOrEmpty(App.Settings.HotFolderIn)
            ? App.Settings.HotFolderIn
            : Path.Combine(docs, "ArtworkFix Pro hot folder");
        OutBox.Text = !string.IsNullOrEmpty(App.Settings.HotFolderOut)
            ? App.Settings.HotFolderOut
            : Path.Combine(docs, "ArtworkFix Pro output");
    }

    private void Log(string line)
    {
        // BeginInvoke queues the append on this window's dispatcher, so Log can be called from any
        // thread without touching LogBox directly.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            LogBox.AppendText($"{DateTime.Now:HH:mm:ss}  {line}{Environment.NewLine}");
            LogBox.ScrollToEnd();
        }));
    }

    private void BrowseIn_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = "Folder to watch for new artwork" };
        if (Directory.Exists(InBox.Text)) d.InitialDirectory = InBox.Text;
        if (d.ShowDialog(this) == true) InBox.Text = d.FolderName;
    }

    private void BrowseOut_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = "Where should the finished PDFs go?" };
        if (Directory.Exists(OutBox.Text)) d.InitialDirectory = OutBox.Text;
        if (d.ShowDialog(this) == true) OutBox.Text = d.FolderName;
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // The start button also stops: a click while a service is running stops it and returns.
        if (_svc != null) { StopWatching(); return; }

        string inFolder = InBox.Text.Trim(), outFolder = OutBox.Text.Trim();
        // Only empty text is rejected here, after trimming. Any other problem with the folders is
        // left to the try block below.
        if (inFolder.Length == 0 || outFolder.Length == 0)
        {
            MessageBox.Show(this, "Choose both a watch folder and an output folder.", "Hot Folder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The batch item takes an export options object, built here from what the
        // window says.
        var pdf = new PdfExportOptions
        {
            CropMarks = ChkCrop.IsChecked == true,
            RegistrationMarks = ChkReg.IsChecked == true,
            ColorBars = ChkBars.IsChecked == true,
            PageInfo = ChkInfo.IsChecked == true,
            PreserveVector = ChkVector.IsChecked == true,
            TrialWatermark = !LicenseService.IsLicensed,
            Standard = StandardBox.SelectedIndex switch { 1 => PdfStandard.X4, 2 => PdfStandard.X1a, 3 => PdfStandard.X3, 4 => PdfStandard.A2b, 5 => PdfStandard.X6, _ => PdfStandard.None },
            PdfXFlattenIfNeeded = ChkFlatten.IsChecked == true,
            // These come through unchanged from the single file settings.
            PrepConvertRgb = _baseOpts.PrepConvertRgb,
            PrepConvertSpot = _baseOpts.PrepConvertSpot,
            PrepInkLimit = _baseOpts.PrepInkLimit,
            PrepRichBlack = _baseOpts.PrepRichBlack,
            PrepEmbedFonts = _baseOpts.PrepEmbedFonts,
            PrepOverprintBlack = _baseOpts.PrepOverprintBlack,
            PrepFixWhiteOverprint = _baseOpts.PrepFixWhiteOverprint,
            PrepTrap = _baseOpts.PrepTrap,
            Cut = _baseOpts.Cut?.Clone(),
            Color = ColorBox.SelectedIndex switch { 1 => OutputColor.Rgb, 2 => OutputColor.CmykSwop, 3 => OutputColor.CmykFogra, _ => OutputColor.Keep },
        };

        // The selected preset is passed through Clone rather than handed over as the list item
        // itself.
        var batch = new BatchOptions
        {
            Preset = ((ProductPreset)PresetBox.SelectedItem).Clone(),
            Fix = FixBox.SelectedIndex == 1 ? BatchFix.SmartFix : BatchFix.CheckOnly,
            BleedMode = BleedMode.Mirror,
            Export = pdf,
            AllPages = true,
            OutputFolder = outFolder,
        };

        try
        {
            _svc = new HotFolderService(inFolder, outFolder, batch, Log);
            // Looks for new files every three seconds.
            _svc.Start(3);
        }
        catch (Exception ex)
        {
            // Clearing _svc means the next click tries to start again instead of taking the stop
            // path.
            _svc = null;
            MessageBox.Show(this, ex.Message, "Hot Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Remember for next time.
        App.Settings.HotFolderIn = inFolder;
        // The folders are saved only after the service has started without throwing, so a failed
        // start leaves the last good pair remembered.
        App.Settings.HotFolderOut = outFolder;
        SettingsService.Save(App.Settings);

        StartBtn.Content = "Stop watching";
        StatusText.Text = "Watching. Drop artwork into the watch folder.";
        if (pdf.TrialWatermark) Log("Trial mode: exports carry a watermark.");
    }

    private void StopWatching()
    {
        _svc?.Dispose();
        // The counts are read from the same object just after Dispose, before the field is
        // cleared.
        if (_svc != null) Log($"Stopped. {_svc.ProcessedCount} processed, {_svc.FailedCount} failed.");
        _svc = null;
        StartBtn.Content = "Start watching";
        StatusText.Text = "Not watching.";
    }

    private void OpenOut_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the folder path. Nothing happens if the folder does
        // not exist.
        if (Directory.Exists(OutBox.Text))
            Process.Start(new ProcessStartInfo(OutBox.Text) { UseShellExecute = true });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing while watching asks first. Any answer but Yes cancels the close and leaves the
        // watcher running.
        if (_svc != null)
        {
            if (MessageBox.Show(this,
                    "Closing this window stops watching the folder. Stop and close?",
                    "Hot Folder", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            StopWatching();
        }
        base.OnClosing(e);
    }
}
