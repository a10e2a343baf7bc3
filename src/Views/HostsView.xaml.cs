/*
 * Shows the saved hosts as a sorted, filtered list with a side editor, and turns clicks, keys and
 * menus into ConnectRequested and HostDeleting events for its owner. A view over the repository's
 * Hosts collection is sorted by DisplayName and filtered by Matches, which combines the search
 * text with one group filter and one tag filter. After hosts change, UpdateFilterButtons drops
 * filters that no longer match anything, and UpdateEmptyState swaps the list for a placeholder
 * when nothing is visible. The editor panel's Saved and DeleteRequested events write back to the
 * repository, while _suppressSelection keeps selections made in code from reopening the editor.
 * Import and export go through HostTransfer, with passphrase prompts for encrypted files.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using Torvono.Models;
using Torvono.Services;

namespace Torvono.Views;

public partial class HostsView : UserControl
{
    /// <summary>
    /// Its Hosts collection is the source of the view; Add, Update, Remove, Duplicate and Import
    /// change it and fire the CollectionChanged handler wired in the constructor.
    /// </summary>
    readonly HostRepository _repo;
    readonly ICredentialStore _credentials;
    /// <summary>
    /// Filtering happens only when Refresh is called on this view, which runs Matches again for
    /// every host.
    /// </summary>
    readonly ICollectionView _view;
    readonly HostEditorPanel _editor;
    /// <summary>
    /// Set to true around each selection change made in code, so HostList_SelectionChanged does not
    /// call OpenEditor for it.
    /// </summary>
    bool _suppressSelection;

    /// <summary>
    /// The flag is true only from Menu_Sftp; every other path passes false.
    /// </summary>
    public event Action<Host, bool /* sftp */>? ConnectRequested;
    /// <summary>
    /// Raised in DeleteHost before the host is removed, so handlers still find it in the
    /// repository.
    /// </summary>
    public event Action<Host>? HostDeleting;

    public HostsView(HostRepository repo, ICredentialStore credentials)
    {
        InitializeComponent();
        _repo = repo;
        _credentials = credentials;

        // The list binds to the view rather than the raw collection, so it shows hosts in
        // DisplayName order and only those that Matches accepts.
        _view = new CollectionViewSource { Source = repo.Hosts }.View;
        _view.SortDescriptions.Add(new SortDescription(nameof(Host.DisplayName), ListSortDirection.Ascending));
        _view.Filter = Matches;
        HostList.ItemsSource = _view;
        repo.Hosts.CollectionChanged += (_, _) => { UpdateFilterButtons(); UpdateEmptyState(); };

        // Groups are passed as a lambda so the editor reads repo.Groups when it needs them and
        // sees groups added after construction.
        _editor = new HostEditorPanel(credentials, () => repo.Groups);
        _editor.CloseRequested += CloseEditor;
        _editor.Saved += OnEditorSaved;
        _editor.DeleteRequested += OnEditorDelete;
        EditorHost.Content = _editor;

        LayoutPicker.Add("Cards");
        LayoutPicker.Add("List");
        LayoutPicker.Describe(0, "Cards");
        LayoutPicker.Describe(1, "List");
        LayoutPicker.SetIcons(Wpf.Ui.Controls.SymbolRegular.Grid24, Wpf.Ui.Controls.SymbolRegular.TextBulletList24);
        // Index 0 is the card layout, stored as "grid"; any stored value other than "list" starts
        // on cards.
        LayoutPicker.SelectedIndex = UiSettings.Current.HostsLayout == "list" ? 1 : 0;
        LayoutPicker.SelectionChanged += () =>
        {
            UiSettings.Current.HostsLayout = LayoutPicker.SelectedIndex == 1 ? "list" : "grid";
            UiSettings.Save();
            ApplyLayout();
        };
        // SelectedIndex is set before the handler is attached, so the first layout has to be
        // applied here explicitly.
        ApplyLayout();

        UpdateFilterButtons();
        UpdateEmptyState();
    }

    #region Search and filters

    /// <summary>
    /// Trimmed, so "  web " searches for "web" and text made only of spaces counts as no query.
    /// </summary>
    string Query => SearchBox.Text.Trim();
    /// <summary>
    /// An empty string means no filter; the menus set these to a group or tag name.
    /// </summary>
    string _groupFilter = "";
    string _tagFilter = "";

    /// <summary>
    /// All three tests must pass: the trimmed group equals the group filter ignoring case, the tags
    /// contain the tag filter, and the query is a culture-aware, case-insensitive substring of the
    /// label, host name, user name, group or any tag. For example, "prod" matches a host tagged
    /// "Production".
    /// </summary>
    bool Matches(object o)
    {
        if (o is not Host host) return false;
        // A group or tag matches in any case, as the menus list each name once whatever its case.
        if (_groupFilter.Length > 0 && !host.Group.Trim().Equals(_groupFilter, StringComparison.OrdinalIgnoreCase)) return false;
        if (_tagFilter.Length > 0 && !host.Tags.Contains(_tagFilter, StringComparer.OrdinalIgnoreCase)) return false;
        var q = Query;
        return q.Length == 0
            || new[] { host.Label, host.Hostname, host.Username, host.Group }.Any(f => f.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            || host.Tags.Any(t => t.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// A snapshot in the view's sorted, filtered order, so its count stays fixed while it is in
    /// use.
    /// </summary>
    List<Host> Shown => _view.Cast<Host>().ToList();
    /// <summary>
    /// Distinct keeps the first spelling met for each tag, so "Web" and "web" appear once.
    /// </summary>
    IEnumerable<string> AllTags => _repo.Hosts.SelectMany(h => h.Tags).Distinct(StringComparer.OrdinalIgnoreCase)
                                        .Order(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// The empty-state message depends on what the view shows, so it is rebuilt after each refresh.
    /// </summary>
    void Refresh() { _view.Refresh(); UpdateEmptyState(); }

    void UpdateFilterButtons()
    {
        // A filter naming a group or tag that no longer exists would hide every host with no menu
        // entry to undo it, so it falls back to showing all, and the list is filtered again.
        var filters = (_groupFilter, _tagFilter);
        if (_groupFilter.Length > 0 && !_repo.Groups.Contains(_groupFilter, StringComparer.OrdinalIgnoreCase)) _groupFilter = "";
        if (_tagFilter.Length > 0 && !AllTags.Contains(_tagFilter, StringComparer.OrdinalIgnoreCase)) _tagFilter = "";
        // The view is refiltered only when a filter was actually cleared, not on every collection
        // change.
        if (filters != (_groupFilter, _tagFilter)) _view.Refresh();
        // Each button shows its active filter's name, or its default caption when no filter is
        // set.
        GroupButton.Content = _groupFilter.Length == 0 ? "Group" : _groupFilter;
        TagButton.Content = _tagFilter.Length == 0 ? "Tags" : _tagFilter;
    }

    void UpdateEmptyState()
    {
        // Rebuilt each time: one message for no hosts at all, another when hosts exist but none
        // pass the filters. The placeholder and the list are never visible together.
        EmptyHost.Children.Clear();
        if (_repo.Hosts.Count == 0)
            EmptyHost.Children.Add(new EmptyState("\uE839", "No hosts yet",
                "Add your first SSH host with “New host”, or type ssh user@hostname in the box above to connect right away."));
        else if (!_view.Cast<object>().Any())
            EmptyHost.Children.Add(new EmptyState("\uE721", "No matching hosts", "Try a different search, group or tag."));
        EmptyHost.Visibility = EmptyHost.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        HostList.Visibility = EmptyHost.Children.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint uses the raw text, so a box holding only spaces hides the hint while the
        // trimmed Query still leaves the button disabled.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        QuickConnectButton.IsEnabled = Query.Length > 0;
        QuickError.Visibility = Visibility.Collapsed;
        // _view is only assigned after InitializeComponent, so the null check covers any
        // TextChanged raised before then.
        _view?.Refresh();
        UpdateEmptyState();
    }

    void SearchBox_Focus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        => SearchBorder.BorderBrush = SearchBox.IsKeyboardFocused ? Palette.Accent : new SolidColorBrush(Color.FromArgb(153, 58, 58, 60));

    void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Marked handled so the Enter key stops here once a connection has been attempted.
        if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; ConnectFromSearch(); }
    }

    void QuickConnect_Click(object sender, RoutedEventArgs e) => ConnectFromSearch();

    public void FocusSearch() { SearchBox.Focus(); SearchBox.SelectAll(); }

    /// <summary>Connects using whatever is in the search box: the only visible host,
    /// an exact host name, or a new address in one of the usual forms.</summary>
    void ConnectFromSearch()
    {
        QuickError.Visibility = Visibility.Collapsed;
        var text = Query;
        if (text.Length == 0) return;
        var shown = Shown;
        var exact = _repo.Hosts.FirstOrDefault(h => string.Equals(h.DisplayName, text, StringComparison.CurrentCultureIgnoreCase));
        if (exact != null) { ConnectRequested?.Invoke(exact, false); return; }
        if (shown.Count == 1 && !text.Contains('@') && !text.StartsWith("ssh ", StringComparison.Ordinal))
        { ConnectRequested?.Invoke(shown[0], false); return; }
        // Only a failed parse leaves a message below the box; a successful one has already raised
        // ConnectRequested.
        var error = QuickConnect(text);
        if (error != null) { QuickError.Text = error; QuickError.Visibility = Visibility.Visible; }
    }

    #endregion

    #region Quick Connect

    /// <summary>
    /// Returns the parser's error message, or null. Any host the parser returns is connected over
    /// SSH, and the current Windows user name goes to the parser along with the text.
    /// </summary>
    public string? QuickConnect(string text)
    {
        var (host, error) = Torvono.Services.QuickConnect.Parse(text, _repo.Hosts, Environment.UserName);
        if (host != null) ConnectRequested?.Invoke(host, false);
        return error;
    }

    #endregion

    void Play_Click(object sender, RoutedEventArgs e)
    {
        // Handled so the play button's click does not bubble on to the list.
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is Host host) ConnectRequested?.Invoke(host, false);
    }

    #region Layout

    /// <summary>
    /// A new panel template is built on each call: index 0 uses ResponsiveGrid with the card
    /// template and container style, any other index a StackPanel with rows.
    /// </summary>
    void ApplyLayout()
    {
        var grid = LayoutPicker.SelectedIndex == 0;
        HostList.ItemsPanel = new ItemsPanelTemplate(grid
            ? new FrameworkElementFactory(typeof(ResponsiveGrid))
            : new FrameworkElementFactory(typeof(StackPanel)));
        HostList.ItemTemplate = (DataTemplate)Resources[grid ? "CardTemplate" : "RowTemplate"];
        HostList.ItemContainerStyle = (Style)Resources[grid ? "CardContainer" : "RowContainer"];
    }

    #endregion

    #region Dropdown menus

    /// <summary>
    /// A "-" header adds a separator, and a null action gives a disabled entry. The menu opens at
    /// once, below the anchor.
    /// </summary>
    void ShowMenu(FrameworkElement anchor, params (string Header, Action? Run)[] items)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var (header, run) in items)
        {
            if (header == "-") menu.Items.Add(new Separator());
            else
            {
                var item = new MenuItem { Header = header, IsEnabled = run != null };
                if (run != null) item.Click += (_, _) => run();
                menu.Items.Add(item);
            }
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Built fresh on each click so it lists the current groups. The first entry clears the filter
    /// and each other entry sets it.
    /// </summary>
    void Group_Click(object sender, RoutedEventArgs e)
        => ShowMenu(GroupButton, new[] { ("All groups", (Action?)(() => { _groupFilter = ""; UpdateFilterButtons(); Refresh(); })) }
            .Concat(_repo.Groups.Select(g => (g, (Action?)(() => { _groupFilter = g; UpdateFilterButtons(); Refresh(); })))).ToArray());

    /// <summary>
    /// Same pattern as the group menu, listing the distinct tags from AllTags.
    /// </summary>
    void Tag_Click(object sender, RoutedEventArgs e)
        => ShowMenu(TagButton, new[] { ("All tags", (Action?)(() => { _tagFilter = ""; UpdateFilterButtons(); Refresh(); })) }
            .Concat(AllTags.Select(t => (t, (Action?)(() => { _tagFilter = t; UpdateFilterButtons(); Refresh(); })))).ToArray());

    #endregion

    #region Import and export

    /// <summary>
    /// "Export all" is disabled when there are no hosts. "Export shown" is disabled when nothing is
    /// shown or when everything is shown, since it would then match "Export all"; with 3 of 10
    /// visible it reads "Export 3 shown hosts…". The shown list is captured when the menu opens.
    /// </summary>
    void Transfer_Click(object sender, RoutedEventArgs e)
    {
        var shown = Shown;
        var total = _repo.Hosts.Count;
        ShowMenu(TransferButton,
            ("Import from file (.json, .rdp)…", (Action)ImportHosts),
            ("-", null),
            ("Export all hosts…", total == 0 ? null : (Action)(() => ExportHosts(_repo.Hosts.ToList()))),
            (shown.Count == total ? "Export shown hosts…" : $"Export {shown.Count} shown hosts…",
                shown.Count == 0 || shown.Count == total ? null : (Action)(() => ExportHosts(shown))));
    }

    Window? Owner => Window.GetWindow(this);

    /// <summary>
    /// Each selected file is imported on its own, so a failure in one file does not stop the rest.
    /// </summary>
    void ImportHosts()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Choose a Torvono host export (.json) or Remote Desktop files (.rdp)",
            Filter = "Torvono export or Remote Desktop file (*.json;*.rdp)|*.json;*.rdp|All files (*.*)|*.*",
            Multiselect = true,
        };
        if (dlg.ShowDialog(Owner) != true) return;
        var summary = new HostTransfer.Summary();
        foreach (var file in dlg.FileNames)
        {
            var name = Path.GetFileName(file);
            try
            {
                // The callback is called again with retry set after a wrong passphrase; a
                // cancelled file is skipped without adding anything to the summary.
                var loaded = HostTransfer.ParseFile(file, retry => AskImportPassphrase(name, retry));
                var result = _repo.Import(loaded.Bundle, secrets: loaded.Secrets);
                summary.AddedHosts += result.AddedHosts;
                summary.AddedForwards += result.AddedForwards;
                summary.RestoredPasswords += result.RestoredPasswords;
                summary.RestoredKeys += result.RestoredKeys;
                summary.Duplicates.AddRange(result.Duplicates);
                summary.Invalid.AddRange(result.Invalid);
                summary.Warnings.AddRange(result.Warnings);
                // A file's own warnings are reported only if it added at least one host.
                if (result.AddedHosts > 0) summary.Warnings.AddRange(loaded.Warnings);
                _repo.Log(LogLevel.Info, "Import", $"{name}: {result.AddedHosts} hosts, {result.AddedForwards} forwards");
            }
            catch (HostTransfer.CancelledException) { }
            catch (Exception ex) when (ex is HostTransfer.TransferException or IOException or UnauthorizedAccessException)
            {
                // Only these exception types are recorded as invalid files; any other exception
                // propagates out of the import.
                summary.Invalid.Add(name + " (" + ex.Message + ")");
            }
        }
        UpdateFilterButtons();
        UpdateEmptyState();
        // When nothing was added, nothing was a duplicate and something failed, only the failures
        // are shown; for example, two unreadable files give a "Cannot import hosts" message
        // listing both.
        if (summary.AddedHosts == 0 && summary.Duplicates.Count == 0 && summary.Invalid.Count > 0)
            Dialogs.Info("Cannot import hosts", string.Join("\n", summary.Invalid));
        else Dialogs.Info("Hosts imported", summary.Text);
    }

    /// <summary>
    /// Returns the entered passphrase, or null when the prompt is closed without confirming; the
    /// wording changes after a wrong attempt.
    /// </summary>
    string? AskImportPassphrase(string fileName, bool retry)
    {
        var dlg = new PasswordPromptWindow(retry ? "Wrong passphrase" : "Passphrase for " + fileName,
            retry ? "Try again." : "This export is encrypted. Enter the passphrase that was chosen when it was exported.",
            "", secret: true) { Owner = Owner };
        return dlg.ShowDialog() == true ? dlg.Value : null;
    }

    /// <summary>Asks for a passphrase and its confirmation; null when the export is cancelled.</summary>
    string? ChooseExportPassphrase()
    {
        var first = AskSecret("Choose a passphrase for this export",
            "It protects the saved passwords and keys in the file. You need it to import the file, and it cannot be recovered.");
        if (first == null) return null;
        // The 8-character minimum is checked before the second prompt, so a short passphrase ends
        // the export early.
        if (first.Length < 8) { Dialogs.Info("Passphrase too short", "Use at least 8 characters."); return null; }
        var second = AskSecret("Repeat the passphrase", "Type the same passphrase again.");
        if (second == null) return null;
        // An ordinal comparison; any difference cancels the whole export, not just the prompt.
        if (first != second) { Dialogs.Info("Passphrases do not match", "The file was not exported."); return null; }
        return first;
    }

    /// <summary>
    /// Steps run in order: a confirmation dialog with the secrets checkbox, the file choice, then
    /// the passphrase only if secrets are included. Because no file is written until the passphrase
    /// is confirmed, cancelling at any step writes nothing.
    /// </summary>
    async Task ExportHosts(List<Host> hosts)
    {
        if (hosts.Count == 0) return;
        var include = new CheckBox
        {
            Content = "Include passwords and private keys (encrypted with a passphrase)",
            Margin = new Thickness(0, 12, 0, 0),
        };
        var confirm = new Wpf.Ui.Controls.MessageBox
        {
            Title = "Export hosts",
            Content = new StackPanel { Children =
            {
                new System.Windows.Controls.TextBlock { Text = "Passwords and key files are left out unless you tick the box.", TextWrapping = TextWrapping.Wrap },
                include,
            } },
            PrimaryButtonText = "Choose file…",
            CloseButtonText = "Cancel",
        };
        if (await confirm.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary) return;
        // Read after the dialog closes so the final tick state is used.
        var withSecrets = include.IsChecked == true;
        var dlg = new SaveFileDialog
        {
            Title = "Export hosts",
            Filter = "Torvono export (*.json)|*.json",
            FileName = HostTransfer.SuggestedFileName(hosts),
        };
        if (dlg.ShowDialog(Owner) != true) return;
        try
        {
            if (withSecrets)
            {
                var passphrase = ChooseExportPassphrase();
                if (passphrase == null) return;
                var (contents, missing) = HostTransfer.ExportEncrypted(hosts, _repo.Forwards, passphrase, _credentials);
                File.WriteAllText(dlg.FileName, contents);
                // Hosts whose key file could not be read are reported after the file has already
                // been written.
                if (missing.Count > 0)
                    await Dialogs.Info("Some key files were not included",
                        "These hosts use a key file that could not be read: " + string.Join(", ", missing) + ".");
            }
            else File.WriteAllText(dlg.FileName, HostTransfer.Export(hosts, _repo.Forwards));
            // The log records the file name and host count, and notes whether credentials were
            // included.
            _repo.Log(LogLevel.Info, "Export", $"{Path.GetFileName(dlg.FileName)}: {hosts.Count} hosts{(withSecrets ? ", encrypted with credentials" : "")}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.Info("Cannot export hosts", ex.Message);
        }
    }

    #endregion

    #region Editor

    /// <summary>
    /// Null when nothing is selected or the selected item is not a Host.
    /// </summary>
    Host? Selected => HostList.SelectedItem as Host;

    void HostList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection) return;
        // Selecting a host opens it in the editor; clearing the selection does not close the
        // editor.
        if (Selected is { } host) OpenEditor(host);
    }

    /// <summary>
    /// Passing null loads an empty form for a new host. Widths 1 and 340 show the divider and the
    /// panel, and CloseEditor hides them with 0.
    /// </summary>
    void OpenEditor(Host? host)
    {
        _editor.Load(host);
        EditorDividerCol.Width = new GridLength(1);
        EditorCol.Width = new GridLength(340);
    }

    void CloseEditor()
    {
        EditorDividerCol.Width = new GridLength(0);
        EditorCol.Width = new GridLength(0);
        _suppressSelection = true;
        HostList.SelectedItem = null;
        _suppressSelection = false;
    }

    public void NewHost()
    {
        _suppressSelection = true;
        HostList.SelectedItem = null;
        _suppressSelection = false;
        OpenEditor(null);
    }

    /// <summary>
    /// Looks the host up by Id so the repository's own instance is selected, even when the caller
    /// holds a copy; an unknown Id does nothing. Selection is suppressed so the editor is loaded
    /// once, here.
    /// </summary>
    public void Edit(Host host)
    {
        var stored = _repo.FindHost(host.Id);
        if (stored == null) return;
        _suppressSelection = true;
        HostList.SelectedItem = stored;
        _suppressSelection = false;
        HostList.ScrollIntoView(stored);
        OpenEditor(stored);
    }

    void New_Click(object sender, RoutedEventArgs e) => NewHost();

    void OnEditorSaved(Host host, bool connect, bool wasNew)
    {
        // The editor doesn't show what a connection records, and one may have since it opened.
        if (!wasNew && _repo.FindHost(host.Id) is { } current)
            (host.LastConnectedAt, host.OsID, host.OsVersion) = (current.LastConnectedAt, current.OsID, current.OsVersion);
        // The stored instance is fetched again by Id so the list selects and connects the object
        // the repository holds.
        if (wasNew) _repo.Add(host); else _repo.Update(host);
        UpdateFilterButtons();
        var item = _repo.FindHost(host.Id);
        _suppressSelection = true;
        HostList.SelectedItem = item;
        _suppressSelection = false;
        if (item != null) HostList.ScrollIntoView(item);
        UpdateEmptyState();
        // Saving with the connect option raises ConnectRequested over SSH for the saved host.
        if (connect && item != null) ConnectRequested?.Invoke(item, false);
    }

    void OnEditorDelete(Host host)
    {
        // The editor closes even if the host is already gone from the repository.
        var item = _repo.FindHost(host.Id);
        if (item != null) DeleteHost(item);
        CloseEditor();
    }

    void DeleteHost(Host host)
    {
        HostDeleting?.Invoke(host);
        _repo.Remove(host);
        // Removing the last host of a group or tag can leave a filter with nothing to show, so the
        // buttons are checked again.
        UpdateFilterButtons();
        UpdateEmptyState();
    }

    void HostList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Connects only when the double-click lands on a list item and not inside a button, so
        // buttons in the templates keep their own click.
        if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(HostList, d) is ListBoxItem)
            if (Selected is { } host && FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(d) == null) ConnectRequested?.Invoke(host, false);
    }

    /// <summary>
    /// Climbs parent by parent, falling back to the logical parent of content elements, and returns
    /// the first T found or null at the root.
    /// </summary>
    static T? FindAncestor<T>(DependencyObject d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T t) return t;
            d = System.Windows.Media.VisualTreeHelper.GetParent(d) ?? ((d as FrameworkContentElement)?.Parent);
        }
        return null;
    }

    void HostList_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Selecting the item under the pointer also raises SelectionChanged, which opens the
        // editor. A click on empty space clears the selection, so ContextMenuOpening then cancels
        // the menu.
        if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(HostList, d) is ListBoxItem item) item.IsSelected = true;
        else HostList.SelectedItem = null;
    }

    void HostList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (Selected == null) { e.Handled = true; return; }
        // The SFTP entry is offered only for SSH hosts.
        SftpItem.Visibility = Selected.Protocol == HostProtocol.Ssh ? Visibility.Visible : Visibility.Collapsed;
    }

    void HostList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Delete asks for confirmation, Enter connects and F2 opens the editor for the selected
        // host.
        if (e.Key == System.Windows.Input.Key.Delete && Selected is { } host) ConfirmDelete(host);
        if (e.Key == System.Windows.Input.Key.Enter && Selected is { } connectable) ConnectRequested?.Invoke(connectable, false);
        if (e.Key == System.Windows.Input.Key.F2 && Selected is { } editable) OpenEditor(editable);
    }

    void Menu_Connect(object sender, RoutedEventArgs e) { if (Selected is { } host) ConnectRequested?.Invoke(host, false); }
    void Menu_Sftp(object sender, RoutedEventArgs e) { if (Selected is { } host) ConnectRequested?.Invoke(host, true); }
    void Menu_Edit(object sender, RoutedEventArgs e) { if (Selected is { } host) OpenEditor(host); }

    void Menu_Duplicate(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } host) return;
        var copy = _repo.Duplicate(host);
        // Edit selects the new copy, scrolls to it and opens it in the editor.
        Edit(copy);
    }

    void Menu_Export(object sender, RoutedEventArgs e)
    {
        if (Selected is { } host) ExportHosts(new List<Host> { host });
    }

    void Menu_Delete(object sender, RoutedEventArgs e) { if (Selected is { } host) ConfirmDelete(host); }

    /// <summary>
    /// Nothing is removed unless the destructive confirmation returns true; the editor is then
    /// closed as well.
    /// </summary>
    async Task ConfirmDelete(Host host)
    {
        var ok = await Dialogs.ConfirmDestructive($"Delete “{host.DisplayName}”?",
            "The host and its saved credentials in Windows Credential Manager will be removed.", "Delete");
        if (!ok) return;
        DeleteHost(host);
        CloseEditor();
    }

    #endregion

    /// <summary>
    /// Returns the entered text, or null when the prompt is cancelled; the prompt is owned by the
    /// window that contains this view.
    /// </summary>
    string? AskSecret(string heading, string detail)
    {
        var dlg = new PasswordPromptWindow(heading, detail, "", secret: true) { Owner = Owner };
        return dlg.ShowDialog() == true ? dlg.Value : null;
    }
}
