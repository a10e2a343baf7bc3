// A stand-in for the WPF-UI control library (Wpf.Ui); see Fluent.cs.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

/// <summary>
/// The title bar of a <see cref="FluentWindow"/> that extends its content into the title bar: icon,
/// title, minimize, maximize and close buttons; dragging moves the window and a double click
/// maximizes or restores it.
/// </summary>
public sealed class TitleBar : Border
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(""));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(FrameworkElement), typeof(TitleBar));

    public static readonly DependencyProperty ShowMinimizeProperty =
        DependencyProperty.Register(nameof(ShowMinimize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowMaximizeProperty =
        DependencyProperty.Register(nameof(ShowMaximize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    private const string MaximizeGlyph = "\uE922", RestoreGlyph = "\uE923";

    private readonly Button _maximize;
    private Window? _window;

    public TitleBar()
    {
        Height = 32;
        // A transparent fill makes the whole bar take the mouse, so it can be dragged anywhere.
        Background = System.Windows.Media.Brushes.Transparent;

        var close = CaptionButton("\uE8BB", "Close", () => _window?.Close());
        _maximize = CaptionButton(MaximizeGlyph, "Maximize", ToggleMaximize);
        var minimize = CaptionButton("\uE921", "Minimize", () =>
        {
            if (_window != null) _window.WindowState = WindowState.Minimized;
        });
        var visible = new BooleanToVisibilityConverter();
        _maximize.SetBinding(VisibilityProperty, new Binding(nameof(ShowMaximize)) { Source = this, Converter = visible });
        minimize.SetBinding(VisibilityProperty, new Binding(nameof(ShowMinimize)) { Source = this, Converter = visible });

        var icon = new ContentPresenter { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Icon)) { Source = this });
        var title = new System.Windows.Controls.TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding(nameof(Title)) { Source = this });

        var row = new DockPanel();
        foreach (var button in new[] { close, _maximize, minimize })
        {
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
        }
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(title);
        Child = row;

        Loaded += (_, _) =>
        {
            if (_window != null) return;
            _window = Window.GetWindow(this);
            if (_window == null) return;
            _window.StateChanged += (_, _) => ShowState();
            ShowState();
        };
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public FrameworkElement? Icon
    {
        get => (FrameworkElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public bool ShowMinimize
    {
        get => (bool)GetValue(ShowMinimizeProperty);
        set => SetValue(ShowMinimizeProperty, value);
    }

    public bool ShowMaximize
    {
        get => (bool)GetValue(ShowMaximizeProperty);
        set => SetValue(ShowMaximizeProperty, value);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // The caption buttons handle their own clicks, so only the bar's free area gets here.
        if (_window == null) return;
        e.Handled = true;
        if (e.ClickCount == 2)
        {
            if (ShowMaximize) ToggleMaximize();
        }
        else
        {
            _window.DragMove();
        }
    }

    private void ToggleMaximize()
    {
        if (_window == null) return;
        _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void ShowState()
    {
        var maximized = _window?.WindowState == WindowState.Maximized;
        ((System.Windows.Controls.TextBlock)_maximize.Content).Text = maximized ? RestoreGlyph : MaximizeGlyph;
        System.Windows.Automation.AutomationProperties.SetName(_maximize, maximized ? "Restore" : "Maximize");
    }

    private static Button CaptionButton(string glyph, string name, Action click)
    {
        var button = new Button
        {
            Appearance = ControlAppearance.Transparent,
            Width = 46,
            Padding = new Thickness(0),
            Focusable = false,
            Content = new System.Windows.Controls.TextBlock { Text = glyph, FontFamily = Fluent.IconFont, FontSize = 10 },
        };
        System.Windows.Automation.AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }
}
