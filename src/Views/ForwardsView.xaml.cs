/*
 * Lists the port-forwarding rules from the repository as ForwardItem rows, each paired with its
 * host and the state of its runner in ForwardManager. Any change to the repository's rule or host
 * collections rebuilds the whole list, while the manager's Changed event only refreshes the state
 * of rows that already exist. Buttons, double-clicks and keys all lead to Toggle, Edit or
 * ConfirmDelete.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torvono.Services;

namespace Torvono.Views;

public partial class ForwardsView : UserControl
{
    private readonly HostRepository _repo;
    private readonly ForwardManager _manager;
    private readonly System.Collections.ObjectModel.ObservableCollection<ForwardItem> _items = new();

    public ForwardsView(HostRepository repo, ForwardManager manager)
    {
        InitializeComponent();
        _repo = repo;
        _manager = manager;
        List.ItemsSource = _items;

        repo.Forwards.CollectionChanged += (_, _) => Rebuild();
        repo.Hosts.CollectionChanged += (_, _) => Rebuild();
        // BeginInvoke queues RefreshStates on this view's dispatcher, so rows are updated on the
        // UI thread whichever thread raises Changed.
        manager.Changed += () => Dispatcher.BeginInvoke(RefreshStates);
        Rebuild();
    }

    /// <summary>
    /// Reads the row's ForwardItem from the DataContext of the element that raised the event. Gives
    /// null if sender is not a FrameworkElement or its context is something else.
    /// </summary>
    private static ForwardItem? ItemOf(object sender) => (sender as FrameworkElement)?.DataContext as ForwardItem;

    private void Rebuild()
    {
        _items.Clear();
        foreach (var rule in _repo.Forwards)
        {
            // The rows are recreated rather than patched. FindHost may give no host, and Toggle
            // then does nothing for that row.
            var item = new ForwardItem(rule, _repo.FindHost(rule.HostId));
            item.Update(_manager.Runner(rule.Id));
            _items.Add(item);
        }

        // New rules need an SSH host because the editor is only offered SSH hosts.
        var hasSsh = _repo.Hosts.Any(h => h.Protocol == Models.HostProtocol.Ssh);
        NewButton.IsEnabled = hasSsh;
        NewButton.ToolTip = hasSsh ? "New rule" : "Add an SSH host first";

        EmptyHost.Children.Clear();
        if (_items.Count == 0)
        {
            EmptyHost.Children.Add(new EmptyState(
                "\uE8AB",
                "No forwarding rules",
                _repo.Hosts.Count == 0 ? "Add a host first, then create a rule." : "Create a rule, then start it with the play button."));
        }
        EmptyHost.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        List.Visibility = _items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshStates()
    {
        foreach (var item in _items)
        {
            item.Update(_manager.Runner(item.Rule.Id));
        }
    }

    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Skips double-clicks that are outside a list row or that land on a button, so
        // double-clicking a row's own button doesn't toggle it a second time.
        if (e.OriginalSource is not DependencyObject source
            || ItemsControl.ContainerFromElement(List, source) is not ListBoxItem
            || List.SelectedItem is not ForwardItem item || source is System.Windows.Controls.Primitives.ButtonBase)
        {
            return;
        }
        Toggle(item);
    }

    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        if (List.SelectedItem is not ForwardItem item)
        {
            return;
        }
        if (e.Key == Key.Delete)
        {
            // The task is discarded here because the confirmation is awaited inside ConfirmDelete.
            _ = ConfirmDelete(item);
        }
        else if (e.Key == Key.Enter)
        {
            Toggle(item);
        }
        else if (e.Key == Key.F2 && !item.IsActive)
        {
            Edit(item.Rule);
        }
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            Toggle(item);
        }
    }

    private void Toggle(ForwardItem item)
    {
        var host = item.Host;
        if (host == null)
        {
            return;
        }

        if (item.IsActive)
        {
            _manager.Stop(item.Rule.Id);
        }
        else
        {
            _manager.Start(item.Rule, host);
        }
    }

    private void New_Click(object sender, RoutedEventArgs e) => Edit(null);

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item && !item.IsActive)
        {
            Edit(item.Rule);
        }
    }

    private void Edit(Models.ForwardRule? rule)
    {
        var window = new ForwardEditorWindow(rule, _repo.Hosts.Where(h => h.Protocol == Models.HostProtocol.Ssh))
        {
            Owner = Window.GetWindow(this),
        };
        // The rule is saved only when the dialog returns true and produced a Result; cancelling
        // leaves the repository untouched.
        if (window.ShowDialog() == true && window.Result is { } result)
        {
            _repo.UpsertForward(result);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            _ = ConfirmDelete(item);
        }
    }

    private async Task ConfirmDelete(ForwardItem item)
    {
        var sure = await Dialogs.ConfirmDestructive(
            "Delete rule",
            $"Delete \"{item.Title}\"?" + (item.IsActive ? " Its tunnel will be stopped." : ""),
            "Delete");
        if (!sure)
        {
            return;
        }
        // The manager forgets this rule's id before the rule is removed from the repository.
        _manager.Forget(item.Rule.Id);
        _repo.RemoveForward(item.Rule);
    }
}
