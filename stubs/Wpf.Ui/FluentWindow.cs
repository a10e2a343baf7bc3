// A stand-in for the WPF-UI control library (Wpf.Ui); see Fluent.cs.
using System.Windows;
using System.Windows.Shell;

namespace Wpf.Ui.Controls;

/// <summary>
/// A window in the Fluent look: the application background with light text, and optionally no
/// system title bar, so that a <see cref="TitleBar"/> in the content draws it instead.
/// </summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
        DependencyProperty.Register(nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
            new PropertyMetadata(false, (d, _) => ((FluentWindow)d).ApplyChrome()));

    public FluentWindow()
    {
        // The app's resources name the background, so every window follows one theme.
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        Foreground = Fluent.Text;
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        ApplyChrome();
    }

    private void ApplyChrome()
    {
        if (!ExtendsContentIntoTitleBar)
        {
            ClearValue(WindowChrome.WindowChromeProperty);
            ClearValue(BorderThicknessProperty);
            return;
        }
        // No caption height: the title bar drags the window itself, so buttons placed over it stay
        // clickable. The edges still resize.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false,
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
        });
        // A maximized window without a system frame reaches past the screen by the frame's width,
        // so the content is kept in by that much.
        BorderThickness = WindowState == WindowState.Maximized
            ? SystemParameters.WindowResizeBorderThickness
            : new Thickness(0);
    }
}
