using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Torvono.Models;
using Torvono.Services;

namespace Torvono.Views;

/// <summary>
/// The Keychain screen. <para>Lists the passwords and key passphrases saved with a host in
/// Windows Credential Manager and lets the user remove one. The stored values are never shown.</para>
/// </summary>
public partial class KeychainView : UserControl
{
    private readonly HostRepository _repo;
    private readonly ICredentialStore _credentials;

    /// <summary>The row: which host and which kind (password or passphrase) it refers to.</summary>
    public sealed record Item(Host Host, CredentialKind Kind)
    {
        public string Glyph => Kind == CredentialKind.Passphrase ? "\uE8D7" : "\uE72E";
        public string Name => Host.DisplayName;

        /// <summary>Human readable: "Password · user@host.example.com". Never the secret itself.</summary>
        public string Detail => $"{KindTitle} · {Host.Username}@{Host.Hostname}";

        /// <summary>
        /// Anything not marked Passphrase is titled and shown as a password.
        /// </summary>
        public string KindTitle => Kind == CredentialKind.Passphrase ? "Key passphrase" : "Password";
        public string RemoveLabel => "Remove " + KindTitle + " for " + Host.DisplayName;
    }

    public KeychainView(HostRepository repo, ICredentialStore credentials)
    {
        InitializeComponent();
        _repo = repo;
        _credentials = credentials;
        EmptyHost.Children.Add(new EmptyState("\uE8D7", "No saved credentials",
            "Passwords and passphrases you save with a host appear here. Their values are never shown."));
        // Adding or removing a host changes which rows exist, so the list rebuilds from the
        // repository rather than patching itself.
        _repo.Hosts.CollectionChanged += (_, _) => Refresh();
        Refresh();
    }

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Credentials can be saved or deleted elsewhere while this screen is hidden, so the list
        // is rebuilt each time it becomes visible.
        if (IsVisible) Refresh();
    }

    /// <summary>Rebuilds the list from the current hosts and their stored credentials.</summary>
    public void Refresh()
    {
        // One row per saved credential: a host with both a password and a passphrase yields two
        // rows, a host with neither yields none, and Exists is queried twice per host on every
        // rebuild.
        var items = _repo.Hosts
            .SelectMany(h => new[] { CredentialKind.Password, CredentialKind.Passphrase }
                .Where(k => _credentials.Exists(h.Id, k))
                .Select(k => new Item(h, k)))
            .ToList();
        List.ItemsSource = items;
        // List and EmptyHost share the second grid row, so exactly one of them must be visible at
        // a time.
        List.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        EmptyHost.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------------------------------------------------------- Actions

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The row's DataContext is its Item; anything else means the click did not come from a row
        // and is ignored.
        if ((sender as FrameworkElement)?.DataContext is not Item item) return;
        if (!await Dialogs.ConfirmDestructive("Remove saved " + item.KindTitle.ToLowerInvariant() + "?",
                "It will be deleted from Windows Credential Manager. You'll be asked again at the next connection.", "Remove")) return;
        // Only the stored secret is removed; the host itself stays in the repository.
        _credentials.Delete(item.Host.Id, item.Kind);
        Refresh();
    }
}
