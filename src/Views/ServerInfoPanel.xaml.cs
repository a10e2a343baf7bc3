/*
 * Shows a host's details as a vertical list that Render rebuilds from scratch after each state
 * change. The public methods record connection, loading and result state, then call Render. Render
 * clears Stack, always emits a Connection section, adds Resources, Network and System sections
 * from the last received ServerInfo, and ends with one status message. The refresh button only
 * raises RefreshRequested; ShowLoading and ShowResult are what move the panel between loading and
 * loaded. Every header, row and usage block gets an automation name for screen readers.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Torvono.Models;
using Torvono.Services;

namespace Torvono.Views;

/// <summary>
/// Right-side panel for a connected host. Grouped sections of label/value
/// rows and usage bars; Refresh asks for the server details again.
/// </summary>
public partial class ServerInfoPanel : UserControl
{
    public event Action? RefreshRequested;

    /// <summary>
    /// These brushes are read from the palette once, when the type initializes.
    /// </summary>
    private static readonly Brush Primary = Palette.Primary;
    private static readonly Brush Secondary = Palette.Secondary;
    private static readonly Brush Track = Palette.Track;
    private static readonly Brush Normal = Palette.Accent;
    private static readonly Brush High = Palette.Orange;
    private static readonly Brush Critical = Palette.Red;

    private readonly Host _host;
    /// <summary>
    /// The last details received. They survive failed refreshes and disconnects, so the panel keeps
    /// showing them.
    /// </summary>
    private ServerInfo? _info;
    /// <summary>
    /// Error text from the latest result, shown below the sections. It is cleared when loading
    /// starts or the host disconnects.
    /// </summary>
    private string? _status;
    private bool _loading;
    private bool _connected;

    public ServerInfoPanel(Host host)
    {
        InitializeComponent();
        _host = host;
        Render();
    }

    public void SetConnected(bool connected)
    {
        _connected = connected;

        // Disconnecting ends any pending load and drops its error. _info is kept, so the old
        // details stay visible under the connect prompt.
        if (!connected)
        {
            _loading = false;
            _status = null;
        }
        Render();
    }

    public void ShowLoading()
    {
        _loading = true;
        _status = null;
        Render();
    }

    public void ShowResult(ServerInfoResult result)
    {
        _loading = false;

        // A result without Info keeps the earlier details, so a failed refresh shows its error
        // beside the last good data.
        if (result.Info != null)
            _info = result.Info;
        _status = result.Error;
        Render();
    }

    private void Render()
    {
        // Every render starts from an empty stack and builds new elements; nothing from the
        // previous render is reused.
        Stack.Children.Clear();

        // Connection passes withRefresh true, so its header and refresh button appear even when
        // every value is empty.
        Section("Connection", true,
            ("Host", _host.Hostname),
            ("Port", _host.Port.ToString()),
            ("User", _host.Username),
            ("Auth", _host.Auth switch { AuthMethod.PrivateKey => "Private key", AuthMethod.System => "System", _ => "Password" }),
            ("Status", _connected ? "Connected" : "Not connected"),
            ("Group", _host.Group),
            ("Tags", string.Join(", ", _host.Tags)));

        var info = _info;

        if (info != null)
        {
            // RAM, swap and disks share a section: all "how full is it"
            if (info.Memory != null || info.Swap != null || info.Disks.Count > 0)
            {
                var resources = new List<UIElement>();

                if (info.Memory is { } ram)
                    resources.Add(Usage("RAM", ram));
                if (info.Swap is { } swap)
                    resources.Add(Usage("Swap", swap));
                foreach (var disk in info.Disks)
                    resources.Add(Usage($"Disk {disk.Mount}", disk.Usage));
                Section("Resources", resources);
            }

            var network = new List<(string, string)>();

            if (info.ServerAddress.Length > 0)
                network.Add(("Server IP", info.ServerAddress));
            // Each interface adds a row labelled with its own name. When it has a network value, a
            // Subnet row follows it.
            foreach (var i in info.Interfaces)
            {
                network.Add((i.Name, i.Address));
                if (i.Network is { } net)
                    network.Add(("Subnet", net));
            }
            if (info.Gateway.Length > 0)
                network.Add(("Gateway", info.Gateway));
            if (info.Dns.Length > 0)
                network.Add(("DNS", info.Dns));
            if (info.YourAddress.Length > 0)
                network.Add(("Your IP", info.YourAddress));
            // The list is spread into an array for the params overload. That overload drops rows
            // whose value is empty, and the section disappears if none are left.
            Section("Network", false, [.. network]);

            Section("System", false,
                ("Hostname", info.Hostname),
                ("OS", info.Os),
                ("Kernel", info.Kernel),
                ("Arch", info.Arch),
                ("CPUs", info.Cpus),
                ("Load", info.Load),
                ("Uptime", info.Uptime));
        }

        string? message = null;

        // Only one message shows, in this order of priority: disconnected, then loading with no
        // details yet, then the last error. Loading while details already exist shows no message;
        // the disabled refresh button is the only sign.
        if (!_connected)
            message = "Connect to the host to load server details.";
        else if (_loading && _info == null)
            message = "Reading server details…";
        else if (_status != null)
            message = _status;
        if (message != null)
        {
            Stack.Children.Add(new TextBlock
            {
                Text = message,
                Foreground = Secondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 16, 0, 0)
            });
        }
    }

    /// <summary>
    /// A system section: heading, Refresh (while connected - refetching an
    /// offline host cannot work), then rows.
    /// </summary>
    private void Section(string title, bool withRefresh, params (string Label, string Value)[] rows)
        => Section(title, rows.Where(r => r.Value.Length > 0).Select(r => Row(r.Label, r.Value)).ToList(), withRefresh);

    /// <summary>
    /// Produces nothing when there are no rows and no refresh button, so sections whose values were
    /// all empty vanish entirely.
    /// </summary>
    private void Section(string title, List<UIElement> rows, bool withRefresh = false)
    {
        if (rows.Count == 0 && !withRefresh)
            return;

        // The first header gets no top gap, judged by whether Stack is still empty at this point.
        var header = new DockPanel
        {
            Margin = new Thickness(0, Stack.Children.Count == 0 ? 0 : 18, 0, 6)
        };

        if (withRefresh)
        {
            // Enablement is fixed from _connected and _loading when the button is built. It
            // changes only when a later Render rebuilds the button.
            var refresh = new Button
            {
                Content = "\uE72C",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Secondary,
                Padding = new Thickness(6, 2, 6, 2),
                Cursor = Cursors.Hand,
                ToolTip = "Refresh server details",
                IsEnabled = _connected && !_loading
            };

            AutomationProperties.SetName(refresh, "Refresh server details");
            refresh.Click += (_, _) => RefreshRequested?.Invoke();
            // Docked right and added before the title, so the title, as the last child, fills the
            // remaining width.
            DockPanel.SetDock(refresh, Dock.Right);
            header.Children.Add(refresh);
        }
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Primary
        });
        AutomationProperties.SetName(header, title);
        Stack.Children.Add(header);
        foreach (var row in rows)
            Stack.Children.Add(row);
    }

    /// <summary>
    /// Label/value pair, value right-aligned and selectable with a copy menu -
    /// interfaces, networks and addresses are the values people actually copy.
    /// </summary>
    private static UIElement Row(string label, string value)
    {
        var row = new Grid
        {
            Margin = new Thickness(0, 2, 0, 2)
        };

        // The label column is fixed at 72 units; the value takes the rest and wraps within it.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Secondary,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        });

        var text = new TextBlock
        {
            Text = value,
            Foreground = Primary,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            TextWrapping = TextWrapping.Wrap
        };

        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var copy = new MenuItem { Header = $"Copy {label}" };

        // The value is captured per row, so each menu copies exactly the text that row shows.
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText throws COMException when the clipboard cannot be opened, for
            // example while another process holds it. The copy then does nothing instead of
            // crashing.
            try { Clipboard.SetText(value); } catch (System.Runtime.InteropServices.COMException) { }
        };
        row.ContextMenu = new ContextMenu { Items = { copy } };
        // Screen readers hear the label and value together.
        AutomationProperties.SetName(row, $"{label}: {value}");
        return row;
    }

    /// <summary>
    /// Title, percentage, bar and used/total line - orange past 75%, red past
    /// 90%. The percentage text is what a screen reader announces; the bar is
    /// decoration plus color.
    /// </summary>
    private static UIElement Usage(string title, UsageStat usage)
    {
        // Thresholds are inclusive: 90 or more is Critical, 75 to 89 is High, and lower is Normal.
        // For example, 82 gives High.
        var brush = usage.Percent >= 90 ? Critical : usage.Percent >= 75 ? High : Normal;
        var box = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        var head = new DockPanel();

        head.Children.Add(new TextBlock
        {
            Text = $"{usage.Percent}%",
            Foreground = Primary,
            FontWeight = FontWeights.SemiBold
        });
        // The percentage is docked right first, so it sits at the far right edge.
        DockPanel.SetDock(head.Children[0], Dock.Right);

        // At High or Critical, a warning glyph in the same brush is docked right next, just left
        // of the percentage. It is Children[1] because only the percentage comes before it.
        if (usage.Percent >= 75)
        {
            head.Children.Add(new TextBlock
            {
                Text = "\uE7BA",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Foreground = brush,
                Margin = new Thickness(0, 2, 6, 0)
            });
            DockPanel.SetDock(head.Children[1], Dock.Right);
        }
        // The title is added last and fills the remaining space, trimmed with an ellipsis when a
        // long mount name does not fit.
        head.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Primary,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        box.Children.Add(head);
        // The bar is driven by Fraction scaled to 0–100, while the text above it shows Percent.
        box.Children.Add(new ProgressBar
        {
            Value = usage.Fraction * 100,
            Maximum = 100,
            Height = 6,
            Margin = new Thickness(0, 4, 0, 4),
            Foreground = brush,
            Background = Track,
            BorderThickness = new Thickness(0)
        });
        box.Children.Add(new TextBlock
        {
            Text = $"{UsageStat.Bytes(usage.Used)} used of {UsageStat.Bytes(usage.Total)}  ·  {UsageStat.Bytes(usage.Free)} free",
            Foreground = Secondary,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        // The automation name carries the percentage in words, so assistive technology does not
        // depend on the bar or its color.
        AutomationProperties.SetName(box, $"{title}: {usage.Percent} percent used");
        return box;
    }
}
