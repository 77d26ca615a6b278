/*
 * Shows the app version, this computer's ID, the licence or trial state, the auto-update setting
 * and the last update check, and lets the user copy the ID, buy, activate or remove a licence and
 * check for updates. Licence data comes from static LicenseService state. RefreshLicenseUi
 * re-reads it after each activation or removal, and the owning MainWindow's badge is refreshed
 * too. Update checks go through the owning MainWindow when there is one; otherwise they run here.
 */
using System.Windows;
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;

namespace ArtworkFixPro;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Set only while the constructor loads the saved value into the checkbox, because that
    /// assignment raises AutoUpdate_Changed and would otherwise save settings straight back.
    /// </summary>
    private bool _loadingAuto;

    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + App.Version + " (64-bit)";
        MachineBox.Text = LicenseService.MachineId;
        RefreshLicenseUi();
        _loadingAuto = true;
        AutoUpdateBox.IsChecked = App.Settings.AutoUpdate;
        _loadingAuto = false;
        ShowLastChecked();
    }

    private void RefreshLicenseUi()
    {
        if (LicenseService.IsLicensed)
        {
            LicenseInfo info = LicenseService.Current;
            // A blank LicensedTo falls back to "This computer is licensed"; the activation date is
            // shown as yyyy-MM-dd.
            LicenseStatus.Text = $"{(string.IsNullOrWhiteSpace(info.LicensedTo) ? "This computer is licensed" : "Licensed to " + info.LicensedTo)}. " +
                $"Activated {info.ActivatedAt:yyyy-MM-dd}. Thank you!";
            KeyBox.Text = info.Key;
            KeyBox.IsEnabled = false;
            ActivateBtn.Visibility = Visibility.Collapsed;
            DeactivateBtn.Visibility = Visibility.Visible;
            BuyRow.Visibility = Visibility.Collapsed;
        }
        else
        {
            string txt;
            // Any unlicensed state other than Trial is reported as an ended trial.
            if (LicenseService.State != LicenseState.Trial)
                txt = "Your 30-day trial has ended. Buy or activate a licence to export again.";
            else
                txt = $"Trial: {LicenseService.TrialDaysLeft} day{(LicenseService.TrialDaysLeft == 1 ? "" : "s")} left. " +
                      "All tools work, exports carry a watermark.";
            LicenseStatus.Text = txt;
            KeyBox.IsEnabled = true;
            ActivateBtn.Visibility = Visibility.Visible;
            DeactivateBtn.Visibility = Visibility.Collapsed;
            BuyRow.Visibility = Visibility.Visible;
        }
    }

    private void CopyId_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText can throw when the clipboard is busy, so the catch tells the user to
        // copy the ID by hand instead.
        try { Clipboard.SetText(LicenseService.MachineId); ActivateMsg.Text = "Computer ID copied."; }
        catch { ActivateMsg.Text = "Select the ID and press Ctrl+C."; }
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        new BuyWindow { Owner = this }.ShowDialog();
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Every result gets a message, but the UI and the owner's badge are refreshed only on Ok.
        KeyResult r = LicenseService.Activate(KeyBox.Text);
        ActivateMsg.Text = LicenseService.ResultMessage(r);
        if (r == KeyResult.Ok)
        {
            RefreshLicenseUi();
            (Owner as MainWindow)?.UpdateLicenseBadge();
        }
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        LicenseService.Deactivate();
        ActivateMsg.Text = "Licence removed from this computer.";
        // Cleared before RefreshLicenseUi re-enables the box, so the removed key is not left in an
        // editable field.
        KeyBox.Text = "";
        RefreshLicenseUi();
        (Owner as MainWindow)?.UpdateLicenseBadge();
    }

    private void ShowLastChecked()
    {
        // RoundtripKind keeps the stored UTC or offset kind so ToLocalTime converts it correctly;
        // an empty, null or unparseable value shows "Not checked yet."
        if (DateTime.TryParse(App.Settings.LastUpdateCheck, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTime dt))
            LastCheckedText.Text = "Last checked " + dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        else
            LastCheckedText.Text = "Not checked yet.";
    }

    private void AutoUpdate_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingAuto) return;
        App.Settings.AutoUpdate = AutoUpdateBox.IsChecked == true;
        // A failed save is ignored; the new value still stays in App.Settings for this session.
        try { SettingsService.Save(App.Settings); } catch { }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // With a MainWindow owner, this dialog closes and the main window runs a manual check, so
        // the "Checking…" text is visible only briefly.
        if (Owner is MainWindow main)
        {
            UpdateMsg.Text = "Checking…";
            Close();
            await main.CheckForUpdatesAsync(manual: true);
            return;
        }

        UpdateMsg.Text = "Checking…";
        try
        {
            // Without a MainWindow owner, the check runs here, and any exception is reported as
            // the update server being unreachable.
            var info = await UpdateService.CheckAsync(UpdateService.Base, App.Version, UpdateService.PublicKeySpki);
            UpdateMsg.Text = info.Available
                ? "Update " + info.Latest + " is available. Use the button at the bottom of the main window."
                : "You are up to date.";
        }
        catch { UpdateMsg.Text = "Could not reach the update server (offline?)."; }
    }
}
