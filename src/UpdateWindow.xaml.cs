/*
 * Shows an available update and, when asked, downloads it through UpdateService, starts its
 * installer and shuts the application down. Go_Click drives the flow while _busy blocks repeat
 * clicks; closing the window during a download cancels it through _cts, and Fail returns the
 * window to a state where the user can retry.
 */
using System.Windows;
using System.Windows.Media;
using ArtworkFixPro.Services;

namespace ArtworkFixPro;

public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _info;
    private bool _busy;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Once the installer has launched, closing the window no longer cancels anything.
    /// </summary>
    private bool _installerStarted;

    public UpdateWindow(UpdateInfo info)
    {
        InitializeComponent();
        _info = info;

        Heading.Text = "Version " + info.Latest + " is ready";
        // Size is shown in megabytes with at most one decimal, so 3,670,016 bytes reads 3.5 MB.
        SubHeading.Text = "You have version " + info.Current + "." +
            (string.IsNullOrWhiteSpace(info.Released) ? "" : " Released " + info.Released + ".") +
            $" Download size {info.Size / 1024.0 / 1024.0:0.#} MB.";

        NotesList.ItemsSource = info.Notes.Select(n => "•  " + n).ToList();
        // The notes area is hidden when there are no notes.
        NotesBox.Visibility = info.Notes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// During a download this button reads Cancel, and closing the window reaches OnClosing, which
    /// cancels the download.
    /// </summary>
    private void Later_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_busy && !_installerStarted) _cts?.Cancel();
        base.OnClosing(e);
    }

    private async void Go_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        GoBtn.IsEnabled = false;
        LaterBtn.Content = "Cancel";
        Bar.Visibility = Visibility.Visible;
        Bar.Value = 0;
        Status.Foreground = (Brush)FindResource("Fg");
        Status.Text = "Downloading… 0%";
        _cts = new CancellationTokenSource();

        string file;
        try
        {
            UpdateService.CleanOldDownloads("");
            // Progress reports are marshalled to the UI thread with Dispatcher.Invoke before
            // touching the bar and status text.
            file = await UpdateService.DownloadAsync(UpdateService.Base, _info, UpdateService.UpdatesDir,
                (got, total) => Dispatcher.Invoke(() =>
                {
                    // An unknown or zero total shows 0 instead of dividing by zero; 512 of 2048
                    // bytes gives 25.
                    int p = total <= 0 ? 0 : (int)(got * 100 / total);
                    Bar.Value = p;
                    Status.Text = $"Downloading… {p}%";
                }), null, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            Fail("The download was cancelled. Nothing was installed.");
            return;
        }
        catch (Exception ex)
        {
            Fail("The update could not be installed: " + ex.Message);
            return;
        }

        Status.Text = "Downloaded and verified. Starting the installer…";
        Bar.Value = 100;

        try
        {
            UpdateService.StartInstaller(file);
            _installerStarted = true;
        }
        catch (Exception ex)
        {
            // Native error 1223 is the Windows code for an operation the user cancelled, here a
            // declined elevation prompt.
            bool elevation = ex is System.ComponentModel.Win32Exception w && w.NativeErrorCode == 1223;
            Fail(elevation
                ? "Windows permission was not given, so the update was not installed. Nothing has changed."
                : "The installer could not be started: " + ex.Message);
            return;
        }

        // Reached only after the installer started, since every failure path returns earlier
        // through Fail.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Clears the busy flag so Go works again, and shows the message in the warning color.
    /// </summary>
    private void Fail(string msg)
    {
        _busy = false;
        GoBtn.IsEnabled = true;
        GoBtn.Content = "Try again";
        LaterBtn.Content = "Close";
        Bar.Visibility = Visibility.Collapsed;
        Status.Foreground = (Brush)FindResource("Warn");
        Status.Text = msg;
    }
}
