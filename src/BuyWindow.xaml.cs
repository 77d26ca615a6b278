/*
 * Fills the form from App.Settings, then, on every field change, recomputes the total for the
 * chosen province and writes all fields back to settings. The send button is enabled only when a
 * total exists and the reference passes validation. Sending checks each input again, saves, and
 * passes a mailto link carrying the machine ID to the shell. The message switches to the "Good"
 * brush only if that launch does not throw.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using ArtworkFixPro.Models;
using ArtworkFixPro.Services;

namespace ArtworkFixPro;

/// Buy the key inside the app. It shows the price and asks for the e-Transfer
/// reference, then opens a confirmation email in the user's mail program.
/// No payment passes through the app.
public partial class BuyWindow : Window
{
    /// <summary>
    /// Set during construction so that Field_Changed ignores the changes the constructor makes
    /// while filling the controls.
    /// </summary>
    bool _loading = true;
    /// <summary>
    /// Returns an empty string while nothing is selected or the "Choose…" item is selected.
    /// </summary>
    string Prov => ProvBox.SelectedValue as string ?? "";

    public BuyWindow()
    {
        InitializeComponent();
        _loading = true;
        // The placeholder with an empty code comes first, so Prov stays "" until the user picks a
        // real province.
        ProvBox.ItemsSource = new[] { new { Code = "", Name = "Choose…" } }
            .Concat(LicenceRequest.Provinces.Select(p => new { p.Code, p.Name })).ToList();
        var s = App.Settings;
        ProvBox.SelectedValue = s.LicProv;
        // A stored province that is not in the list leaves the index at -1, so the placeholder is
        // selected instead.
        if (ProvBox.SelectedIndex < 0) ProvBox.SelectedIndex = 0;
        RefBox.Text  = s.LicRef;
        BizBox.Text  = s.LicBiz;
        ContactBox.Text = s.LicContact;
        EmailBox.Text   = s.LicEmail;
        PhoneBox.Text   = s.LicPhone;
        _loading = false;
        Refresh();
    }

    void Refresh()
    {
        TotalRun.Text = LicenceRequest.TotalText(Prov);
        bool ok = LicenceRequest.Total(Prov).HasValue && LicenceRequest.IsValidRef(RefBox.Text);
        SendBtn.IsEnabled = ok;
        SendBtn.ToolTip = ok ? null : "Enter the e-Transfer reference number first";
    }

    void Save()
    {
        var s = App.Settings;
        s.LicProv = Prov; s.LicRef = RefBox.Text.Trim();
        s.LicBiz = BizBox.Text.Trim(); s.LicContact = ContactBox.Text.Trim();
        s.LicEmail = EmailBox.Text.Trim(); s.LicPhone = PhoneBox.Text.Trim();
        // A failed settings write is ignored, so editing a field never raises an error.
        try { SettingsService.Save(s); } catch { }
    }

    void Field_Changed(object sender, RoutedEventArgs e)
    {
        // The null checks cover change events that can fire inside InitializeComponent, before the
        // named controls exist.
        if (_loading || SendBtn is null || TotalRun is null) return;
        Refresh(); Save();
    }

    void Close_Click(object? sender, RoutedEventArgs e) => Close();

    void Send_Click(object? sender, RoutedEventArgs e)
    {
        Msg.Foreground = (System.Windows.Media.Brush)FindResource("Bad");

        if (!LicenceRequest.Total(Prov).HasValue)
        { Msg.Text = "Choose your province so we can show the exact amount."; return; }
        if (!LicenceRequest.IsValidRef(RefBox.Text))
        { Msg.Text = "Enter the e-Transfer reference number from your bank's confirmation (letters and digits, no spaces). You get it once you have sent the payment."; return; }
        if (string.IsNullOrWhiteSpace(BizBox.Text) || string.IsNullOrWhiteSpace(ContactBox.Text)
            || !LicenceRequest.IsValidEmail(EmailBox.Text))
        { Msg.Text = "Enter your business name, your name and a valid email address for your key."; return; }

        string? url = LicenceRequest.BuildMailto(Prov, RefBox.Text, BizBox.Text, ContactBox.Text,
                                                 EmailBox.Text.Trim(), PhoneBox.Text, LicenseService.MachineId);
        if (url is null) { Msg.Text = "Enter the e-Transfer reference number first."; return; }

        // Saves before launching, so the entries are kept even if no mail program opens.
        Save();
        // UseShellExecute lets the shell send the mailto URL to the default mail handler.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch
        {
            Msg.Text = "Could not open your email program. Please email support@vendor.example"
                     + " with your e-Transfer reference and Computer ID: " + LicenseService.MachineId;
            return;
        }
        Msg.Foreground = (System.Windows.Media.Brush)FindResource("Good");
        Msg.Text = "Your email program has opened. Press Send there to finish the request.";
    }
}
