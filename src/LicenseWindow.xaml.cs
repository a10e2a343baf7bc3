/*
 * Shows this PC's license status as label and value rows, and offers deactivation and an update
 * check. Fill rebuilds the rows from LicenseManager.State on opening and again whenever the
 * manager raises Changed. Deactivate_Click asks for confirmation, then awaits DeactivateAsync and
 * closes once the license is no longer active. CheckUpdates_Click opens UpdateWindow, and its
 * button appears only when an enabled update service and a config were both passed in.
 */
using System;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Torvono.Licensing;

namespace Torvono;

/// <summary>
/// License details dialog for this PC.
/// </summary>
public partial class LicenseWindow
{
    private readonly LicenseManager _license;
    private readonly Updates.UpdateService _updates;
    private readonly LicenseConfig _config;

    /// <summary>
    /// Open license window; updates service and config optional.
    /// </summary>
    public LicenseWindow(LicenseManager license, Updates.UpdateService updates = null, LicenseConfig config = null)
    {
        InitializeComponent();
        _license = license;
        _updates = updates;
        _config = config;
        UpdateButton.Visibility = (updates != null && updates.IsEnabled && config != null)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // BeginInvoke queues Fill on this window's dispatcher, so the rebuild runs on the UI
        // thread whichever thread raises Changed.
        license.Changed += () => Dispatcher.BeginInvoke(Fill);
        Fill();
    }

    /// <summary>
    /// Converts to local time and formats with the invariant culture: day without a leading zero,
    /// abbreviated English month, four-digit year.
    /// </summary>
    private static string Day(DateTime d) =>
        d.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rebuild details list from current license state.
    /// </summary>
    private void Fill()
    {
        // Clearing both children and row definitions restarts Row's numbering at zero.
        Details.Children.Clear();
        Details.RowDefinitions.Clear();

        var state = _license.State;
        Message.Text = "";

        // The pattern also requires non-null Claims, so an active state without claims falls
        // through to the later branches.
        if (state?.Kind == LicenseStateKind.Active && state.Claims is { } c)
        {
            Row("Status", "Active");
            // The trial row appears only when TrialDaysLeft has a value, and it uses "day" only
            // when exactly one day is left.
            if (c.IsTrial && _license.TrialDaysLeft is { } days)
            {
                Row("License", $"Free trial, {days} {(days == 1 ? "day" : "days")} left");
            }
            Row("This PC", _license.DeviceName);
            // A null ExpiresAt shows as "Never", and a null UpdatesUntil as "Always".
            Row("Expires", c.ExpiresAt?.ToLocalTime().ToString("d MMM yyyy",
                System.Globalization.CultureInfo.InvariantCulture) ?? "Never");
            Row("Updates until", c.UpdatesUntil?.ToLocalTime().ToString("d MMM yyyy",
                System.Globalization.CultureInfo.InvariantCulture) ?? "Always");
            if (c.IsOffline)
            {
                Row("Activation", "Offline file");
                Row("Renew by", Day(c.RefreshByDate));
            }
        }
        else if (state.Kind == LicenseStateKind.Disabled)
        {
            Message.Text = "This build does not require a license.";
        }
        else
        {
            Message.Text = "Not activated.";
        }
        // The manager's error message shows in every state and is blanked when it is null.
        ErrorText.Text = _license.ErrorMessage ?? "";
        var active = state.Kind == LicenseStateKind.Active;
        DeactivateButton.Visibility = active ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The wording differs because removing an offline activation does not free a device slot,
        // as the confirmation text explains.
        DeactivateButton.Content = _license.IsOfflineActivation ? "Remove license from this PC…" : "Deactivate this PC…";
        // Disabled while the manager reports Busy, so a deactivation cannot start twice.
        DeactivateButton.IsEnabled = !_license.Busy;
    }

    /// <summary>
    /// Add a details grid row.
    /// </summary>
    private void Row(string label, string value)
    {
        // The new row's index is the count before adding, so the first row is 0.
        var row = Details.RowDefinitions.Count;
        Details.RowDefinitions.Add(
            new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        var labelText = new TextBlock
        {
            Text = label,
            Appearance = TextColor.Secondary,
            Margin = new System.Windows.Thickness(0, 0, 0, 6),
        };
        var valueText = new TextBlock
        {
            Text = value,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 6),
        };
        System.Windows.Controls.Grid.SetRow(labelText, row);
        System.Windows.Controls.Grid.SetRow(valueText, row);
        // The label stays in column 0 by default, and only the value moves to column 1.
        System.Windows.Controls.Grid.SetColumn(valueText, 1);
        Details.Children.Add(labelText);
        Details.Children.Add(valueText);
    }

    private async void Deactivate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Read once, so the title and body of the confirmation agree.
        var offline = _license.IsOfflineActivation;
        var dialog = new Wpf.Ui.Controls.MessageBox
        {
            Title = offline ? "Remove the license from this PC?" : "Deactivate this PC?",
            Content = offline
                ? "Torvono will lock on this PC. It used an offline activation, so its device slot stays taken until the seller resets your devices."
                : "Torvono will lock on this PC until you enter your license key again. This frees one of your device slots.",
            PrimaryButtonText = "Deactivate",
            CloseButtonText = "Cancel",
        };
        // Any result other than the primary button, such as Cancel or closing the box, leaves the
        // license untouched.
        if (await dialog.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary)
        {
            return;
        }

        await _license.DeactivateAsync();
        // If the manager still reports Active afterwards, the window stays open.
        if (_license.State.Kind != LicenseStateKind.Active)
        {
            Close();
        }
    }

    private void CheckUpdates_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Repeats the constructor's check, so the button does nothing without both a service and a
        // config.
        if (_updates != null && _config != null)
        {
            // Setting Owner keeps the update dialog over this window while it runs modally.
            var dialog = new UpdateWindow(_updates, _config) { Owner = this };
            dialog.ShowDialog();
        }
    }

    private void Done_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
