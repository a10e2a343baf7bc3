/*
 * Holds the bindable state of one tab: its page, whether it is the home tab, and whether and how
 * it closes. It raises PropertyChanged for the title and for the status glyph, brush and tooltip.
 * Only SetStatus changes those last three from outside.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;

namespace Torvono.Views;

/// <summary>
/// The command is always executable and never signals a change in that, so bound controls stay
/// enabled.
/// </summary>
public sealed class RelayCommand(Action execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute();
}

public sealed class SessionTab : INotifyPropertyChanged
{
    private string _title;
    private string _glyph = "\uE977";
    private Brush _glyphBrush = Palette.Secondary;
    private string _toolTip = "";

    public SessionTab(string title, UIElement page, bool pinned = false, Action? onClose = null)
    {
        _title = title;
        Page = page;
        IsHome = pinned;
        // Without a close action the tab reports that it cannot close, and CloseCommand runs an
        // empty action.
        CanClose = onClose != null;
        CloseCommand = new RelayCommand(onClose ?? (() => { }));
        _toolTip = title;
    }

    public UIElement Page { get; }
    public bool IsHome { get; }
    public bool IsNotHome => !IsHome;
    public bool CanClose { get; }
    public ICommand CloseCommand { get; }
    public string Title
    {
        get => _title;
        set { _title = value; Raise(); }
    }

    public string Glyph
    {
        get => _glyph;
        private set { _glyph = value; Raise(); }
    }
    public Brush GlyphBrush
    {
        get => _glyphBrush;
        private set { _glyphBrush = value; Raise(); }
    }
    public string ToolTipText
    {
        get => _toolTip;
        private set { _toolTip = value; Raise(); }
    }
    public void SetStatus(string glyph, Brush brush, string label)
    {
        Glyph = glyph;
        GlyphBrush = brush;
        // The tooltip joins the title as it is at this call with the status label.
        ToolTipText = Title + " — " + label;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises a notification
    /// for its own property.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}
