/*
 * Shows the repository's shared log collection newest first, filtered by level and by a search
 * text, with an empty state and copy and clear actions. The constructor takes over the
 * collection's default view, and each filter change or change to the log refreshes that view and
 * then Update, which sets the empty state and the buttons.
 */
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Torvono.Models;
using Torvono.Services;

namespace Torvono.Views;

/// <summary>The structured log, filtered, searchable, and clearable.</summary>
public partial class LogsView : UserControl
{
    private readonly HostRepository _repo;
    private readonly ICollectionView _view;

    public LogsView(HostRepository repo)
    {
        InitializeComponent();
        _repo = repo;
        // The default view is shared by every binding to this same collection, so the sorting and
        // filter set below apply to all of them.
        _view = CollectionViewSource.GetDefaultView(repo.Logs);
        _view.GroupDescriptions.Clear();
        _view.SortDescriptions.Clear();
        _view.SortDescriptions.Add(new SortDescription(nameof(LogEntry.Date), ListSortDirection.Descending));
        _view.Filter = Matches;
        List.ItemsSource = _view;
        repo.Logs.CollectionChanged += (_, _) => Update();
        Update();
    }

    private bool Matches(object o)
    {
        if (o is not LogEntry entry) return false;
        // Index 1 in the level box keeps only errors; any other index keeps every level.
        if (LevelBox?.SelectedIndex == 1 && entry.Level != LogLevel.Error) return false;
        var text = SearchBox?.Text.Trim() ?? "";
        // An empty search matches everything; otherwise the text may appear, ignoring case, in
        // either the message or the host.
        return text.Length == 0
            || entry.Message.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.Host.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    private void Update()
    {
        // This counts only entries that pass the filter, while hasAnything counts the whole log,
        // so "No matching entries" shows when a filter hides everything.
        var any = _view.Cast<object>().Any();
        var hasAnything = _repo.Logs.Count > 0;
        EmptyState.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        EmptyText.Text = hasAnything ? "No matching entries" : "No activity yet";
        EmptyHint.Visibility = hasAnything ? Visibility.Collapsed : Visibility.Visible;
        ClearButton.IsEnabled = hasAnything;
        CopyButton.IsEnabled = any;
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes can fire while the XAML loads, before the constructor has set the
        // view.
        if (_view == null) return;
        _view.Refresh();
        Update();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        _view?.Refresh();
        Update();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var sb = new StringBuilder();
        // This copies one tab-separated line per entry in the view's order, so only the filtered
        // entries, newest first.
        foreach (var entry in _view.Cast<LogEntry>())
            sb.AppendLine($"{entry.When}\t{entry.Level.ToString().ToUpperInvariant()}\t{entry.Host}\t{entry.Message}");
        try { Clipboard.SetText(sb.ToString()); } catch (System.Runtime.InteropServices.COMException) { }
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Destructive, so it is confirmed.
        var box = new Wpf.Ui.Controls.MessageBox
        {
            Title = "Clear the log",
            Content = "Remove every entry from the log?",
            PrimaryButtonText = "Clear",
            CloseButtonText = "Cancel",
        };
        // The log is cleared only when the Clear button is chosen.
        if (await box.ShowDialogAsync() == Wpf.Ui.Controls.MessageBoxResult.Primary)
            _repo.ClearLog();
    }
}
