/*
 * Lets the user edit a port forwarding rule by working on a clone of it, or on a fresh ForwardRule
 * when none is given. The constructor fills the controls from that draft and selects the matching
 * host and kind. Kind changes go through UpdateKind, which relabels the fields and hides the ones
 * that don't apply. Save_Click checks the inputs and writes them into the draft, then exposes it
 * as Result and sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Torvono.Models;
using Torvono.Services;

namespace Torvono;

/// <summary>
/// Dialog for one port forward: rule and port directions.
/// </summary>
public partial class ForwardEditorWindow
{
    private readonly ForwardRule _draft;

    /// <summary>
    /// Rule when saved.
    /// </summary>
    public ForwardRule Result { get; private set; }

    /// <summary>
    /// Prepare dialog with a clone of the rule; empty start for a new rule.
    /// </summary>
    public ForwardEditorWindow(ForwardRule rule, IEnumerable<Host> sshHosts)
    {
        InitializeComponent();
        // A null rule means a new one, so a default ForwardRule supplies the values shown below.
        _draft = rule?.Clone() ?? new ForwardRule();

        Heading.Text = rule == null ? "New forwarding rule" : "Edit forwarding rule";
        Title = Heading.Text;
        Bar.Title = Heading.Text;

        var hosts = sshHosts.ToList();
        HostBox.ItemsSource = hosts;
        // Picks the host whose Id matches the draft, such as for an edited rule. Otherwise it
        // falls back to the first host, or to null when the list is empty.
        HostBox.SelectedItem = hosts.FirstOrDefault(h => h.Id == _draft.HostId)
                               ?? hosts.FirstOrDefault();

        LabelBox.Text = _draft.Label;
        BindBox.Text = _draft.BindPort.ToString();
        DestHostBox.Text = _draft.DestHost;
        DestPortBox.Text = _draft.DestPort.ToString();
        // Each KindBox item carries a ForwardKind name in its Tag, and CurrentKind depends on that
        // Tag parsing as an enum name.
        foreach (System.Windows.Controls.ComboBoxItem item in KindBox.Items)
        {
            if ((string)item.Tag == _draft.Kind.ToString())
            {
                KindBox.SelectedItem = item;
            }
        }

        // The initial selection was set while _loading was true, so KindBox_Changed ignored it.
        // UpdateKind is therefore called once here to apply the starting kind.
        _loading = false;
        UpdateKind();
    }

    /// <summary>
    /// Starts true because field initializers run before the constructor body, which mutes
    /// selection events raised during setup.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Throws if no item is selected or its Tag is not a ForwardKind name.
    /// </summary>
    private ForwardKind CurrentKind =>
        Enum.Parse<ForwardKind>((string)((System.Windows.Controls.ComboBoxItem)KindBox.SelectedItem).Tag);

    private void KindBox_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        UpdateKind();
    }

    /// <summary>
    /// Adjust the editor for the selected direction.
    /// </summary>
    private void UpdateKind()
    {
        var kind = CurrentKind;
        // Dynamic (SOCKS) forwards have no fixed destination, so both destination panels are
        // hidden.
        var dynamic = kind == ForwardKind.Dynamic;
        // For Remote the bound port lives on the server and the destination is reached from this
        // PC, so the labels swap sides.
        BindLabel.Text = kind == ForwardKind.Remote ? "Remote port" : "Local port";
        DestHostLabel.Text = kind == ForwardKind.Remote
            ? "Local destination host" : "Destination host";
        DestHostPanel.Visibility = dynamic ? Visibility.Collapsed : Visibility.Visible;
        DestPortPanel.Visibility = dynamic ? Visibility.Collapsed : Visibility.Visible;
        Preview.Text = kind switch
        {
            ForwardKind.Local =>
                "Programs on this PC that connect to localhost:<local port> reach the destination as seen from the server.",
            ForwardKind.Remote =>
                "Programs on the server that connect to its <remote port> reach the destination as seen from this PC.",
            _ =>
                "Point a browser or app at SOCKS5 localhost:<local port> to send its traffic through the server.",
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Commit the rule when valid.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var kind = CurrentKind;
        string error = null;

        // Checks run in order and stop at the first failure, so only one message shows. For
        // example, with a host chosen and bind text "70000", the second check reports the port
        // range.
        if (HostBox.SelectedItem is not Host)
        {
            error = "Choose a host.";
        }
        else if (!int.TryParse(BindBox.Text.Trim(), out var bind) || Validation.Port(bind) != null)
        {
            error = "Ports must be between 1 and 65535.";
        }
        else if (kind != ForwardKind.Dynamic
                 && (!int.TryParse(DestPortBox.Text.Trim(), out var destPort)
                     || Validation.Port(destPort) != null))
        {
            error = "Ports must be between 1 and 65535.";
        }
        else if (kind != ForwardKind.Dynamic && Validation.Hostname(DestHostBox.Text) != null)
        {
            error = "Enter a valid destination host.";
        }

        // A passing save clears and hides any earlier message.
        Error.Text = error ?? "";
        Error.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        if (error != null)
        {
            return;
        }

        _draft.Label = LabelBox.Text.Trim();
        _draft.HostId = ((Host)HostBox.SelectedItem).Id;
        _draft.Kind = kind;
        // int.Parse cannot fail here, because the same trimmed texts already passed TryParse.
        _draft.BindPort = int.Parse(BindBox.Text.Trim());
        // For Dynamic, DestHost and DestPort keep whatever values the draft already had.
        if (kind != ForwardKind.Dynamic)
        {
            _draft.DestHost = DestHostBox.Text.Trim();
            _draft.DestPort = int.Parse(DestPortBox.Text.Trim());
        }
        Result = _draft;
        // In a window shown with ShowDialog, setting DialogResult closes it and returns true to
        // the caller.
        DialogResult = true;
    }
}
