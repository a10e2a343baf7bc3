/*
 * Hosts one terminal tab: a WebView2 page, served from the app's Assets folder under a virtual
 * host name, is bridged to an `ssh` or `sftp` process running under a pseudo-console. When the
 * control loads it sets up WebView2 and navigates to the page. The page's "ready" message records
 * the terminal size and starts the session: the host is validated, its host key is verified, an
 * askpass callback is registered and the process is started. Process output is collected under a
 * lock, flushed to the page on the dispatcher as base64, and kept as a short text tail that
 * explains a failed connect. Keystrokes return as page messages and are written to the process.
 * Each state change updates the badge and the overlay card, and only the Connected state enables
 * the command panel, the info panel and suggestions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Torvono.Models;
using Torvono.Services;
using Torvono.Services.Askpass;
using WpfControls = System.Windows.Controls;
using Validation = Torvono.Services.Validation;

namespace Torvono.Views;

/// <summary>
/// One terminal session: a WebView2 running the web terminal, wired to an `ssh` process under a
/// pseudo-console. Output and input stream as base64 / UTF-8 text.
/// </summary>
public partial class TerminalView : WpfControls.UserControl, IDisposable
{
    private readonly Host _host;
    private readonly ICredentialStore _credentials;
    private readonly ServerInfoPanel _info;
    private readonly CommandPanel _commands = new();

    /// <summary>
    /// Credentials already accepted this session, keyed by the prompt they answer. The server-info
    /// probe reuses them instead of asking again.
    /// </summary>
    private readonly Dictionary<CredentialKind, string> _sessionSecrets = new();
    /// <summary>
    /// Token registered with the shared askpass server for the current process, or null when none
    /// is registered; ReleaseAskpass unregisters it and clears it.
    /// </summary>
    private string? _askpassToken;
    /// <summary>
    /// Guarded by _outLock: true while a FlushOutput is queued, so a burst of output chunks costs
    /// one dispatcher call.
    /// </summary>
    private bool _flushScheduled;
    /// <summary>
    /// The running process. OnExited compares against it so an exit from a replaced process is
    /// ignored.
    /// </summary>
    private PtyProcess? _pty;
    /// <summary>
    /// Set by the page's "ready" message; before that StartSessionAsync returns without doing
    /// anything.
    /// </summary>
    private bool _pageReady;
    private bool _disposed;
    /// <summary>
    /// Stops a second server-info probe from starting while one is running.
    /// </summary>
    private bool _infoLoading;
    private readonly SessionKind _kind;
    /// <summary>
    /// Loaded fires again whenever the control re-enters a visual tree, so this keeps WebView2
    /// setup to a single run.
    /// </summary>
    private bool _initStarted;
    /// <summary>
    /// Allows the automatic changed-key resolution only once per attempt; Reconnect_Click resets
    /// it.
    /// </summary>
    private bool _retriedKey;
    /// <summary>
    /// Lets the awaited snapshot in ShowCard see that the card was hidden while the capture ran.
    /// </summary>
    private bool _showingCard;
    /// <summary>
    /// Set after a successful probe; while the inspector is closed, later non-forced loads are then
    /// skipped.
    /// </summary>
    private bool _knownInfo;
    /// <summary>
    /// Follows the line being typed, for suggestions and command history.
    /// </summary>
    private readonly InputTracker _input = new();
    /// <summary>
    /// Follows terminal modes (alternate screen, secret prompt) from connected output; TrackInput
    /// reads them.
    /// </summary>
    private readonly OutputState _output = new();
    /// <summary>
    /// The list last posted to the page; SetSuggestions compares against it to skip identical
    /// posts.
    /// </summary>
    private List<string> _suggestions = new();
    /// <summary>
    /// Guards _outBuffer and _flushScheduled, which are written from the process output callback
    /// and read by FlushOutput on the dispatcher.
    /// </summary>
    private readonly object _outLock = new();
    private MemoryStream _outBuffer = new();
    /// <summary>
    /// Default size until the page reports its own in "ready"; "r" messages update it.
    /// </summary>
    private int _cols = 120;
    private int _rows = 30;

    public Host Host => _host;
    public ObservableCollection<Snippet> Snippets
    {
        get => _commands.Snippets;
        set => _commands.Snippets = value;
    }
    /// <summary>
    /// Receives the level, the host's display name and the text.
    /// </summary>
    public Action<LogLevel, string, string>? Log { get; set; }

    /// <summary>Test hook: replaces the password dialog.</summary>
    internal Func<PromptRequest, Task<PromptReply>>? PromptOverride { get; set; }
    public event Action? EditHostRequested;
    public event Action? CloseRequested;
    /// <summary>
    /// Passes on the flag the command panel raises with OpenCommands.
    /// </summary>
    public event Action<bool>? OpenCommandsRequested;
    /// <summary>
    /// Carries combos the tab does not handle itself.
    /// </summary>
    public event Action<string>? ShortcutPressed;
    /// <summary>
    /// Raised only when a probe returns server details.
    /// </summary>
    public event Action<ServerInfo>? InfoLoaded;
    public event Action? ConnectedToHost;

    /// <summary>The program ssh calls back to for passwords; without it no askpass helper is used.</summary>
    internal static string? HelperExe { get; set; } = Environment.ProcessPath;

    /// <summary>
    /// Cached environment task shared by every tab in the process.
    /// </summary>
    private static Task<CoreWebView2Environment>? s_environment;
    private const string VirtualHost = "torvono.local";

    // Shared environment: one WebView2 user data folder for the whole app.
    private static Task<CoreWebView2Environment> SharedEnvironment()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torvono", "WebView2");
        // Every tab shares one environment task, and so one user data folder. The task is created
        // on first use and kept for the life of the process, unless it failed: the next tab tries again.
        if (s_environment is { IsFaulted: true } or { IsCanceled: true }) s_environment = null;
        // The ??= creates the task only when none is cached, so tabs that call in while it is
        // pending await the same task.
        return s_environment ??= CoreWebView2Environment.CreateAsync(
            null, folder, null);
    }

    public SessionState State { get; private set; }
    public string StateMessage { get; private set; } = "";

    public bool HasEnded => State is SessionState.Closed or SessionState.Failed;
    /// <summary>
    /// True from process start until OnExited or Dispose clears _pty, including the time before
    /// Connected.
    /// </summary>
    public bool IsRunning => _pty is not null;
    public event Action<int>? SessionEnded;
    public event Action? StateChanged;
    public SessionKind Kind => _kind;

    public TerminalView(Host host, ICredentialStore? credentials = null, SessionKind kind = SessionKind.Shell)
    {
        InitializeComponent();
        _kind = kind;
        _host = host;
        // Falls back to the Windows credential store when the caller passes none.
        _credentials = credentials ?? new WindowsCredentialStore();
        _info = new ServerInfoPanel(host);
        // A refresh from the panel forces a load, bypassing the check for a closed inspector with
        // details already known.
        _info.RefreshRequested += () => LoadInfoAsync(force: true);
        _commands.Send += command =>
        {
            SendText(SnippetRunner.TextFor(command));
            FocusTerminal();
        };
        // The command panel's request is forwarded unchanged to whoever owns this tab.
        _commands.OpenCommands += library => OpenCommandsRequested?.Invoke(library);
        CommandHost.Content = _commands;
        InfoHost.Content = _info;
        IconHost.Content = HostIcon.Create(host, 24);
        NameText.Text = host.DisplayName;
        AddressText.Text = $"{host.Username}@{host.Hostname}:{host.Port}";
        // The WebView background follows the terminal theme before any page is shown.
        Web.DefaultBackgroundColor = ThemeColor();
        ApplyLayout();
        SetState(SessionState.Idle);

        // Subscribed to a static event, so Dispose must unsubscribe or the control stays
        // referenced.
        UiSettings.Changed += OnSettingsChanged;
        // InitializeAsync catches its own failures and turns them into the Failed state.
        Loaded += async (_, _) => await InitializeAsync();
    }

    private static System.Drawing.Color ThemeColor() =>
        UiSettings.Current.TerminalDark ? System.Drawing.Color.Black : System.Drawing.Color.White;

    private async Task InitializeAsync()
    {
        if (_initStarted) return;
        _initStarted = true;
        try
        {
            // Waits for the shared environment, then binds this control's WebView2 to it.
            await Web.EnsureCoreWebView2Async(await SharedEnvironment());
            var core = Web.CoreWebView2;
            // Dev tools, default menus, status bar and zoom are switched off for the embedded
            // terminal page.
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // Off: any failure to reach torvono.local would otherwise navigate the
            // session from a live terminal to WebView2's own error page.
            core.Settings.IsBuiltInErrorPageEnabled = false;

            var root = Path.Combine(AppContext.BaseDirectory, "Assets");
            // Deny keeps documents from other origins from loading these files as subresources.
            core.SetVirtualHostNameToFolderMapping(VirtualHost, root,
                CoreWebView2HostResourceAccessKind.Deny);
            core.WebMessageReceived += OnWebMessage;
            core.PermissionRequested += (_, e) =>
            {
                // Clipboard reads from the terminal page are allowed; everything else keeps its default.
                if (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead
                    && e.Uri.StartsWith($"https://{VirtualHost}", StringComparison.Ordinal))
                    e.State = CoreWebView2PermissionState.Allow;
            };
            // The page answers with a "ready" message, which starts the session.
            core.Navigate($"https://{VirtualHost}/terminal/index.html");
        }
        catch (Exception ex)
        {
            // The exception text is shown on the Failed card.
            SetState(SessionState.Failed, "The terminal could not start: " + ex.Message);
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages are JSON objects whose "t" member names the kind; unknown kinds fall through
        // the switch and are ignored.
        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
        var root = doc.RootElement;
        switch (root.GetProperty("t").GetString())
        {
            case "ready":
                // "ready" carries the page's terminal size, which the process is started with.
                _cols = root.GetProperty("cols").GetInt32();
                _rows = root.GetProperty("rows").GetInt32();
                _pageReady = true;
                // The theme is sent before the session starts, so the page is styled before any
                // output arrives.
                Post(new { theme = UiSettings.Current.TerminalDark ? "dark" : "light" });
                StartSession();
                break;
            case "r":
                _cols = root.GetProperty("cols").GetInt32();
                _rows = root.GetProperty("rows").GetInt32();
                // Before a process exists only the stored size changes; StartSessionAsync uses it
                // later.
                _pty?.Resize(_cols, _rows);
                break;
            case "i":
                var typed = root.GetProperty("d").GetString() ?? "";
                // Typed text goes to the process first, then to suggestion tracking.
                _pty?.Write(typed);
                TrackInput(typed);
                break;
            case "sg":
                ApplySuggestion(root.GetProperty("d").GetString() ?? "");
                break;
            case "link":
                OpenLink(root.GetProperty("d").GetString() ?? "");
                break;
            case "bell":
                System.Media.SystemSounds.Beep.Play();
                break;
            case "key":
                HandleShortcut(root.GetProperty("k").GetString() ?? "");
                break;
        }
    }

    /// <summary>
    /// Discards the task, so the message handler and button clicks return at once.
    /// </summary>
    private void StartSession() => _ = StartSessionAsync();

    /// <summary>
    /// Replaces both trust dialogs; it receives true for a changed key and false for a new one.
    /// </summary>
    internal Func<bool, Task<bool>>? TrustOverride { get; set; }

    // A brand-new server identity.
    private Task<bool> ConfirmNewKey(string host, IReadOnlyList<KnownHostEntry> keys)
    {
        if (TrustOverride is not null) return TrustOverride(false);
        // The dialog runs on the UI thread; only the primary button gives true, so Cancel or
        // closing the dialog refuses the key. Unwrap flattens the nested task.
        return Dispatcher.InvokeAsync(() =>
        {
            var dialog = new Wpf.Ui.Controls.MessageBox
            {
                Title = $"Trust host “{host}”?",
                Content = HostKeyTrust.NewKeyText(keys),
                PrimaryButtonText = "Trust and Connect",
                CloseButtonText = "Cancel",
            };
            return dialog.ShowDialogAsync().ContinueWith(
                t => t.Result == Wpf.Ui.Controls.MessageBoxResult.Primary,
                TaskScheduler.FromCurrentSynchronizationContext());
        }).Task.Unwrap();
    }

    private Task<bool> ConfirmChangedKey(
        string host, IReadOnlyList<KnownHostEntry> known, IReadOnlyList<KnownHostEntry> presented)
    {
        if (TrustOverride is not null) return TrustOverride(true);
        // Same flow as ConfirmNewKey, with the known and presented keys shown side by side.
        return Dispatcher.InvokeAsync(() =>
        {
            var dialog = new Wpf.Ui.Controls.MessageBox
            {
                Title = $"Host key for “{host}” has changed",
                Content = HostKeyTrust.ChangedKeyText(known, presented),
                PrimaryButtonText = "Replace Key and Connect",
                CloseButtonText = "Cancel",
            };
            return dialog.ShowDialogAsync().ContinueWith(
                t => t.Result == Wpf.Ui.Controls.MessageBoxResult.Primary,
                TaskScheduler.FromCurrentSynchronizationContext());
        }).Task.Unwrap();
    }

    private async Task StartSessionAsync()
    {
        // Reconnect and changed-key resolution also enter here, so the method rechecks readiness
        // and disposal.
        if (!_pageReady || _disposed) return;

        ShowTerminal();
        // Clears the previous attempt's tail, so a failure message reflects only this attempt.
        lock (_outputTail) _outputTail.Clear();

        var isSftp = _kind == SessionKind.Sftp;
        var exe = isSftp ? SshCommand.FindSftpExe() : SshCommand.FindSshExe();
        if (exe is null)
        {
            SetState(SessionState.Failed,
                "The OpenSSH client is not installed. Install it in Settings > System > Optional features > OpenSSH Client.");
            return;
        }

        // The ?? chain stops at the first error message, checked in the order hostname, username,
        // port.
        var invalid = Validation.Hostname(_host.Hostname)
            ?? Validation.Username(_host.Username)
            ?? Validation.Port(_host.Port);
        if (invalid is not null)
        {
            SetState(SessionState.Failed, invalid);
            return;
        }
        if (_host.Auth == AuthMethod.PrivateKey)
        {
            if (_host.KeyPath.Trim().Length == 0)
            {
                SetState(SessionState.Failed, "No private key selected. Choose a key file in the host settings.");
                return;
            }
            // A leading "~" becomes %USERPROFILE%, e.g. "~/.ssh/id_ed25519" gives
            // "%USERPROFILE%/.ssh/id_ed25519" before expansion; only existence is checked here,
            // and the stored path is what goes to ssh.
            var keyPath = _host.KeyPath.StartsWith("~")
                ? "%USERPROFILE%" + _host.KeyPath[1..] : _host.KeyPath;
            if (!File.Exists(Environment.ExpandEnvironmentVariables(keyPath)))
            {
                SetState(SessionState.Failed, "Private key file not found or unreadable: " + _host.KeyPath);
                return;
            }
        }

        SetState(SessionState.VerifyingHostKey);
        string? hostKeyProblem;
        // A known_hosts file that cannot be written fails the session instead of leaving it
        // verifying.
        try
        {
            // Returns null once the key is trusted, or the text to show; the dialogs may be shown
            // on the way.
            hostKeyProblem = await HostKeyTrust.EnsureAsync(
                _host, ConfirmNewKey, ConfirmChangedKey, (level, text) => Log?.Invoke(level, _host.DisplayName, text));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { hostKeyProblem = ex.Message; }
        // The tab may have closed while a trust dialog was open.
        if (_disposed) return;
        if (hostKeyProblem is not null)
        {
            Log?.Invoke(LogLevel.Error, _host.DisplayName, $"{_host.DisplayName}: {hostKeyProblem}");
            SetState(SessionState.Failed, hostKeyProblem);
            return;
        }

        SetState(SessionState.Connecting);
        try
        {
            // Releases any earlier registration and cached secrets before a fresh token, so
            // answers cannot cross attempts.
            ReleaseAskpass();
            _sessionSecrets.Clear();
            _askpassToken = AskpassServer.NewToken();
            var responder = new AskpassResponder(_host, _credentials, AskAndRemember);
            var helper = HelperExe;
            // Without a helper no askpass registration is made and the environment stays null.
            var environment = helper is not null
                ? AskpassServer.Shared.Register(_askpassToken, prompt =>
                {
                    // The ready marker comes through the askpass channel: it is answered with an
                    // empty string and moves the tab to Connected on the UI thread, while every
                    // other prompt goes to the responder.
                    if (prompt != SshCommand.ReadyPrompt) return responder.AnswerAsync(prompt);
                    Dispatcher.BeginInvoke(new Action(OnConnected));
                    return Task.FromResult("");
                }, helper)
                : null;
            Log?.Invoke(LogLevel.Info, _host.DisplayName,
                $"Connecting to {_host.Hostname}:{_host.Port} as {(_host.Username.Length > 0 ? _host.Username : "default user")}");
            // The process starts with the size the page last reported.
            var pty = PtyProcess.Start(
                SshCommand.CommandLine(exe, isSftp ? SshCommand.SftpArguments(_host, helper) : SshCommand.Arguments(_host, helper)),
                _cols, _rows, null, 0, environment);
            _pty = pty;
            // The output callback uses locks and BeginInvoke, since it may run off the UI thread.
            pty.Output += bytes =>
            {
                Remember(bytes);
                QueueOutput(bytes);
                // sftp runs its ssh with PermitLocalCommand=no, so the ready marker never comes;
                // sftp's own "Connected to" line or first prompt tells instead.
                if (isSftp && State == SessionState.Connecting && SftpConnected())
                    Dispatcher.BeginInvoke(new Action(OnConnected));
            };
            // The process is captured so OnExited can tell whether it is still the current one.
            pty.Exited += code => Dispatcher.BeginInvoke(new Action(() => OnExited(pty, code)));
        }
        catch (Exception ex)
        {
            Log?.Invoke(LogLevel.Error, _host.DisplayName, "Could not start ssh: " + ex.Message);
            SetState(SessionState.Failed, "Could not start ssh: " + ex.Message);
        }
        // After a failure the card hides the WebView, so FocusTerminal does nothing.
        FocusTerminal();
    }

    // Remembers each accepted answer so the server-info probe can reuse it.
    private async Task<PromptReply?> AskAndRemember(PromptRequest request)
    {
        var reply = PromptOverride is not null
            ? await PromptOverride(request)
            : await Dispatcher.InvokeAsync(() => AskUser(request)).Task.Unwrap();
        // Only a non-empty reply to a prompt with a known kind is cached; a later reply for the
        // same kind overwrites it.
        if (reply is not null && request.Kind is { } kind && reply.Value.Length > 0)
            _sessionSecrets[kind] = reply.Value;
        return reply;
    }

    // The last output before the connection is up, kept to explain a failure.
    private readonly StringBuilder _outputTail = new();

    // After the card announces "Connected" the shell's own output (login messages, the prompt)
    // stops being an error and must never be shown on the card.
    private void Remember(byte[] bytes)
    {
        if (State == SessionState.Connected) return;
        lock (_outputTail)
        {
            _outputTail.Append(Encoding.UTF8.GetString(bytes));
            // Keeps the newest 4000 characters, e.g. a length of 4100 drops the first 100.
            if (_outputTail.Length > 4000) _outputTail.Remove(0, _outputTail.Length - 4000);
        }
    }

    private bool SftpConnected()
    {
        lock (_outputTail)
        {
            var tail = _outputTail.ToString();
            // Scans the whole kept tail, so either marker counts wherever it appears.
            return tail.Contains("Connected to ", StringComparison.Ordinal) || tail.Contains("sftp>", StringComparison.Ordinal);
        }
    }

    private void OnConnected()
    {
        // Both the ready marker and sftp output can post this callback, and sftp may post it for
        // several chunks; only the first call while Connecting takes effect.
        if (_disposed || State != SessionState.Connecting) return;
        Log?.Invoke(LogLevel.Info, _host.DisplayName, $"Connected to {_host.Hostname}:{_host.Port}");
        SetState(SessionState.Connected);
        ConnectedToHost?.Invoke();
        // SFTP sessions have no shell to read server details from.
        if (_kind == SessionKind.Sftp)
        {
            _info.ShowResult(new ServerInfoResult(null, "Server details are only available for shell sessions."));
            return;
        }
        // Loads server details at connect even while the inspector is closed, so InfoLoaded can
        // fire.
        LoadInfoAsync();
    }

    private void ReleaseAskpass()
    {
        if (_askpassToken is not null) AskpassServer.Shared.Unregister(_askpassToken);
        _askpassToken = null;
    }

    private Task<PromptReply?> AskUser(PromptRequest request)
    {
        // The dialog is owned by whichever window this tab is in now — the tab may have been
        // moved to a window other than the one it was created in.
        var answer = PasswordPromptWindow.Ask(Window.GetWindow(this), request);
        FocusTerminal();
        return Task.FromResult<PromptReply?>(answer);
    }

    /// <summary>
    /// Runs after ssh refused the host key. Confirming reruns StartSessionAsync from the start,
    /// host-key check included; refusing, or a known_hosts error, fails with the message.
    /// </summary>
    private async Task ResolveChangedKeyAsync(string message)
    {
        bool confirmed;
        try
        {
            confirmed = await HostKeyTrust.ResolveChangedAsync(
                _host, ConfirmChangedKey, (level, text) => Log?.Invoke(level, _host.DisplayName, text));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { (confirmed, message) = (false, ex.Message); }
        if (_disposed) return;
        if (confirmed) { await StartSessionAsync(); return; }
        Log?.Invoke(LogLevel.Error, _host.DisplayName, $"{_host.DisplayName}: {message}");
        SetState(SessionState.Failed, message);
    }

    private void OnExited(PtyProcess pty, int code)
    {
        // Ignores exits after disposal and from a process that a reconnect has replaced.
        if (_disposed || _pty != pty) return;
        ReleaseAskpass();
        // Sends any still-buffered output to the page before the state changes.
        FlushOutput();

        var wasConnected = State == SessionState.Connected;
        string tail;
        lock (_outputTail) tail = ConnectionError.Plain(_outputTail.ToString());
        pty.Dispose();
        _pty = null;

        if (wasConnected)
        {
            var message = code == 0 ? "Session ended" : $"Session ended (exit code {code})";
            Log?.Invoke(code == 0 ? LogLevel.Info : LogLevel.Error, _host.DisplayName, message);
            SetState(SessionState.Closed, message);
        }
        else if (State is SessionState.Connecting or SessionState.VerifyingHostKey)
        {
            // The last non-blank line of the tail, e.g. "…\nPermission denied (publickey).\n"
            // gives "Permission denied (publickey)." and so "ssh: Permission denied (publickey)."
            // when Describe returns null.
            var lastLine = tail.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
            var message = ConnectionError.Describe(tail, _host.Hostname, _host.Port)
                ?? (lastLine.Length == 0
                    ? $"ssh exited with code {code} before connecting."
                    : "ssh: " + lastLine);
            // The key-refusal path runs once per attempt. It raises SessionEnded and returns
            // without setting a state; ResolveChangedKeyAsync later reconnects or fails.
            if (!_retriedKey && HostKeyTrust.LooksLikeKeyRefusal(tail))
            {
                _retriedKey = true;
                _ = ResolveChangedKeyAsync(message);
                SessionEnded?.Invoke(code);
                return;
            }
            Log?.Invoke(LogLevel.Error, _host.DisplayName, $"{_host.DisplayName}: {message}");
            SetState(SessionState.Failed, message);
        }
        // Exits in any other state, e.g. Idle or Failed, only raise SessionEnded.
        SessionEnded?.Invoke(code);
    }

    private void SetState(SessionState state, string message = "")
    {
        State = state;
        StateMessage = message;
        // Each state maps to badge text, a Segoe icon glyph and a brush; Idle uses the default
        // arm.
        var (text, glyph, color) = state switch
        {
            SessionState.Connected => ("Connected", "\uE73E", Palette.Green),
            SessionState.Failed => ("Failed", "\uE7BA", Palette.Red),
            SessionState.Closed => ("Disconnected", "\uE711", Palette.Secondary),
            SessionState.VerifyingHostKey => ("Verifying host key…", "\uE895", Palette.Orange),
            SessionState.Connecting => ("Connecting…", "\uE895", Palette.Orange),
            _ => ("Not started", "\uEA3A", Palette.Secondary),
        };
        BadgeText.Text = text;
        BadgeGlyph.Text = glyph;
        BadgeText.Foreground = BadgeGlyph.Foreground = color;
        AutomationProperties.SetName(Badge, "Connection status: " + text);

        var connected = state == SessionState.Connected;
        // The special-keys button and both side panels are usable only while Connected.
        KeysButton.IsEnabled = connected;
        _commands.SetConnected(connected);
        _info.SetConnected(connected);
        UpdateCard();
        StateChanged?.Invoke();
    }

    private void UpdateCard()
    {
        // Connecting and verifying show a spinner and the address; Failed and Closed show buttons;
        // every other state shows the live terminal.
        switch (State)
        {
            case SessionState.VerifyingHostKey:
            case SessionState.Connecting:
                ShowCard(true, null, Palette.Secondary,
                    State == SessionState.Connecting ? "Connecting…" : "Verifying host key…",
                    $"{_host.Username}@{_host.Hostname}:{_host.Port}", false, true);
                return;
            case SessionState.Failed:
                ShowCard(false, "\uE7BA", Palette.Red, "Connection failed", StateMessage, true);
                return;
            case SessionState.Closed:
                ShowCard(false, "\uE711", Palette.Secondary, "Disconnected", StateMessage, true);
                return;
            default:
                ShowTerminal();
                return;
        }
    }

    // A closed session keeps a picture of its last screen behind the card.
    private async void ShowCard(bool spinner, string? glyph, Brush tint, string title, string message,
        bool buttons, bool small = false)
    {
        CardSpinner.Visibility = spinner ? Visibility.Visible : Visibility.Collapsed;
        CardGlyph.Visibility = glyph is null ? Visibility.Collapsed : Visibility.Visible;
        CardGlyph.Text = glyph ?? "";
        CardGlyph.Foreground = tint;
        CardTitle.Text = title;
        CardMessage.Text = message;
        CardMessage.FontSize = small ? 12 : 14;
        CardMessage.Foreground = small ? Palette.Secondary : Palette.Primary;
        CardMessage.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        CardButtons.Visibility = buttons ? Visibility.Visible : Visibility.Collapsed;
        _showingCard = true;
        Card.Visibility = Visibility.Visible;
        // Only a Closed session takes a snapshot, and only once until ShowTerminal clears it.
        if (State == SessionState.Closed && Web.CoreWebView2 is { } core && Snapshot.Source is null)
        {
            try
            {
                using var stream = new MemoryStream();
                await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                // After the await a Reconnect may have shown the terminal again; returning then
                // also skips hiding the WebView.
                if (!_showingCard || State != SessionState.Closed) return;
                var image = new BitmapImage();
                stream.Position = 0;
                image.BeginInit();
                // OnLoad decodes the whole image now, so the using block can dispose the stream;
                // Freeze makes the bitmap read-only.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                Snapshot.Source = image;
                Snapshot.Visibility = Visibility.Visible;
                Scrim.Visibility = Visibility.Visible;
            }
            catch (Exception ex) when (ex is InvalidOperationException or COMException
                or IOException or NotSupportedException)
            {
            }
        }
        // The WebView is hidden only after any capture has finished; Hidden keeps its layout
        // space, unlike Collapsed.
        Web.Visibility = Visibility.Hidden;
    }

    private void HideCard()
    {
        _showingCard = false;
        Card.Visibility = Visibility.Collapsed;
    }

    private void ShowTerminal()
    {
        HideCard();
        Snapshot.Visibility = Scrim.Visibility = Visibility.Collapsed;
        // Clearing the source lets the next Closed card take a fresh snapshot.
        Snapshot.Source = null;
        Web.Visibility = Visibility.Visible;
    }

    private void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        // Tells the page to reset its screen before the new attempt, and allows one key retry
        // again.
        Post(new { reset = 1 });
        _retriedKey = false;
        StartSession();
    }

    private void EditHost_Click(object sender, RoutedEventArgs e) => EditHostRequested?.Invoke();

    private void CloseTab_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    private void Keys_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = KeysButton, Placement = PlacementMode.Bottom };
        // Each item writes its control byte to the process: ETX, EOT, tab and escape.
        void item(string header, string bytes)
        {
            var it = new MenuItem { Header = header };
            it.Click += (_, _) => { SendText(bytes); FocusTerminal(); };
            menu.Items.Add(it);
        }
        item("Ctrl+C (interrupt)", "\u0003");
        item("Ctrl+D (end of input)", "\u0004");
        item("Tab", "\t");
        item("Esc", "\u001b");
        menu.IsOpen = true;
    }

    private void Theme_Click(object sender, RoutedEventArgs e) => ToggleTheme();

    private void Command_Click(object sender, RoutedEventArgs e) => ToggleCommands();

    private void Info_Click(object sender, RoutedEventArgs e) => ToggleInfo();

    public void ToggleTheme()
    {
        UiSettings.Current.TerminalDark = !UiSettings.Current.TerminalDark;
        UiSettings.Save();
        FocusTerminal();
    }

    public void ToggleCommands()
    {
        UiSettings.Current.SnippetsOpen = !UiSettings.Current.SnippetsOpen;
        UiSettings.Save();
    }

    public void ToggleInfo()
    {
        UiSettings.Current.InspectorOpen = !UiSettings.Current.InspectorOpen;
        UiSettings.Save();
        // Opening the inspector triggers a load, which passes the known-info check because the
        // inspector is now open.
        if (UiSettings.Current.InspectorOpen) LoadInfoAsync();
    }

    private void ApplyLayout()
    {
        var settings = UiSettings.Current;
        var dark = settings.TerminalDark;
        TerminalArea.Background = dark ? Brushes.Black : Brushes.White;
        Web.DefaultBackgroundColor = ThemeColor();
        ThemeButton.Content = dark ? "White Terminal" : "Black Terminal";
        ThemeButton.Icon = new Wpf.Ui.Controls.SymbolIcon(
            dark ? Wpf.Ui.Controls.SymbolRegular.WeatherSunny24 : Wpf.Ui.Controls.SymbolRegular.WeatherMoon24, 14, false);
        ThemeButton.ToolTip = "Switch terminal background to " + (dark ? "white" : "black") + " (Ctrl+Alt+T)";
        AutomationProperties.SetName(ThemeButton,
            dark ? "Switch terminal to white background" : "Switch terminal to black background");
        CommandButton.Content = settings.SnippetsOpen ? "Hide Command" : "Show Command";
        CommandButton.ToolTip = (settings.SnippetsOpen ? "Hide" : "Show") + " command panel (Ctrl+Alt+S)";
        CommandButton.Appearance = settings.SnippetsOpen
            ? Wpf.Ui.Controls.ControlAppearance.Secondary : Wpf.Ui.Controls.ControlAppearance.Transparent;
        InfoButton.ToolTip = (settings.InspectorOpen ? "Hide" : "Show") + " system info (Ctrl+Alt+I)";
        InfoButton.Appearance = settings.InspectorOpen
            ? Wpf.Ui.Controls.ControlAppearance.Secondary : Wpf.Ui.Controls.ControlAppearance.Transparent;
        SetColumns(CommandSplitCol, CommandCol, settings.SnippetsOpen, settings.SnippetsWidth);
        SetColumns(InfoSplitCol, InfoCol, settings.InspectorOpen, settings.InspectorWidth);
    }

    private static void SetColumns(ColumnDefinition split, ColumnDefinition panel, bool open, double width)
    {
        // An open panel gets a 7-pixel splitter and its clamped stored width; a closed one gets
        // zero width, but the stored width is kept.
        split.Width = new GridLength(open ? 7 : 0);
        panel.Width = new GridLength(open ? UiSettings.ClampPanel(width) : 0);
    }

    private void CommandSplit_Drag(object sender, DragDeltaEventArgs e)
    {
        // The panel sits right of its splitter, so dragging left widens it: width 300 and a change
        // of -20 give 320 before clamping.
        UiSettings.Current.SnippetsWidth = UiSettings.ClampPanel(CommandCol.ActualWidth - e.HorizontalChange);
        CommandCol.Width = new GridLength(UiSettings.Current.SnippetsWidth);
    }

    private void InfoSplit_Drag(object sender, DragDeltaEventArgs e)
    {
        UiSettings.Current.InspectorWidth = UiSettings.ClampPanel(InfoCol.ActualWidth - e.HorizontalChange);
        InfoCol.Width = new GridLength(UiSettings.Current.InspectorWidth);
    }

    /// <summary>
    /// Widths change in memory while dragging and are saved once at the end of the drag.
    /// </summary>
    private void Split_Completed(object sender, DragCompletedEventArgs e) => UiSettings.Save();

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        // Only Ctrl+Alt combinations are looked at; everything else passes through untouched.
        if (!ctrl || !alt) return;
        var combo = key switch
        {
            Key.S => "ctrl+alt+s",
            Key.I => "ctrl+alt+i",
            Key.T => "ctrl+alt+t",
            _ => null,
        };
        if (combo is null) return;
        e.Handled = true;
        HandleShortcut(combo);
    }

    /// <summary>Handles the tab's own shortcuts; the rest go to the main window.</summary>
    private void HandleShortcut(string combo)
    {
        switch (combo)
        {
            case "ctrl+alt+t":
                ToggleTheme();
                return;
            case "ctrl+alt+s":
                ToggleCommands();
                return;
            case "ctrl+alt+i":
                ToggleInfo();
                return;
            default:
                ShortcutPressed?.Invoke(combo);
                return;
        }
    }

    private async Task LoadInfoAsync(bool force = false)
    {
        // Probes run only for connected shell sessions and never overlap.
        if (_disposed || _infoLoading || State != SessionState.Connected || _kind != SessionKind.Shell)
            return;
        // When the inspector is closed and details are already known, only a forced load goes on.
        if (!force && !UiSettings.Current.InspectorOpen && _knownInfo) return;
        var helper = HelperExe;
        if (helper is null)
        {
            _info.ShowResult(new ServerInfoResult(null, "Server details are not available here."));
            return;
        }

        _infoLoading = true;
        _info.ShowLoading();
        try
        {
            // The probe reuses a cached secret when the prompt's kind matches one accepted this
            // session, and returns null otherwise.
            var result = await ServerInfoReader.ReadAsync(_host, _credentials, prompt =>
                AskpassResponder.Classify(prompt) is { } kind && _sessionSecrets.TryGetValue(kind, out var secret)
                    ? secret
                    : null,
                helper, null);
            if (_disposed) return;
            _info.ShowResult(result);
            if (result.Info is { } info)
            {
                _knownInfo = true;
                InfoLoaded?.Invoke(info);
            }
        }
        finally
        {
            // Runs even if the probe throws, so a later load can start.
            _infoLoading = false;
        }
    }

    // Only web links are opened, in the default browser.
    private static void OpenLink(string link)
    {
        // Only absolute http and https links are opened; other schemes are dropped.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
            return;
        try
        {
            // Shell execution opens the link with the default handler, and a failure to launch is
            // ignored.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
        }
    }

    private void TrackInput(string typed)
    {
        // Suggestions and history apply only to connected shell sessions.
        if (State != SessionState.Connected || _kind != SessionKind.Shell) return;
        if (!UiSettings.Current.SuggestCommands)
        {
            SetSuggestions(new List<string>());
            return;
        }
        var history = CommandHistory.Shared;
        // Lines typed in a full-screen program or at a secret prompt are not recorded, so
        // passwords stay out of the history.
        var suppress = _output.AlternateScreen || _output.SecretPrompt;
        // Feed returns the commands completed by this input; each is recorded.
        foreach (var command in _input.Feed(typed, suppress))
            history.Record(command);
        var prefix = _input.Prefix;
        // With no current prefix the list empties; otherwise up to 8 matches are shown.
        SetSuggestions(prefix is not null ? history.Suggestions(prefix, 8) : new List<string>());
    }

    private void SetSuggestions(List<string> next)
    {
        // Posts only when the list differs, sending the theme so the popup matches.
        if (next.SequenceEqual(_suggestions)) return;
        _suggestions = next;
        Post(new { suggest = new { items = next, theme = UiSettings.Current.TerminalDark ? "dark" : "light" } });
    }

    private void ApplySuggestion(string command)
    {
        if (State != SessionState.Connected || _pty is null) return;
        // Sends Ctrl+U, which clears the typed line in common shell line editors, then the command
        // without a newline so the user can still edit it.
        _pty.Write("\u0015" + command);
        // Keeps the tracked line in step with what was written.
        _input.ReplaceLine(command);
        SetSuggestions(new List<string>());
        FocusTerminal();
    }

    /// <summary>
    /// Raised for a change made from any tab, so every open tab follows the same theme and panels.
    /// </summary>
    private void OnSettingsChanged()
    {
        if (_disposed) return;
        ApplyLayout();
        Post(new { theme = UiSettings.Current.TerminalDark ? "dark" : "light" });
        if (!UiSettings.Current.SuggestCommands) SetSuggestions(new List<string>());
    }

    private void QueueOutput(byte[] bytes)
    {
        lock (_outLock)
        {
            // Chunks keep piling into the buffer; only the first chunk after a flush schedules the
            // next one, so three chunks arriving before the dispatcher runs become one flush.
            _outBuffer.Write(bytes, 0, bytes.Length);
            if (_flushScheduled) return;
            _flushScheduled = true;
        }
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(FlushOutput));
    }

    private void FlushOutput()
    {
        byte[] payload;
        lock (_outLock)
        {
            _flushScheduled = false;
            // Swaps in a fresh buffer under the lock; the post happens outside it.
            payload = _outBuffer.ToArray();
            _outBuffer = new MemoryStream();
        }
        if (payload.Length == 0) return;
        // Mode tracking sees only output after connect, so login prompts do not affect it.
        if (State == SessionState.Connected)
            _output.Feed(payload);
        // Base64 carries the raw bytes, including partial UTF-8 sequences, and the page decodes
        // them.
        Post(new { output = Convert.ToBase64String(payload) });
    }

    private void Post(object message)
    {
        // Messages are dropped before WebView2 is ready and after disposal.
        if (_disposed || Web.CoreWebView2 is null) return;
        Web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    public void FocusTerminal()
    {
        // Skipped while the card hides the WebView.
        if (_disposed || Web.CoreWebView2 is null || Web.Visibility != Visibility.Visible) return;
        Web.Focus();
        Post(new { focus = 1 });
    }

    /// <summary>
    /// Ignored when no process is running; text sent here does not go through input tracking.
    /// </summary>
    public void SendText(string text) => _pty?.Write(text);

    public void Dispose()
    {
        // Dispose can run more than once; only the first call tears down.
        if (_disposed) return;
        _disposed = true;
        UiSettings.Changed -= OnSettingsChanged;
        ReleaseAskpass();
        _sessionSecrets.Clear();
        // OnExited checks _disposed, so a late exit from this process does nothing.
        _pty?.Dispose();
        _pty = null;
        Web.Dispose();
    }
}
