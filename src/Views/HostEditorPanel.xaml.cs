using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Torvono.Models;
using Torvono.Services;
using Validation = Torvono.Services.Validation;

namespace Torvono.Views;

/// <summary>
/// The side panel of the hosts screen that adds or edits one host. It works on a clone, so nothing
/// reaches the stored host until Save, and closing the panel leaves the host as it was.
/// </summary>
public partial class HostEditorPanel : UserControl
{
    /// <summary>The desktop scale factors the Remote Desktop control accepts, in percent.</summary>
    private static readonly int[] Scales = [100, 125, 150, 175, 200, 250, 300];

    private readonly ICredentialStore _credentials;
    private readonly Func<IEnumerable<string>> _groups;
    private Host _draft = new();
    private bool _isNew;
    /// <summary>
    /// Set while Load fills the fields, so the protocol switch it makes does not replace the port
    /// the host was saved with.
    /// </summary>
    private bool _loading;

    public event Action? CloseRequested;
    /// <summary>The saved host, whether to connect to it now, and whether it is a new host.</summary>
    public event Action<Host, bool, bool>? Saved;
    public event Action<Host>? DeleteRequested;

    public HostEditorPanel(ICredentialStore credentials, Func<IEnumerable<string>> groups)
    {
        InitializeComponent();
        _credentials = credentials;
        _groups = groups;
        ProtocolPicker.Add("SSH");
        ProtocolPicker.Add("Remote Desktop");
        ProtocolPicker.SelectionChanged += OnProtocolChanged;
        ScaleBox.ItemsSource = Scales;
    }

    private HostProtocol Protocol => ProtocolPicker.SelectedIndex == 1 ? HostProtocol.Rdp : HostProtocol.Ssh;

    /// <summary>
    /// Remote Desktop and SSH password sign-in keep a password, a key file keeps its passphrase,
    /// and the agent needs nothing.
    /// </summary>
    private CredentialKind? SecretKind => Protocol == HostProtocol.Rdp ? CredentialKind.Password
        : (AuthMethod)AuthBox.SelectedIndex switch
        {
            AuthMethod.Password => CredentialKind.Password,
            AuthMethod.PrivateKey => CredentialKind.Passphrase,
            _ => null,
        };

    /// <summary>Shows a host for editing, or an empty form for a new host when null.</summary>
    public void Load(Host? host)
    {
        _loading = true;
        _isNew = host == null;
        _draft = host?.Clone() ?? new Host();
        Heading.Text = _isNew ? "New host" : "Edit host";
        LabelBox.Text = _draft.Label;
        ProtocolPicker.SelectedIndex = _draft.Protocol == HostProtocol.Rdp ? 1 : 0;
        HostnameBox.Text = _draft.Hostname;
        PortBox.Text = _draft.Port.ToString();
        UsernameBox.Text = _draft.Username;
        OsBox.SelectedIndex = (int)_draft.Os;
        AuthBox.SelectedIndex = (int)_draft.Auth;
        KeyPathBox.Text = _draft.KeyPath;
        // A stored secret is never shown; the box only takes a new one.
        SecretBox.Password = "";
        // A scale outside the list (from an imported file) leaves nothing selected, and Save then
        // keeps it.
        ScaleBox.SelectedItem = _draft.RdpScale;
        GroupPicker.ItemsSource = _groups().ToList();
        GroupPicker.Text = _draft.Group;
        TagsBox.Text = _draft.TagsJoined;
        DeleteButton.Visibility = _isNew ? Visibility.Collapsed : Visibility.Visible;
        ShowError(null);
        _loading = false;
        UpdatePanels();
    }

    private void OnProtocolChanged()
    {
        if (_loading) return;
        // Each protocol brings its own default port.
        PortBox.Text = DefaultPort.For(Protocol).ToString();
        UpdatePanels();
    }

