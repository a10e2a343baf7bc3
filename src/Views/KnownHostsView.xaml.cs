/*
 * Lists the host keys from KnownHosts.Load and lets the user forget one after confirming. Refresh
 * reloads that list and shows either it or the empty-state placeholder. It runs on construction,
 * whenever the view becomes visible, on the refresh button and after each removal.
 */
using System.Windows;
using System.Windows.Controls;
using Torvono.Services;

namespace Torvono.Views;

/// <summary>
/// The Known Hosts screen. <para>Lists the host keys Torvono trusts and lets the user forget one.</para>
/// </summary>
public partial class KnownHostsView : UserControl
{
    public KnownHostsView()
    {
        InitializeComponent();
        EmptyHost.Children.Add(new EmptyState("\uE928", "No trusted hosts",
            "When you connect to a server for the first time, you'll verify its fingerprint and it will be listed here."));
        Refresh();
    }

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Reloading each time the view is shown keeps the list current with the stored keys, not
        // with what was loaded at construction.
        if (IsVisible) Refresh();
    }

    /// <summary>Rebuilds the list from the current known hosts.</summary>
    public void Refresh()
    {
        var items = KnownHosts.Load();
        List.ItemsSource = items;
        List.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        EmptyHost.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------------------------------------------------------- Actions

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private async void Forget_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is its row's entry, and clicks without one are ignored.
        if ((sender as FrameworkElement)?.DataContext is not KnownHostEntry entry) return;
        if (!await Dialogs.ConfirmDestructive("Forget " + entry.Host + "?",
                "Torvono will stop trusting this server's key. You'll be asked to verify its fingerprint again on the next connection. This can't be undone.", "Forget")) return;
        // This is awaited before Refresh so the reload runs after the entry is removed.
        await KnownHosts.RemoveAsync(entry);
        Refresh();
    }
}
