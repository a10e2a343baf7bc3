/*
 * Runs the application's main window, with a pinned Hosts tab, whose sidebar switches between six
 * section views, followed by one closable tab per open session. Connect routes SSH and SFTP hosts
 * to OpenTerminal and Remote Desktop hosts to OpenRdp. Each of those builds a view, wires its
 * events and hands it to AddTab, which puts the page into the Pages panel. CloseTab reverses this
 * and disposes the page. Licence and update changes are queued on the dispatcher into
 * ApplyLicense, which shows either the licence gate or the app. Keyboard shortcuts and menu items
 * both go through RunShortcut, while port forwards live in a ForwardManager for the life of the
 * window, apart from any tab.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Torvono.Licensing;
using Torvono.Models;
using Torvono.Services;
using Torvono.Services.Askpass;
using Torvono.Updates;
using Torvono.Views;
using Wpf.Ui.Controls;

namespace Torvono;

/// <summary>Main shell: session tabs with "Hosts" pinned in front.</summary>
public partial class MainWindow : FluentWindow, ITerminalTargets
{
    /// <summary>
    /// Shared store of hosts, forward rules, snippets and log entries, handed to most section
    /// views.
    /// </summary>
    readonly HostRepository _repo;
    readonly ICredentialStore _credentials;
    /// <summary>
    /// Assigned in BuildSections rather than directly in the constructor, hence the null-forgiving
    /// initializer; the new-host, search and edit paths rely on it.
    /// </summary>
    private HostsView _hostsView = null!;
    /// <summary>
    /// The pinned tab that selection falls back to whenever a session tab closes or the selection
    /// becomes empty.
    /// </summary>
    readonly SessionTab _hostsTab;
    /// <summary>
    /// Bound to TabStrip; apart from the hosts tab, each entry's Page is also a child of the Pages
    /// panel.
    /// </summary>
    readonly ObservableCollection<SessionTab> _tabs = new();
    readonly ForwardManager _forwards;
    readonly LicenseManager _license;
    readonly LicenseGateView _gate;
    readonly LicenseConfig _config;
    readonly UpdateService _updates;

    /// <summary>
    /// The declaration order must match the sidebar item order, because ShowSection casts a value
    /// straight to a sidebar index.
    /// </summary>
    enum Section { Hosts, Keychain, Forwards, Commands, HostKey, Logs }
    /// <summary>
    /// Maps each section to its element; Hosts maps to HostsPage, which already sits in the layout,
    /// and the rest are placed in SectionHost.
    /// </summary>
    readonly Dictionary<Section, UIElement> _sections = new();
    sealed record SidebarItem(string Title, SymbolRegular Symbol, Section Kind);

    /// <summary>
    /// Parameterless entry point that chains through a single credential store.
    /// </summary>
    public MainWindow() : this(new WindowsCredentialStore()) { }

    /// <summary>
    /// Builds the repository over the same credential store the window keeps, so both read the same
    /// saved secrets.
    /// </summary>
    MainWindow(ICredentialStore credentials)
        : this(new HostRepository(new HostStore(), credentials), credentials) { }

    public MainWindow(
        HostRepository repo,
        ICredentialStore? credentials = null,
        LicenseManager? license = null,
        UpdateService? updates = null)
    {
        _repo = repo;
        // Loaded first because the licence manager, the update service and the dialogs all take
        // this config.
        _config = LicenseConfig.Load();
        _license = license ?? new LicenseManager(_config, new WindowsSecretStore());
        _updates = updates ?? new UpdateService(_config, _license);
        // When this constructor is called without a store, a new one is created here, separate
        // from whatever the passed repository was built with.
        _credentials = credentials ?? new WindowsCredentialStore();
        // Must run before any named element such as HomePage, TabStrip or Root is touched below.
        InitializeComponent();
        PreviewKeyDown += OnWindowPreviewKeyDown;

        // Port forwards hold their own SSH sessions and stay up when the terminal
        // that opened them is closed — they go down only when deleted or the app exits.
        _forwards = new ForwardManager(
            _credentials,
            request => Dispatcher.InvokeAsync(() => AskUser(request)).Task,
            () => TerminalView.HelperExe,
            Log,
            AskTrust);

        // The hosts tab cannot be closed.
        _hostsTab = new SessionTab("Hosts", HomePage, pinned: true);
        // Added first so the hosts tab always sits at index 0 of the strip.
        _tabs.Add(_hostsTab);

        // Has to follow the creation of _forwards, because the forwards view is built with it.
        BuildSections();
        VersionText.Text = $"Version {AppVersion.Version}";
        TabStrip.ItemsSource = _tabs;
        TabStrip.Visibility = Visibility.Visible;
        // Selecting the tab raises TabStrip_SelectionChanged, which sets the visibility of every
        // page.
        TabStrip.SelectedItem = _hostsTab;

        // The gate starts hidden; ApplyLicense decides whether it is shown.
        _gate = new LicenseGateView(_license) { Visibility = Visibility.Collapsed };
        // Spans rows 2 to 5 with a z-index of 100, so it covers the content in those rows while it
        // is visible.
        System.Windows.Controls.Grid.SetRow(_gate, 2);
        System.Windows.Controls.Grid.SetRowSpan(_gate, 4);
        Panel.SetZIndex(_gate, 100);
        Root.Children.Add(_gate);

        // Both events are queued onto the dispatcher and lead to the same refresh, since the
        // update button depends on the licence state as well.
        _license.Changed += () => Dispatcher.BeginInvoke(ApplyLicense);
        _updates.Changed += () => Dispatcher.BeginInvoke(ApplyLicense);
        // Runs once straight away, so the window matches the current state before any Changed
        // event arrives.
        ApplyLicense();

        Loaded += (_, _) =>
        {
            // Both services start only after the window has loaded, so their first events find the
            // window already built.
            _license.Start();
            _updates.Start();
        };

        Closing += (_, _) =>
        {
            // Release the licence before closing the SSH sessions.
            _license.ReleaseOnQuit();
            // Forwards are stopped next, then each tab page that is disposable is disposed; the
            // tabs themselves stay in the list.
            _forwards.StopAll();
            foreach (var tab in _tabs)
                (tab.Page as IDisposable)?.Dispose();
        };
    }

    /// <summary>Shows or hides the controls the current licence state requires.</summary>
    void ApplyLicense()
    {
        // One flag drives the gate, the pages and the tab bar together, and also gates the trial
        // banner and the update button below.
        var allowed = _license.IsUsable;
        _gate.Visibility = allowed ? Visibility.Collapsed : Visibility.Visible;
        Pages.Visibility = TabBar.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        LicenseButton.Visibility = _license.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        LicenseItem.IsEnabled = _license.IsEnabled;
        // The updates menu item needs both an enabled update service and a usable licence.
        UpdatesItem.IsEnabled = _updates.IsEnabled && allowed;

        // The trial banner shows the days left while the app is usable.
        var banner = allowed && TrialPolicy.ShowsBanner(_license.TrialDaysLeft);
        TrialBanner.Visibility = banner ? Visibility.Visible : Visibility.Collapsed;
        // The buy link and the trial dot share one visibility, set only by whether a purchase URL
        // exists.
        BuyLink.Visibility = TrialDot.Visibility = _license.BuyUrl == null
            ? Visibility.Collapsed : Visibility.Visible;
        // The days-left value is read only when the banner is shown.
        if (banner) TrialText.Text = TrialPolicy.BannerText(_license.TrialDaysLeft!.Value);

        // The update button appears only once an update is known and the
        // licence still allows the app. The label carries the version.
        var update = allowed && _updates.State == UpdateState.Available ? _updates.Available : null;
        UpdateButton.Visibility = update == null ? Visibility.Collapsed : Visibility.Visible;
        if (update != null) UpdateButton.Content = $"Update {update.Version} available";

        // Leaving the licence gate lands the keyboard in the open terminal.
        if (allowed && Pages.Visibility == Visibility.Visible
            && TabStrip.SelectedItem is SessionTab { Page: TerminalView terminal })
            Dispatcher.BeginInvoke(() => terminal.FocusTerminal(), DispatcherPriority.Input);
    }

    /// <summary>Opens the screen for entering or removing a licence.</summary>
    void License_Click(object sender, RoutedEventArgs e)
    {
        // Modal and owned by this window; any licence change comes back through the Changed event,
        // not through a dialog result.
        var window = new LicenseWindow(_license, _updates, _config) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>Opens the purchase page, when the licence provides one.</summary>
    void Buy_Click(object sender, RoutedEventArgs e)
    {
        var url = _license.BuyUrl;
        // A null URL means there is no purchase page, so nothing is launched.
        if (url == null) return;
        try
        {
            // The shell opens the URL with the default handler; if no handler can be started, the
            // Win32Exception is swallowed and nothing happens.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Opens the modal update window; the menu's update item routes here too.
    /// </summary>
    void Update_Click(object sender, RoutedEventArgs e)
    {
        var window = new UpdateWindow(_updates, _config) { Owner = this };
        window.ShowDialog();
    }

    void BuildSections()
    {
        _hostsView = new HostsView(_repo, _credentials);
        _hostsView.ConnectRequested += (h, sftp) => Connect(h, sftp);
        // Before a host is deleted, each of its forward rules is forgotten by the manager; the
        // matching rules are copied to a list before the loop.
        _hostsView.HostDeleting += host =>
        {
            foreach (var rule in _repo.Forwards.Where(r => r.HostId == host.Id).ToList())
                _forwards.Forget(rule.Id);
        };
        HostsPage.Children.Add(_hostsView);
        // Hosts is skipped in the loop below because HostsPage is already part of the layout.
        _sections[Section.Hosts] = HostsPage;
        _sections[Section.Keychain] = new KeychainView(_repo, _credentials);
        _sections[Section.Forwards] = new ForwardsView(_repo, _forwards);
        _sections[Section.Commands] = new SnippetsView(_repo, this);
        _sections[Section.HostKey] = new KnownHostsView();
        _sections[Section.Logs] = new LogsView(_repo);
        foreach (var (kind, view) in _sections)
        {
            if (kind == Section.Hosts) continue;
            view.Visibility = Visibility.Collapsed;
            SectionHost.Children.Add(view);
        }

        Sidebar.ItemsSource = new[]
        {
            new SidebarItem("Hosts", SymbolRegular.Globe24, Section.Hosts),
            new SidebarItem("Keychain", SymbolRegular.Key20, Section.Keychain),
            new SidebarItem("Port Forwarding", SymbolRegular.ArrowSwap24, Section.Forwards),
            new SidebarItem("Command", SymbolRegular.CodeBlock24, Section.Commands),
            new SidebarItem("Host Key", SymbolRegular.ShieldKeyhole24, Section.HostKey),
            new SidebarItem("Logs", SymbolRegular.ClipboardBulletListLtr24, Section.Logs)
        };
        // Selecting index 0 raises Sidebar_SelectionChanged, which leaves only the Hosts section
        // visible.
        Sidebar.SelectedIndex = 0;
    }

    void Sidebar_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An empty selection leaves every section as it is.
        if (Sidebar.SelectedItem is not SidebarItem item) return;
        // Every section, Hosts included, is collapsed except the chosen one.
        foreach (var (kind, view) in _sections)
            view.Visibility = kind == item.Kind ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowSection(Section section)
    {
        TabStrip.SelectedItem = _hostsTab;
        // For example, Section.Commands has the value 3, which selects the fourth sidebar item,
        // "Command".
        Sidebar.SelectedIndex = (int)section;
    }

    /// <summary>
    /// Entries are queued onto the dispatcher before they reach the repository, so callers off the
    /// UI thread, such as the forward manager, can log too.
    /// </summary>
    void Log(LogLevel level, string host, string message) =>
        Dispatcher.BeginInvoke(() => _repo.Log(level, host, message));

    /// <summary>
    /// Asks the user to confirm a trust decision; true when the accept
    /// button was pressed.
    /// </summary>
    Task<bool> AskTrust(string title, string text, string accept)
    {
        // InvokeAsync with an async lambda yields an operation whose result is a task; Unwrap
        // flattens this into a Task<bool> that completes only when the dialog closes.
        return Dispatcher.InvokeAsync(async () =>
        {
            var box = new Wpf.Ui.Controls.MessageBox
            {
                Title = title,
                Content = text,
                PrimaryButtonText = accept,
                CloseButtonText = "Cancel",
            };
            // Any result other than the accept button, Cancel included, yields false.
            return await box.ShowDialogAsync() == Wpf.Ui.Controls.MessageBoxResult.Primary;
        }).Task.Unwrap();
    }

    /// <summary>Answers an askpass request from the port-forward helper.</summary>
    PromptReply AskUser(PromptRequest request) => PasswordPromptWindow.Ask(this, request);

    /// <summary>Open terminals, labelled by host — the list Send To picks from.</summary>
    public IReadOnlyList<(string Name, TerminalView View)> Terminals =>
        _tabs.Where(t => t.Page is TerminalView)
             .Select(t => (t.Title, (TerminalView)t.Page))
             .ToList();

    /// <summary>
    /// A view that belongs to no tab is ignored.
    /// </summary>
    public void Activate(TerminalView view)
    {
        var tab = _tabs.FirstOrDefault(t => t.Page == view);
        if (tab != null) TabStrip.SelectedItem = tab;
    }

    void TabStrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An empty selection, for instance after the selected tab is removed, is redirected to the
        // hosts tab.
        if (TabStrip.SelectedItem is not SessionTab tab)
        {
            TabStrip.SelectedItem = _hostsTab;
            return;
        }
        foreach (var t in _tabs)
            t.Page.Visibility = t == tab ? Visibility.Visible : Visibility.Collapsed;
        // Keyboard focus is queued at Input priority so it lands after the page has been made
        // visible.
        if (tab.Page is TerminalView terminal)
            Dispatcher.BeginInvoke(() => terminal.FocusTerminal(), DispatcherPriority.Input);
        else if (tab.Page is RdpView rdp)
            Dispatcher.BeginInvoke(() => rdp.FocusSession(), DispatcherPriority.Input);
    }

    internal void OpenTerminal(Host host, bool sftp = false)
    {
        // The same view type serves both shells and SFTP; only the session kind differs.
        var view = new TerminalView(host, _credentials, sftp ? SessionKind.Sftp : SessionKind.Shell)
        {
            Log = Log,
            Snippets = _repo.Snippets,
        };
        // Stays null until AddTab returns, so a close request raised before then is ignored.
        SessionTab? tab = null;
        view.EditHostRequested += () =>
        {
            ShowSection(Section.Hosts);
            var stored = _repo.FindHost(host.Id);
            if (stored != null) _hostsView.Edit(stored);
        };
        view.CloseRequested += () => { if (tab != null) CloseTab(tab); };
        view.OpenCommandsRequested += ShowCommands;
        view.ShortcutPressed += RunShortcut;
        // The connection time is stored in UTC and written only if it differs from the saved
        // value.
        view.ConnectedToHost += () => RememberHost(host.Id,
            h => h.LastConnectedAt = DateTime.UtcNow);
        view.InfoLoaded += info => RememberHost(host.Id, h =>
        {
            h.OsID = info.OsId;
            h.OsVersion = info.OsPretty;
        });
        // SFTP tabs get an "SFTP " prefix; shell tabs use the host's display name.
        tab = AddTab(host, view, sftp ? "SFTP " + host.DisplayName : null);
        // The local function captures view and tab; it runs once right away and again on every
        // state change.
        void ShowState()
        {
            // Any state not listed falls to the default arm and is shown as connecting.
            var (icon, color, text) = view.State switch
            {
                SessionState.Connected => ("\uE73E", Palette.Green, "Connected"),
                SessionState.Failed => ("\uE7BA", Palette.Red, "Failed"),
                SessionState.Closed => ("\uE711", Palette.Secondary, "Disconnected"),
                SessionState.Idle => ("\uEA3A", Palette.Secondary, "Not started"),
                SessionState.VerifyingHostKey => ("\uE895", Palette.Orange, "Verifying host key…"),
                _ => ("\uE895", Palette.Orange, "Connecting…"),
            };
            tab.SetStatus(icon, color, text);
        }
        view.StateChanged += ShowState;
        ShowState();
    }

    /// <summary>
    /// Applies a change to a copy of the stored host and saves the copy only
    /// when the OS details or the last connection time differ.
    /// </summary>
    void RememberHost(Guid id, Action<Host> change)
    {
        // The host is re-read by id rather than taken from the captured object, so later edits
        // made in Hosts are kept.
        var host = _repo.FindHost(id);
        if (host == null) return;
        // The change goes onto a clone, so the stored host stays untouched unless the comparison
        // below finds a difference.
        var changed = host.Clone();
        change(changed);
        // For example, server info that reports the same OS id and version as already saved writes
        // nothing.
        if (changed.OsID == host.OsID && changed.OsVersion == host.OsVersion
            && changed.LastConnectedAt == host.LastConnectedAt) return;
        _repo.Update(changed);
    }

    /// <summary>
    /// Switches to the Commands section first, then tells the snippets view which mode to show.
    /// </summary>
    void ShowCommands(bool library)
    {
        ShowSection(Section.Commands);
        ((SnippetsView)_sections[Section.Commands]).ShowLibrary(library);
    }

    internal void OpenRdp(Host host, string password)
    {
        var view = new RdpView(host, password);
        // The attempt is logged before the view is placed in a tab.
        Log(LogLevel.Info, host.DisplayName, $"Connecting to {host.Hostname}:{host.Port} (Remote Desktop)");
        view.LoggedIn += () => Log(LogLevel.Info, host.DisplayName, "Signed in (Remote Desktop)");
        // End reasons 1, 2 and 3 are logged at Info level, any other at Warning, with the view's
        // status text.
        view.SessionEnded += reason =>
            Log(reason is 1 or 2 or 3 ? LogLevel.Info : LogLevel.Warning,
                host.DisplayName, $"Remote Desktop ended: {view.Status}");
        // The tab exists before DisconnectRequested is subscribed, so that handler always has a
        // tab to close.
        var tab = AddTab(host, view);
        view.DisconnectRequested += () => CloseTab(tab);
        void ShowState()
        {
            var (icon, color, text) = view.State switch
            {
                SessionState.Connected => ("\uE7F4", Palette.Green, "Connected"),
                SessionState.Failed => ("\uE7F4", Palette.Red, "Failed"),
                SessionState.Idle or SessionState.Closed => ("\uE7F4", Palette.Secondary, "Disconnected"),
                _ => ("\uE7F4", Palette.Orange, "Connecting…"),
            };
            // Each status text gets a Remote Desktop suffix to set these tabs apart from terminal
            // tabs.
            tab.SetStatus(icon, color, text + " · Remote Desktop");
        }
        view.StateChanged += ShowState;
        ShowState();
    }

    /// <summary>
    /// The page starts collapsed; selecting the new tab then makes it the only visible page.
    /// </summary>
    SessionTab AddTab(Host host, UIElement view, string? title = null)
    {
        view.Visibility = Visibility.Collapsed;
        Pages.Children.Add(view);
        SessionTab? tab = null;
        // The variable is declared before construction so the close callback can refer to the tab
        // it belongs to.
        tab = new SessionTab(title ?? host.DisplayName, view, onClose: () => CloseTab(tab!));
        _tabs.Add(tab);
        TabStrip.SelectedItem = tab;
        return tab;
    }

    void CloseTab(SessionTab tab)
    {
        // A tab no longer in the list is ignored, so a second close request neither removes nor
        // disposes the tab again.
        if (_tabs.IndexOf(tab) < 0) return;
        // The selection moves to the hosts tab before removal, so removing the tab never leaves
        // the strip with no selection.
        if (TabStrip.SelectedItem == tab)
            TabStrip.SelectedItem = _hostsTab;
        _tabs.Remove(tab);
        Pages.Children.Remove(tab.Page);
        (tab.Page as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Any combo not listed here does nothing.
    /// </summary>
    void RunShortcut(string combo)
    {
        switch (combo)
        {
            case "ctrl+shift+n":
                ShowSection(Section.Hosts);
                _hostsView.NewHost();
                break;
            case "ctrl+shift+w":
                // Only closable tabs qualify, so the pinned hosts tab is never closed this way.
                if (TabStrip.SelectedItem is SessionTab { CanClose: true } active)
                    active.CloseCommand.Execute(null);
                break;
            case "ctrl+shift+f":
                ShowSection(Section.Hosts);
                _hostsView.FocusSearch();
                break;
            case "ctrl+1":
                TabStrip.SelectedItem = _hostsTab;
                break;
            case "ctrl+tab":
                CycleTab(1);
                break;
            case "ctrl+shift+tab":
                CycleTab(-1);
                break;
        }
    }

    void CycleTab(int step)
    {
        // The cycle covers the hosts tab plus every closable tab; for example, with 3 tabs, i = 0
        // and step −1, the index is (0 − 1 + 3) % 3 = 2, the last tab.
        var all = _tabs.Where(t => t == _hostsTab || t.CanClose).ToList();
        var i = all.IndexOf((SessionTab)TabStrip.SelectedItem);
        // When the current tab is not in the list, the count starts from index 0.
        TabStrip.SelectedItem = all[((i < 0 ? 0 : i) + step + all.Count) % all.Count];
    }

    void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When Alt is involved, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        string? combo = null;
        // The Ctrl+Shift combos are checked before the Ctrl-only ones; Shift is not excluded for
        // the digit 1, so Ctrl+Shift+1 also counts as ctrl+1.
        if (ctrl && shift && key == Key.N) combo = "ctrl+shift+n";
        else if (ctrl && shift && key == Key.W) combo = "ctrl+shift+w";
        else if (ctrl && shift && key == Key.F) combo = "ctrl+shift+f";
        else if (ctrl && key == Key.D1) combo = "ctrl+1";
        else if (ctrl && key == Key.Tab) combo = shift ? "ctrl+shift+tab" : "ctrl+tab";
        if (combo == null) return;
        // Preview events tunnel from the window down, so marking the event handled keeps a
        // recognised shortcut from reaching the focused terminal.
        e.Handled = true;
        RunShortcut(combo);
    }

    // File / View / Window / Help menus. The shortcuts are the existing
    // ones, routed through RunShortcut so menu and keyboard agree.

    TerminalView? CurrentTerminal =>
        (TabStrip.SelectedItem as SessionTab)?.Page as TerminalView;

    void MenuNewHost_Click(object sender, RoutedEventArgs e) => RunShortcut("ctrl+shift+n");
    void MenuCloseTab_Click(object sender, RoutedEventArgs e) => RunShortcut("ctrl+shift+w");
    void MenuExit_Click(object sender, RoutedEventArgs e) => Close();
    void MenuHosts_Click(object sender, RoutedEventArgs e) => RunShortcut("ctrl+1");
    void MenuFind_Click(object sender, RoutedEventArgs e) => RunShortcut("ctrl+shift+f");
    void MenuNextTab_Click(object sender, RoutedEventArgs e) => RunShortcut("ctrl+tab");
    void MenuPrevTab_Click(object sender, RoutedEventArgs e) => RunShortcut("ctrl+shift+tab");

    /// <summary>Fresh state and headers each time the Panels menu opens.</summary>
    void PanelsMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The headers are rebuilt each time the menu opens, so each one names the action that
        // toggles the current setting.
        var settings = UiSettings.Current;
        var terminal = CurrentTerminal != null;
        ThemeItem.Header = settings.TerminalDark
            ? "Use White Terminal Background" : "Use Black Terminal Background";
        CommandItem.Header = settings.SnippetsOpen
            ? "Hide Command Panel" : "Show Command Panel";
        InfoItem.Header = settings.InspectorOpen ? "Hide Server Details" : "Show Server Details";
        // The theme, command panel and server details items act on a terminal, so they are
        // disabled when the selected tab is not one.
        ThemeItem.IsEnabled = CommandItem.IsEnabled = InfoItem.IsEnabled = terminal;
        SuggestItem.IsChecked = settings.SuggestCommands;
    }

    /// <summary>
    /// With no terminal selected, each of these three handlers does nothing.
    /// </summary>
    void MenuTheme_Click(object sender, RoutedEventArgs e) => CurrentTerminal?.ToggleTheme();
    void MenuCommand_Click(object sender, RoutedEventArgs e) => CurrentTerminal?.ToggleCommands();
    void MenuInfo_Click(object sender, RoutedEventArgs e) => CurrentTerminal?.ToggleInfo();

    void MenuSuggest_Click(object sender, RoutedEventArgs e)
    {
        // The checked state is written to the shared settings and saved immediately.
        UiSettings.Current.SuggestCommands = SuggestItem.IsChecked;
        UiSettings.Save();
    }

    /// <summary>
    /// The history is cleared only after the user confirms the destructive dialog.
    /// </summary>
    async void MenuClearHistory_Click(object sender, RoutedEventArgs e)
    {
        if (await Dialogs.ConfirmDestructive("Clear command history?",
            "Remembered commands used for suggestions will be deleted from this PC.", "Clear"))
            CommandHistory.Shared.Clear();
    }

    /// <summary>
    /// Reuses the update button's handler, so the menu and the button open the same window.
    /// </summary>
    void MenuUpdates_Click(object sender, RoutedEventArgs e) => Update_Click(sender, e);

    /// <summary>Name, maker and version.</summary>
    void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        // The About content is built in code, with a hyperlink whose navigation is handled by
        // Website_Navigate.
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("cylenia.app"))
        { NavigateUri = new System.Uri("https://cylenia.app") };
        link.RequestNavigate += Website_Navigate;
        var text = new System.Windows.Controls.TextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        text.Inlines.Add(new System.Windows.Documents.Run("Remote Access for Every Machine\nby Cylenia "));
        text.Inlines.Add(link);

        var content = new System.Windows.Controls.StackPanel();
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"Version {AppVersion.Version}",
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8),
        });
        content.Children.Add(text);

        // The dialog task is discarded, so this handler returns without waiting for the dialog to
        // close.
        _ = new Wpf.Ui.Controls.MessageBox
        {
            Title = "About Torvono",
            Content = content,
            CloseButtonText = "OK",
        }.ShowDialogAsync();
    }

    /// <summary>Opens external links in the default browser.</summary>
    void Website_Navigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Marked handled so the hyperlink does not try to navigate on its own, after which the URI
        // is passed to the shell.
        e.Handled = true;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Same path as Ctrl+Shift+N: opens Hosts and starts a new host.
    /// </summary>
    void New_Click(object sender, RoutedEventArgs e) => RunShortcut("ctrl+shift+n");

    /// <summary>
    /// Opens a connection. A Remote Desktop host switches to its open session
    /// when there is one; without a username it sends the user to Hosts to
    /// fill it in, otherwise the saved password is used or asked for.
    /// </summary>
    void Connect(Host host, bool sftp = false)
    {
        // Every protocol other than Remote Desktop opens a terminal tab, passing the SFTP flag
        // through.
        if (host.Protocol != HostProtocol.Rdp)
        {
            OpenTerminal(host, sftp);
            return;
        }
        // Only a session that has not ended counts; when the earlier one has ended, a new tab is
        // opened.
        var existing = _tabs.FirstOrDefault(t =>
            t.Page is RdpView r && !r.HasEnded && r.Host.Id == host.Id);
        if (existing != null)
        {
            TabStrip.SelectedItem = existing;
            return;
        }
        // A username made only of whitespace counts as missing.
        if (host.Username.Trim().Length == 0)
        {
            ShowSection(Section.Hosts);
            var stored = _repo.FindHost(host.Id);
            if (stored != null) _hostsView.Edit(stored);
            Dialogs.Info("Add a username",
                $"“{host.DisplayName}” has no username yet. Enter one, save, then connect.");
            return;
        }
        // When a saved password exists, it is used without prompting.
        var saved = _credentials.Get(host.Id, CredentialKind.Password);
        if (saved != null)
        {
            OpenRdp(host, saved);
            return;
        }
        var prompt = PasswordPromptWindow.ForRdp(host);
        prompt.Owner = this;
        // Cancelling the prompt, or closing it without a value, opens no session.
        if (prompt.ShowDialog() != true || prompt.Value is not { } pw) return;
        // An empty password is never stored, but it is still used to connect.
        if (prompt.Remember && pw.Length > 0)
            _credentials.Set(host.Id, CredentialKind.Password, pw);
        OpenRdp(host, pw);
    }
}
