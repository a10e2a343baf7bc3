// A stand-in for the WPF-UI control library (Wpf.Ui); see Fluent.cs.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

/// <summary>A text box that shows its placeholder text while it is empty.</summary>
public sealed class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox),
            new PropertyMetadata("", (d, e) => ((TextBox)d)._placeholder.Text = (string)e.NewValue));

    private readonly Placeholder _placeholder;

    public TextBox() => _placeholder = new Placeholder(this, () => Text.Length == 0);

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        _placeholder.InvalidateVisual();
    }
}

/// <summary>
/// A password box that shows its placeholder text while it is empty. WPF's password box is sealed,
/// so this one holds it and passes keyboard focus on to it.
/// </summary>
public sealed class PasswordBox : Border
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(PasswordBox),
            new PropertyMetadata("", (d, e) => ((PasswordBox)d)._placeholder.Text = (string)e.NewValue));

    private readonly System.Windows.Controls.PasswordBox _box = new();
    private readonly Placeholder _placeholder;

    public PasswordBox()
    {
        Child = _box;
        // Focusable so that Focus() works on it; no tab stop, so Tab goes straight to the inner box.
        Focusable = true;
        KeyboardNavigation.SetIsTabStop(this, false);
        _placeholder = new Placeholder(_box, () => _box.Password.Length == 0);
        _box.PasswordChanged += (_, _) => _placeholder.InvalidateVisual();
    }

    public string Password
    {
        get => _box.Password;
        set => _box.Password = value;
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this) _box.Focus();
    }
}
