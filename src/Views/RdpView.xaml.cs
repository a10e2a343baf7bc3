/*
 * Hosts the Windows Remote Desktop ActiveX control inside a WPF view, connects it to one host, and
 * shows the session state in a badge, toolbar buttons and an overlay card. When the view loads,
 * Start creates the control in the WindowsFormsHost, attaches an event sink through a COM
 * connection point, and calls Connect. The sink's callbacks then drive SetState, which refreshes
 * the badge, the buttons and the card. Size changes and full-screen switches restart a 300 ms
 * timer, so ApplyResize sends one new desktop size once layout settles. Dispose detaches the sink,
 * disconnects an active session and releases the hosted control.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Threading;
using Torvono.Models;
using Torvono.Services.Rdp;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace Torvono.Views;

public partial class RdpView : UserControl, IDisposable
{
    private readonly Host _host;
    private readonly string _password;
    private System.Windows.Forms.AxHost? _ax;
    private object? _ocx;
    private RdpEventSink? _sink;
    private System.Runtime.InteropServices.ComTypes.IConnectionPoint? _connectionPoint;
    /// <summary>
    /// Cookie returned by Advise. Dispose calls Unadvise only when it is nonzero, so a sink that
    /// was never advised is skipped.
    /// </summary>
    private int _cookie;
    /// <summary>
    /// Debounce timer. Each size or full-screen event stops and restarts it, so only the last event
    /// within 300 ms leads to ApplyResize.
    /// </summary>
    private readonly DispatcherTimer _resizeTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Size last sent to the control, set by Connect and by a successful ApplyResize. ApplyResize
    /// skips the call when the new size matches.
    /// </summary>
    private int _lastWidth;
    private int _lastHeight;
    /// <summary>
    /// Counts failed resize calls in a row; only a successful resize resets it to zero.
    /// </summary>
    private int _resizeRetries;
    /// <summary>
    /// Set and cleared only by the control's full-screen events. It decides which size DesktopSize
    /// reports and what the card shows.
    /// </summary>
    private bool _fullScreen;

    public Host Host => _host;

    public bool IsActive { get; private set; }

    public SessionState State { get; private set; }

    public bool HasEnded => State is SessionState.Failed or SessionState.Closed;

    public string StateMessage { get; private set; } = "";

    public string Status => StateMessage;

    public event Action? StateChanged;
    public event Action? DisconnectRequested;
    public event Action<int>? SessionEnded;
    public event Action? LoggedIn;

    public RdpView(Host host, string password)
    {
        InitializeComponent();
        _host = host;
        _password = password;

        IconHost.Content = HostIcon.Create(host, 24);
        NameText.Text = host.DisplayName;
        AddressText.Text = $"{host.Hostname}:{host.Port} · Remote Desktop";
        SetState(SessionState.Idle);

        // The Tick handler stops the timer first, so each restart fires ApplyResize once rather
        // than every 300 ms.
        _resizeTimer.Tick += (_, _) => { _resizeTimer.Stop(); ApplyResize(); };
        // Loaded can fire more than once in WPF; Start's _started check keeps a second control
        // from being created.
        Loaded += (_, _) => Start();
    }

    private void Start()
    {
        if (_started || _disposed) return;
        _started = true;

        try
        {
            var clsid = RdpControl.FindClsid()
                        ?? throw new InvalidOperationException(
                            "The Windows Remote Desktop client (mstscax.dll) is not installed.");
            _ax = new RdpAxHost(clsid);
            ((System.ComponentModel.ISupportInitialize)_ax).BeginInit();
            Wfh.Child = _ax;
            ((System.ComponentModel.ISupportInitialize)_ax).EndInit();
            _ax.CreateControl();

            _ocx = _ax.GetOcx()
                   ?? throw new InvalidOperationException("The Remote Desktop control could not be created.");

            _sink = new RdpEventSink();
            _sink.Connecting += () => SetState(SessionState.Connecting, "Connecting to " + _host.Hostname + "…");
            _sink.Connected += () => SetState(SessionState.Connecting, "Connected. Signing in…");
            _sink.LoginComplete += () =>
            {
                SetState(SessionState.Connected);
                LoggedIn?.Invoke();
                _resizeTimer.Start();
            };
            _sink.EnterFullScreen += () => { _fullScreen = true; UpdateCard(); _resizeTimer.Stop(); _resizeTimer.Start(); };
            _sink.LeaveFullScreen += () => { _fullScreen = false; UpdateCard(); _resizeTimer.Stop(); _resizeTimer.Start(); };
            _sink.Disconnected += OnDisconnected;

            // The sink gets control events only after Advise on the IMsTscAxEvents connection
            // point. This happens before Connect so the events Connect raises reach the sink.
            var container = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)_ocx;
            var iid = typeof(IMsTscAxEvents).GUID;
            container.FindConnectionPoint(ref iid, out _connectionPoint);
            _connectionPoint.Advise(_sink, out _cookie);

            Connect();
        }
        catch (Exception ex)
        {
            // Reconnect starts the control again.
            _started = false;
            // Clearing _ocx makes Reconnect_Click call Start instead of Connect.
            Wfh.Child = null;
            _ax?.Dispose();
            _ax = null;
            _ocx = null;
            ShowEnded("Remote Desktop could not start: " + ex.Message);
        }
    }

    /// <summary>
    /// In full screen, returns the bounds of the monitor showing the control; otherwise, the host's
    /// size in device pixels. The width is rounded down to a multiple of 4 by &amp; ~3, and both
    /// sides are clamped to 200..8192. Example: 1001 DIPs at 150% gives 1501 px, which becomes
    /// 1500. If either side is under 200 (for instance, before layout), the size falls back to
    /// 1280x720.
    /// </summary>
    private (int Width, int Height) DesktopSize()
    {
        if (_fullScreen && _ax is not null)
        {
            var bounds = WinFormsScreen.FromHandle(_ax.Handle).Bounds;
            return (Math.Clamp(bounds.Width & ~3, 200, 8192), Math.Clamp(bounds.Height, 200, 8192));
        }

        var dpi = VisualTreeHelper.GetDpi(this);
        var width = (int)(Wfh.ActualWidth * dpi.DpiScaleX);
        var height = (int)(Wfh.ActualHeight * dpi.DpiScaleY);
        if (width < 200 || height < 200) { width = 1280; height = 720; }
        return (Math.Clamp(width & ~3, 200, 8192), Math.Clamp(height, 200, 8192));
    }

    private void Connect()
    {
        if (_ocx is null || _disposed) return;
        // Late binding through dynamic, so the properties and methods below are resolved on the
        // COM object at run time.
        dynamic ocx = _ocx;
        var (domain, user) = RdpControl.SplitUser(_host.Username);
        var (width, height) = DesktopSize();
        _lastWidth = width;
        _lastHeight = height;

        ocx.Server = _host.Hostname;
        ocx.UserName = user;

        // The Domain property is left unset when the stored username carries no domain part.
        if (domain.Length > 0)
            ocx.Domain = domain;

        ocx.DesktopWidth = width;
        ocx.DesktopHeight = height;
        ocx.ColorDepth = 32;

        dynamic settings = ocx.AdvancedSettings9;
        settings.RDPPort = _host.Port;
        settings.SmartSizing = true;
        settings.EnableCredSspSupport = true;
        settings.AuthenticationLevel = 2;
        settings.EnableAutoReconnect = true;
        settings.RedirectClipboard = true;
        settings.ContainerHandledFullScreen = 0;

        // The password goes through the non-scriptable interface, and an empty password sets
        // nothing. A failing HRESULT becomes an exception, which Start's catch or Reconnect_Click
        // turns into the ended card.
        if (_password.Length > 0)
            Marshal.ThrowExceptionForHR(((IMsTscNonScriptable)ocx).put_ClearTextPassword(_password));

        // Scale factors are sent only when the host's scale is not 100. The values are boxed as
        // uint because put_Property takes a ref object.
        if (_host.RdpScale != 100)
        {
            var extendedSettings = (IMsRdpExtendedSettings)ocx;
            object scale = (uint)_host.RdpScale;
            Marshal.ThrowExceptionForHR(extendedSettings.put_Property("DesktopScaleFactor", ref scale));
            object device = 100u;
            Marshal.ThrowExceptionForHR(extendedSettings.put_Property("DeviceScaleFactor", ref device));
        }

        // IsActive is set before the connection starts, so host size changes from now on restart
        // the resize timer.
        IsActive = true;
        SetState(SessionState.Connecting, "Connecting to " + _host.Hostname + "…");
        ocx.Connect();
    }

    private void OnDisconnected(int reason)
    {
        IsActive = false;
        var description = RdpControl.DescribeDisconnect(reason);

        // Only the generic "Disconnected (code" text is replaced, by the control's own description
        // for this reason and its extended reason. Line breaks collapse to single spaces, and text
        // over 240 characters is cut with an ellipsis. A COMException keeps the generic text.
        if (description.StartsWith("Disconnected (code"))
        {
            try
            {
                dynamic ocx = _ocx!;
                string extended = ocx.GetErrorDescription((uint)reason, (uint)ocx.ExtendedDisconnectReason);
                extended = string.Join(' ', extended.Split(['\r', '\n'],
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                if (extended.Length > 0)
                    description = extended.Length > 240 ? extended[..240] + "…" : extended;
            }
            catch (COMException)
            {
            }
        }

        ShowEnded(description);
        SessionEnded?.Invoke(reason);
    }

    private void ShowEnded(string text) => SetState(SessionState.Closed, text);

    /// <summary>
    /// VerifyingHostKey is shown the same way as Connecting. Any state not listed, such as Idle,
    /// shows "Not started".
    /// </summary>
    private void SetState(SessionState state, string message = "")
    {
        State = state;
        StateMessage = message;

        var (text, glyph, brush) = state switch
        {
            SessionState.Connected => ("Connected", "\uE73E", Palette.Green),
            SessionState.Failed => ("Failed", "\uE7BA", Palette.Red),
            SessionState.Closed => ("Disconnected", "\uE711", Palette.Secondary),
            SessionState.Connecting or SessionState.VerifyingHostKey => ("Connecting…", "\uE895", Palette.Orange),
            _ => ("Not started", "\uEA3A", Palette.Secondary)
        };
        BadgeText.Text = text;
        BadgeGlyph.Text = glyph;
        BadgeText.Foreground = BadgeGlyph.Foreground = brush;
        AutomationProperties.SetName(Badge, "Connection status: " + text);

        var connected = state == SessionState.Connected;
        // The session buttons appear only while Connected. Reconnect appears in every other state
        // except the connecting ones, so Idle, Failed and Closed all offer it.
        CtrlAltDelButton.Visibility = DisconnectButton.Visibility = FullScreenButton.Visibility = connected
            ? Visibility.Visible
            : Visibility.Collapsed;
        ReconnectButton.Visibility = !connected && state is not (SessionState.Connecting or SessionState.VerifyingHostKey)
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateCard();
        StateChanged?.Invoke();
    }

    private void UpdateCard()
    {
        var connecting = State is SessionState.Connecting or SessionState.VerifyingHostKey;
        var ended = State is SessionState.Failed or SessionState.Closed;

        // In full screen, the card replaces the tab's view of the desktop, and its button leaves
        // full screen through Reconnect_Click.
        if (_fullScreen && State == SessionState.Connected)
        {
            ShowCard(false, "\uE7F4", "The desktop is open in a separate window.", "Bring Back to Tab");
        }
        else if (connecting)
        {
            ShowCard(true, null, "Connecting…", null);
        }
        else if (ended)
        {
            ShowCard(false, "\uE7F4", StateMessage, "Reconnect");
        }
        else
        {
            // Idle falls through here, so the host shows with no card before the first connect.
            Card.Visibility = Visibility.Collapsed;
            Wfh.Visibility = Visibility.Visible;
        }
    }

    private void ShowCard(bool spinner, string? glyph, string text, string? button)
    {
        CardSpinner.Visibility = spinner ? Visibility.Visible : Visibility.Collapsed;
        CardGlyph.Visibility = glyph is null ? Visibility.Collapsed : Visibility.Visible;
        CardGlyph.Text = glyph ?? "";
        CardText.Text = text;
        CardButton.Visibility = button is null ? Visibility.Collapsed : Visibility.Visible;
        CardButton.Content = button ?? "";
        Card.Visibility = Visibility.Visible;
        // The host is Hidden rather than Collapsed behind the card, so it keeps its layout size.
        // In full screen it stays Visible.
        Wfh.Visibility = _fullScreen ? Visibility.Visible : Visibility.Hidden;
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e) => SetFullScreen(true);

    internal void SetFullScreen(bool on)
    {
        // Does nothing unless connected. _fullScreen is not changed here; it waits for the
        // control's full-screen events, and COM errors are ignored.
        if (_ocx is null || State != SessionState.Connected) return;
        try
        {
            dynamic ocx = _ocx;
            ocx.FullScreen = on;
        }
        catch (COMException)
        {
        }
    }

    internal (int Width, int Height) RequestedSize => (_lastWidth, _lastHeight);
    internal bool IsFullScreen => _fullScreen;
    internal string? LastResizeError { get; private set; }

    private void CtrlAltDel_Click(object sender, RoutedEventArgs e)
    {
        if (_ax is null || State != SessionState.Connected) return;
        // Focus moves to the session before RdpKeys.CtrlAltEnd runs.
        FocusSession();
        RdpKeys.CtrlAltEnd();
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e) => DisconnectRequested?.Invoke();

    private void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        // The card button shares this handler. While connected in full screen it reads "Bring Back
        // to Tab" and only leaves full screen.
        if (_fullScreen && State == SessionState.Connected)
        {
            SetFullScreen(false);
            return;
        }

        try
        {
            // A control that could not start is created again; a started one only connects.
            if (_ocx is null) Start(); else Connect();
        }
        catch (Exception ex)
        {
            ShowEnded("Could not reconnect: " + ex.Message);
        }
    }

    private void Wfh_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Size changes before Connect or after a disconnect are ignored.
        if (!IsActive || _disposed) return;
        _resizeTimer.Stop();
        _resizeTimer.Start();
    }

    private void ApplyResize()
    {
        if (!IsActive || _ocx is null || _disposed) return;
        var (width, height) = DesktopSize();
        if (width == _lastWidth && height == _lastHeight) return;

        try
        {
            dynamic ocx = _ocx;
            // Sends the new size in pixels, then three zeros, the host's scale, and 100 for the
            // device scale, the same pair Connect sets.
            ocx.UpdateSessionDisplaySettings((uint)width, (uint)height, 0u, 0u, 0u, (uint)_host.RdpScale, 100u);
            _lastWidth = width;
            _lastHeight = height;
            _resizeRetries = 0;
        }
        catch (COMException ex)
        {
            // On failure the message is kept in LastResizeError and the timer is restarted, up to
            // 10 retries. Because only success resets the counter, once 10 failures pile up a
            // failure no longer schedules a retry.
            LastResizeError = ex.Message;
            if (++_resizeRetries <= 10)
                _resizeTimer.Start();
        }
    }

    public void FocusSession()
    {
        if (_disposed || _ax is null) return;
        // The WPF host is focused before the WinForms control inside it.
        Wfh.Focus();
        _ax.Focus();
    }

    public void Dispose()
    {
        // Safe to call twice; later calls return at once.
        if (_disposed) return;
        _disposed = true;
        _resizeTimer.Stop();

        // COM errors during unadvise or disconnect are swallowed, so the control and host are
        // still disposed.
        try
        {
            if (_connectionPoint is not null && _cookie != 0)
                _connectionPoint.Unadvise(_cookie);
            if (_ocx is not null && IsActive)
            {
                dynamic ocx = _ocx;
                ocx.Disconnect();
            }
        }
        catch (COMException)
        {
        }

        IsActive = false;
        _ax?.Dispose();
        Wfh.Dispose();
    }

    /// <summary>
    /// AxHost is abstract, so this minimal subclass is needed to create a control from a CLSID
    /// string.
    /// </summary>
    private sealed class RdpAxHost(string clsid) : System.Windows.Forms.AxHost(clsid);
}