    private void AuthBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading) UpdatePanels();
    }

    /// <summary>
    /// SSH shows the system, the sign-in method and the key file; Remote Desktop shows the scale.
    /// The secret box asks for what the chosen sign-in uses.
    /// </summary>
    private void UpdatePanels()
    {
        var ssh = Protocol == HostProtocol.Ssh;
        SshPanel.Visibility = ssh ? Visibility.Visible : Visibility.Collapsed;
        RdpPanel.Visibility = ssh ? Visibility.Collapsed : Visibility.Visible;
        KeyPanel.Visibility = (AuthMethod)AuthBox.SelectedIndex == AuthMethod.PrivateKey ? Visibility.Visible : Visibility.Collapsed;
        var kind = SecretKind;
        SecretPanel.Visibility = kind == null ? Visibility.Collapsed : Visibility.Visible;
        if (kind == null) return;
        SecretLabel.Text = kind == CredentialKind.Password ? "Password" : "Key passphrase";
        // A secret already in Credential Manager stays unless something new is typed.
        SecretBox.PlaceholderText = !_isNew && _credentials.Exists(_draft.Id, kind.Value)
            ? "Saved; type to replace it" : "Optional; asked when connecting";
    }

    private void BrowseKey_Click(object sender, RoutedEventArgs e)
    {
        var ssh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        var dlg = new OpenFileDialog
        {
            Title = "Choose a private key file",
            Filter = "All files (*.*)|*.*",
            InitialDirectory = Directory.Exists(ssh) ? ssh : "",
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true) KeyPathBox.Text = dlg.FileName;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Save(connect: false);

    private void SaveConnect_Click(object sender, RoutedEventArgs e) => Save(connect: true);

    private void Save(bool connect)
    {
        var protocol = Protocol;
        var hostname = HostnameBox.Text.Trim();
        var username = UsernameBox.Text.Trim();
        var secret = SecretBox.Password;
        // A port that is not a number is reported like one out of range.
        var port = int.TryParse(PortBox.Text.Trim(), out var number) ? number : 0;
        // An RDP host may leave the username empty, as Import allows; connecting asks for one
        // first.
        var error = Validation.Hostname(hostname)
            ?? (protocol == HostProtocol.Rdp && username.Length == 0 ? null : Validation.Username(username))
            ?? Validation.Port(port)
            ?? (secret.Length > WindowsCredentialStore.MaxSecretChars
                ? $"Windows Credential Manager holds at most {WindowsCredentialStore.MaxSecretChars} characters."
                : null);
        ShowError(error);
        if (error != null) return;

        _draft.Label = LabelBox.Text.Trim();
        _draft.Protocol = protocol;
        _draft.Hostname = hostname;
        _draft.Port = port;
        _draft.Username = username;
        _draft.Os = (HostOS)OsBox.SelectedIndex;
        _draft.Auth = (AuthMethod)AuthBox.SelectedIndex;
        _draft.KeyPath = KeyPathBox.Text.Trim();
        if (ScaleBox.SelectedItem is int scale) _draft.RdpScale = scale;
        _draft.Group = GroupPicker.Text.Trim();
        // Tags that differ only in case are kept once, as the tag filter lists them.
        _draft.Tags = TagsBox.Text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The secret is stored under the host's id before the host is saved, so the connection
        // that Save and connect starts finds it.
        if (secret.Length > 0 && SecretKind is { } kind && !_credentials.Set(_draft.Id, kind, secret))
        {
            ShowError("The " + SecretLabel.Text.ToLowerInvariant() + " could not be saved in Windows Credential Manager.");
            return;
        }
        var saved = _draft;
        Saved?.Invoke(saved, connect, _isNew);
        // The saved instance now belongs to the list, so the panel goes on with a fresh clone of
        // it, as a host that exists.
        Load(saved);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (await Dialogs.ConfirmDestructive($"Delete “{_draft.DisplayName}”?",
                "The host and its saved credentials in Windows Credential Manager will be removed.", "Delete"))
            DeleteRequested?.Invoke(_draft);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    private void ShowError(string? error)
    {
        ErrorText.Text = error ?? "";
        ErrorText.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
    }
}
