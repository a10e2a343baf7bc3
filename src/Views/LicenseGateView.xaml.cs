using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torvono.Licensing;

namespace Torvono.Views;

/// <summary>
/// Shown in place of everything else when the licensing says this PC cannot be
/// used.
/// </summary>
public partial class LicenseGateView : UserControl
{
    private readonly LicenseManager _license;

    public LicenseGateView(LicenseManager license)
    {
        InitializeComponent();
        _license = license;
        OfflineUrlText.Text = license.OfflinePageUrl;
        // BeginInvoke queues Refresh on this view's dispatcher, so the handler works whichever
        // thread raises Changed, and the refresh runs after the raising code has finished.
        license.Changed += () => Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    /// <summary>
    /// Brings the whole gate in line with the license: the wording, which panels show, the busy bar,
    /// the last error and the Activate button.
    /// </summary>
    private void Refresh()
    {
        var state = _license.State;
        var lease = _license.Lease;
        // The token is asked first: a seat only matters once the token itself allows use.
        var tokenOut = !state.CanUse;
        var seatOut = !tokenOut && !lease.AllowsUse;
        (TitleText.Text, SubtitleText.Text) = tokenOut ? ActivationText(state) : LeaseText(lease);

        ActivationPanel.Visibility = Show(tokenOut);
        // A trial is offered only until it has been used up, and the buy button only when the
        // license has a place to buy.
        TrialButton.Visibility = Show(_license.TrialEndedOn == null);
        BuyButton.Visibility = Show(_license.BuyUrl != null);
        TrialPanel.Visibility = Show(tokenOut && (_license.TrialEndedOn == null || _license.BuyUrl != null));
        // A license that needs the server again can be retried from here.
        RetryPanel.Visibility = Show(tokenOut && state.Kind == LicenseStateKind.NeedsOnline);
        LeasePanel.Visibility = Show(seatOut);
        SessionsList.ItemsSource = (lease.Block?.Sessions ?? [])
            .Select(s => new SessionRow(s.DeviceId, s.Name, s.Since is { } since ? "Open since " + When(since) : ""))
            .ToList();

        Busy.Visibility = Show(_license.Busy);
        ErrorText.Text = _license.ErrorMessage ?? "";
        // The same rule as KeyBox_TextChanged, since Busy may have changed with no typing.
        ActivateButton.IsEnabled = KeyBox.Text.Trim().Length > 0 && !_license.Busy;
    }

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>As Day, with the time of day, for when another PC took the seat.</summary>
    private static string When(DateTime d) => d.ToLocalTime().ToString("d MMM yyyy, HH:mm",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The title and detail to show for a lease that keeps this PC out.</summary>
    private static (string Title, string Detail) LeaseText(LeaseStatus lease) => lease.Kind switch
        {
            LeaseStatusKind.OfflineTimedOut =>
                ("Connect to keep using Torvono",
                 "Torvono has not reached the license server for a while. "
                     + "Connect to the internet and try again."),
            LeaseStatusKind.Lost =>
                ("Torvono was opened on another PC",
                 "Your license allows "
                     + LicenseException.Pcs(lease.Block?.Max ?? 1)
                     + " at the same time, and this PC's place was taken. "
                     + "Close Torvono there, or switch back here."),
            _ =>
                ("Torvono is in use on another PC",
                 "Your license allows "
                     + LicenseException.Pcs(lease.Block?.Max ?? 1)
                     + " at the same time and they are all running. "
                     + "Close Torvono on one, or close one from here."),
        };

    private async void Activate_Click(object sender, RoutedEventArgs e)
        => await _license.ActivateAsync(KeyBox.Text);

    private async void Trial_Click(object sender, RoutedEventArgs e)
        => await _license.StartTrialAsync();

    private async void Retry_Click(object sender, RoutedEventArgs e)
        => await _license.RefreshAsync();

    /// <summary>
    /// Null names no particular PC, unlike the per-row button, which passes the DeviceId of its
    /// row.
    /// </summary>
    private async void TryAgain_Click(object sender, RoutedEventArgs e)
        => await _license.TakeOverAsync(null);

    /// <summary>
    /// Here the button belongs to a row, so it is wired in the XAML and told
    /// which PC to take, through the row itself.
    /// </summary>
    private async void TakeOver_Click(object sender, RoutedEventArgs e)
        => await _license.TakeOverAsync((sender as FrameworkElement)?.DataContext is SessionRow s
            ? s.DeviceId : null);

    private void Buy_Click(object sender, RoutedEventArgs e) => Open(_license.BuyUrl);

    private static void Open(Uri? url)
    {
        // A license without a purchase link leaves the button doing nothing, rather than starting
        // an empty process.
        if (url == null) return;
        // UseShellExecute is what hands a URL or a file to its handler and is
        // the supported way to do it.
        //
        // A Win32Exception comes when nothing at all is registered to open
        // the thing: a PC with no browser installed, which the app can do
        // nothing about.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Saves the offline activation request for this PC and the typed key to a
    /// file.
    /// </summary>
    private void SaveRequest_Click(object sender, RoutedEventArgs e)
    {
        var request = _license.OfflineRequest(KeyBox.Text);
        // A null request means the service could not build one from this key, so no save dialog is
        // offered.
        if (request == null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the request file",
            FileName = "Torvono-request.wlreq",
            Filter = "Torvono request (*.wlreq)|*.wlreq",
        };
        // ShowDialog returns a nullable bool; both null and false mean the user cancelled.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        System.IO.File.WriteAllText(dialog.FileName, request);
        OfflineNotice.Text = "Saved " + System.IO.Path.GetFileName(dialog.FileName) + ". Now do step 2.";
    }

    private void CopyRequest_Click(object sender, RoutedEventArgs e)
    {
        var request = _license.OfflineRequest(KeyBox.Text);
        // Only a request that was actually built is copied.
        if (request != null) Copy(request, "Request copied. Paste it on the offline activation page.");
    }

    /// <summary>So it can be opened on a PC that does have a browser.</summary>
    private void CopyLink_Click(object sender, RoutedEventArgs e)
        => Copy(_license.OfflinePageUrl, "Link copied.");

    private void Copy(string text, string done)
    {
        try
        {
            System.Windows.Clipboard.SetText(text);
            OfflineNotice.Text = done;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Not something the next click fixes, so it is said plainly rather
            // than folded into the activation error.
            OfflineNotice.Text = "Could not use the clipboard.";
        }
    }

    private void LoadResponse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Load the response file",
            Filter = "Torvono response|*.wlres;*.txt|All files|*.*",
        };
        // The file is read as a whole and handed to the service, which decides whether it is a
        // valid response.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            Accept(System.IO.File.ReadAllText(dialog.FileName));
    }

    private void PasteResponse_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only text is accepted; a clipboard holding an image or files does nothing.
            if (System.Windows.Clipboard.ContainsText()) Accept(System.Windows.Clipboard.GetText());
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            OfflineNotice.Text = "Could not use the clipboard.";
        }
    }

    private void Accept(string text)
    {
        // Verification happens in the service, so this either activates or says why
        // it could not.
        OfflineNotice.Text = _license.AcceptOfflineResponse(text) ? "" : _license.ErrorMessage ?? "";
    }

    /// <summary>As LeaseText, for a license state that keeps this PC out.</summary>
    private (string Title, string Detail) ActivationText(LicenseState state)
    {
        // An ended trial overrides the state's own kind, as long as the state still keeps the PC
        // out.
        if (_license.TrialEndedOn is { } tEnded && !state.CanUse)
            return ("Your free trial has ended",
                $"Your free trial ended on {Day(tEnded)}. "
                    + "Buy a license to keep using Torvono, then enter the key below.");
        // Arms are tried in order, so the NeedsOnline arm with the when clause must stay above the
        // plain NeedsOnline arm, or offline activations would get the online wording.
        return state.Kind switch
        {
            LicenseStateKind.Expired =>
                ("License expired",
                 $"Your license expired on {Day(state.ExpiredOn ?? DateTime.UtcNow)}. "
                     + "Enter a renewed key to continue."),
            LicenseStateKind.NeedsOnline when _license.IsOfflineActivation =>
                ("Renew your offline activation",
                 "This PC's offline activation has run out. Repeat the file exchange "
                     + "below to renew it, or connect to the internet and retry."),
            LicenseStateKind.NeedsOnline =>
                ("Connect to verify your license",
                 "Torvono has not reached the license server for a while. "
                     + "Connect to the internet and retry."),
            _ =>
                ("Activate Torvono",
                 "Enter the license key you received with your purchase."),
        };
    }

    /// <summary>
    /// The invariant culture keeps the month abbreviation in English to match the surrounding text,
    /// and the UTC value is shown in local time.
    /// </summary>
    private static string Day(DateTime d) => d.ToLocalTime().ToString("d MMM yyyy",
        System.Globalization.CultureInfo.InvariantCulture);

    private void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A key of only spaces counts as empty.
        var any = KeyBox.Text.Trim().Length > 0;
        // Busy keeps Activate off while a licensing call is running, so typing cannot re-enable it
        // mid-call.
        ActivateButton.IsEnabled = any && !_license.Busy;
        SaveRequestButton.IsEnabled = CopyRequestButton.IsEnabled = any;
    }

    private void KeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter goes through the same enabled check as the button, so an empty key or a busy
        // service does nothing.
        if (e.Key == Key.Enter && ActivateButton.IsEnabled) Activate_Click(sender, e);
    }

    /// <summary>
    /// Each row's DataContext; TakeOver_Click reads DeviceId from it.
    /// </summary>
    private sealed record SessionRow(string DeviceId, string Name, string SinceText);
}
