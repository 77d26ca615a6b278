/*
 * Enlarges the document with an AI model by the factor needed to reach the preset's recommended
 * DPI. On load it describes the size change and stops early when the factor is at most 1.02 or a
 * side would exceed AiUpscaler.MaxSide. Otherwise it probes the graphics card, and Start is
 * enabled only if the probe succeeds. _running and _cts are shared by Start, Cancel and the
 * Closing handler, so closing during a run requests cancellation instead of closing. Success sets
 * DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;

namespace ArtworkFixPro;

public partial class AiUpscaleWindow : Window
{
    private readonly ArtworkDocument _doc;
    private readonly ProductPreset _preset;
    private readonly double _scale;
    private CancellationTokenSource? _cts;
    private bool _running;

    public AiUpscaleWindow(ArtworkDocument doc, ProductPreset preset)
    {
        InitializeComponent();
        _doc = doc;
        _preset = preset;
        // Computed once here and reused by Describe, InitAsync and Start_Click.
        _scale = doc.ScaleToTargetDpi(preset);

        Loaded += async (_, _) => await InitAsync();
        Closing += (_, e) =>
        {
            // While running, the close is refused and cancellation is requested; the window only
            // closes once the operation has ended.
            if (_running) { e.Cancel = true; _cts?.Cancel(); }
        };
    }

    /// <summary>
    /// Index 1 maps to Illustration and 2 to Fast; 0, -1 or any other index maps to Photo.
    /// </summary>
    private AiModel Model => ModelBox.SelectedIndex switch
    {
        1 => AiModel.Illustration,
        2 => AiModel.Fast,
        _ => AiModel.Photo
    };

    private void Describe()
    {
        // For example, 2000 × 1500 px at scale 2.5 gives 5000 × 3750 px.
        int w = (int)Math.Round(_doc.PixelWidth * _scale);
        int h = (int)Math.Round(_doc.PixelHeight * _scale);

        // Factors up to 1.02 count as already sharp enough, so a 2% shortfall is tolerated.
        Summary.Text = _scale <= 1.02
            ? $"This picture ({_doc.PixelWidth} × {_doc.PixelHeight} px) already reaches {_preset.RecommendedDpi} DPI at the size " +
              $"of {_preset.Name}, so it does not need upscaling."
            : $"{_doc.PixelWidth} × {_doc.PixelHeight} px  →  {w} × {h} px  ({_scale:0.0}×), enough for " +
              $"{_preset.RecommendedDpi} DPI at the size of {_preset.Name}.";

        // The double cast avoids int overflow; 5000 × 3750 gives 18.75, shown as "18.8".
        double mp = (double)w * h / 1_000_000.0;
        Estimate.Text = $"The result is {mp:0.#} megapixels. A recent graphics card needs seconds to a minute; an old one can need " +
                        $"many minutes, and you can cancel at any time without changing the picture.";
    }

    private async Task InitAsync()
    {
        Describe();
        if (_scale <= 1.02) { Status.Text = ""; return; }

        // The uint cast turns a negative or overflowed rounded size into a large value, so it also
        // fails the MaxSide limit.
        if ((uint)Math.Round(_doc.PixelWidth * _scale) > AiUpscaler.MaxSide ||
            (uint)Math.Round(_doc.PixelHeight * _scale) > AiUpscaler.MaxSide)
        {
            Status.Text = $"The result would be larger than {AiUpscaler.MaxSide} pixels on a side, which this tool cannot make. " +
                          $"Use Upscale DPI instead.";
            return;
        }

        Status.Text = "Checking your graphics card…";
        // A failed probe leaves Start disabled and shows its message with the Upscale DPI hint.
        var (ok, message) = await AiUpscaler.ProbeAsync();
        Status.Text = ok ? "Ready." : message + " You can still use Upscale DPI.";
        StartBtn.IsEnabled = ok;
    }

    private void ModelBox_Changed(object sender, SelectionChangedEventArgs e) { }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Set before the first await so the Closing handler and Cancel_Click switch to cancelling
        // while the upscale runs.
        _running = true;
        _cts = new CancellationTokenSource();
        StartBtn.IsEnabled = false;
        ModelBox.IsEnabled = false;
        CancelBtn.Content = "Cancel upscaling";
        Bar.Visibility = Visibility.Visible;
        Bar.Value = 0;
        Status.Text = "Upscaling… the first seconds can be quiet while the graphics card warms up.";

        // Progress created on the UI thread posts its callbacks back to it, so they can update
        // controls; p = 0.42 shows "42%".
        var progress = new Progress<double>(p =>
        {
            Bar.Value = p;
            Status.Text = $"Upscaling… {p * 100:0}%";
        });

        try
        {
            await _doc.UpscaleWithAiAsync(_scale, Model, progress, _cts.Token);
            // Cleared before DialogResult closes the dialog, so the Closing handler does not veto
            // that close.
            _running = false;
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and failure both clear _running and call Reset so the user can retry or
            // close.
            _running = false;
            Status.Text = "Cancelled. The picture was not changed.";
            Reset();
        }
        catch (Exception ex)
        {
            _running = false;
            Status.Text = "It could not be finished: " + ex.Message;
            Reset();
        }
    }

    private void Reset()
    {
        Bar.Visibility = Visibility.Collapsed;
        StartBtn.IsEnabled = true;
        ModelBox.IsEnabled = true;
        CancelBtn.Content = "Close";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While running, the button only requests cancellation; the handlers in Start_Click then
        // restore the controls.
        if (_running) { _cts?.Cancel(); return; }
        Close();
    }
}
