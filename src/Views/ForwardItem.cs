/*
 * Turns a forwarding rule and its optional host into display properties for one bound list row.
 * Update copies the state, active flag and failure message from a ForwardRunner, or resets them
 * when the runner is null. It then raises PropertyChanged for the derived properties so bindings
 * refresh. The caller must call Update whenever the runner changes, because nothing here watches
 * the runner.
 */
using System.ComponentModel;
using System.Windows.Media;
using Wpf.Ui.Controls;
using Torvono.Models;
using Torvono.Services;

namespace Torvono.Views;

/// <summary>A forward rule bound to its runner — drives one row in the forwards list.</summary>
public sealed class ForwardItem : INotifyPropertyChanged {
    public ForwardRule Rule { get; }
    public Host? Host { get; }
    private ForwardState _state;
    private string _message = "";
    public bool IsActive { get; private set; }

    public ForwardItem(ForwardRule rule, Host? host) { Rule = rule; Host = host; }

    /// <summary>
    /// Falls back to the rule summary when the label is empty or only whitespace.
    /// </summary>
    public string Title => Rule.Label.Trim().Length > 0 ? Rule.Label : Rule.Summary;
    public string Detail => $"{Rule.KindTitle} · {Rule.Summary} via {Host?.DisplayName ?? "missing host"}";
    public string StateLabel => _state switch {
        ForwardState.Starting => "Connecting…", ForwardState.Running => "Connected",
        ForwardState.Failed => "Failed", _ => "Not started"
    };
    public string StateGlyph => _state switch {
        ForwardState.Starting => "\uE895", ForwardState.Running => "\uE73E",
        ForwardState.Failed => "\uE7BA", _ => "\uEA3A"
    };
    public Brush StateBrush => _state switch {
        ForwardState.Starting => Palette.Orange, ForwardState.Running => Palette.Green,
        ForwardState.Failed => Palette.Red, _ => Palette.Secondary
    };
    public string Message { get => _message; private set { _message = value; Raise(nameof(Message)); } }
    /// <summary>
    /// A row whose host is missing cannot be started or stopped.
    /// </summary>
    public bool CanToggle => Host != null;
    public bool CanEdit => !IsActive;   // a running tunnel keeps its options until it stops
    public string ToggleTip => IsActive ? "Stop forward" : "Start forward";
    public SymbolRegular ToggleSymbol => IsActive ? SymbolRegular.Stop24 : SymbolRegular.Play24;

    public void Update(ForwardRunner? runner) {
        // A null runner counts as stopped and inactive.
        IsActive = runner?.IsActive ?? false;
        _state = runner?.State ?? ForwardState.Stopped;
        // The runner's message is kept only in the Failed state and cleared otherwise.
        Message = runner?.State == ForwardState.Failed ? runner.Message : "";
        // Message raises its own change in its setter. These computed properties have no setters,
        // so their changes are raised here.
        foreach (var p in new[] { nameof(StateLabel), nameof(StateGlyph), nameof(StateBrush),
                                  nameof(CanEdit), nameof(ToggleTip), nameof(ToggleSymbol) })
            Raise(p);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
