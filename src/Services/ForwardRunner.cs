using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Torvono.Models;
using Torvono.Services.Askpass;

namespace Torvono.Services;

/// <summary>
/// The process running one forwarding rule: an ssh process that holds the port.
/// </summary>
public sealed class ForwardRunner
{
    private readonly ICredentialStore _credentials;
    private readonly Func<PromptRequest, Task<PromptReply>> _askUser;
    private readonly string _helperExe;
    private readonly Action<LogLevel, string, string> _log;
    private readonly Func<string, string, string, Task<bool>>? _askTrust;

    private readonly object _gate = new();
    private Process? _process;
    private string? _token;
    private bool _stopping;
    private bool _cancelled;

    public ForwardRule Rule { get; }
    public Host Host { get; }

    public ForwardState State { get; private set; }
    public event Action? Changed;

    /// <summary>The most recent line from ssh, for showing WHY something failed rather than merely that it did.</summary>
    public string Message { get; private set; } = "";

    public bool IsActive => State is ForwardState.Starting or ForwardState.Running;

    private readonly Queue<string> _stderr = new();

    public ForwardRunner(ForwardRule rule, Host host, ICredentialStore credentials,
        Func<PromptRequest, Task<PromptReply>> askUser, string helperExe,
        Action<LogLevel, string, string> log,
        Func<string, string, string, Task<bool>>? askTrust = null)
    {
        Rule = rule;
        Host = host;
        _credentials = credentials;
        _askUser = askUser;
        _helperExe = helperExe;
        _log = log;
        _askTrust = askTrust;
    }

    public void Start()
    {
        lock (_gate)
        {
            // A second Start while starting or running does nothing. The check and the state
            // change share the lock so two callers cannot both pass it.
            if (IsActive) return;
            // This clears any cancellation left over from an earlier run, so only a cancel issued
            // after this point can stop the launch below.
            _cancelled = false;
            Set(ForwardState.Starting);
        }

        // The whole preparation runs OFF the calling thread. FIRST the host key: an unknown or changed
        // host is checked and trusted here, in app. Only then is ssh launched.
        _ = Task.Run(async () =>
        {
            // Without a trust callback, both an unknown key and a changed key are answered "no",
            // so the host key check fails instead of trusting silently.
            var hostKeyProblem = await HostKeyTrust.EnsureAsync(Host, (host, keys) =>
                _askTrust?.Invoke($"Trust host “{host}”?", HostKeyTrust.NewKeyText(keys),
                             "Trust and Connect") ?? Task.FromResult(false),
                                       (host, known, presented) =>
                _askTrust?.Invoke($"Host key for “{host}” has changed", HostKeyTrust.ChangedKeyText(known, presented),
                             "Replace Key and Connect") ?? Task.FromResult(false),
                (level, text) => _log(level, Host.DisplayName, text));
            if (hostKeyProblem is not null)
            {
                // A forward stopped during the check stays Stopped, whatever the check found.
                lock (_gate) if (_cancelled) return;
                Set(ForwardState.Failed, hostKeyProblem);
                _log(LogLevel.Error, Host.DisplayName, "Forward failed (" + Describe() + "): " + hostKeyProblem);
                return;
            }
            // The host key prompt may wait on the user for a long time, so cancellation is checked
            // again under the lock just before launching.
            lock (_gate)
            {
                if (_cancelled) return;
                Launch();
            }
        }).ContinueWith(t =>
        {
            // A throw before ssh runs (writing known_hosts, the askpass registration) fails the
            // forward, so it does not stay Starting; a forward stopped meanwhile stays Stopped.
            var reason = t.Exception!.GetBaseException().Message;
            lock (_gate)
            {
                if (_cancelled) return;
                Release();
            }
            Set(ForwardState.Failed, reason);
            _log(LogLevel.Error, Host.DisplayName, "Forward failed (" + Describe() + "): " + reason);
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// The single launch. Called only from the background preparation, only after the host key check
    /// passed.
    /// </summary>
    private void Launch()
    {
        var ssh = SshCommand.FindSshExe();
        if (ssh is null)
        {
            Set(ForwardState.Failed, "The OpenSSH client is not installed.");
            return;
        }

        // This resets the exit flags from any previous process so OnExited classifies the new one
        // from a clean state.
        _stopping = false;
        _stderr.Clear();

        _token = AskpassServer.NewToken();
        var responder = new AskpassResponder(Host, _credentials, _askUser);

        // Each launch registers a fresh token. Release unregisters it, so prompts from an older
        // ssh process cannot reach this responder.
        var env = AskpassServer.Shared.Register(_token, async prompt =>
        {
            // Reaching the ready barrier is the signal that the forward came up.
            if (prompt == SshCommand.ReadyPrompt)
            {
                // State only becomes Running when ssh reaches the ready prompt, not when the
                // process starts.
                Set(ForwardState.Running);
                _log(LogLevel.Info, Host.DisplayName, "Forward running: " + Describe());
                return "";
            }
            return await responder.AnswerAsync(prompt);
        }, _helperExe);

        var args = SshCommand.ForwardArguments(Host, Rule, _helperExe);

        var psi = new ProcessStartInfo(ssh)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each argument separately, so host names and paths need no quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The token's environment variables are how the helper launched by ssh finds this
        // registration.
        foreach (var (k, v) in env) psi.Environment[k] = v;

        try
        {
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            p.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 }) Remember(e.Data); };
            // Standard output is drained and discarded. Reading it keeps ssh from blocking if the
            // pipe fills up.
            p.OutputDataReceived += (_, _) => { };
            // EnableRaisingEvents must be set before Start for Exited to fire.
            p.Exited += (_, _) => OnExited(p);

            // The legend is logged BEFORE the launch so it always precedes the forward's own lifecycle
            // lines it explains.
            Set(ForwardState.Starting);
            _log(LogLevel.Info, Host.DisplayName, "Starting forward: " + Describe());

            p.Start();
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            // The process is stored only after it has started, so a failed start leaves no process
            // for OnExited or a stop to act on.
            _process = p;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // When the start throws, the askpass registration would otherwise stay behind, because
            // OnExited never runs.
            Release();
            Set(ForwardState.Failed, "Could not start ssh: " + ex.Message);
        }
    }

    /// <summary>
    /// Cancels a start that is still waiting on the host-key check, or ends the running ssh with
    /// its process tree; OnExited then reports the forward as Stopped.
    /// </summary>
    public void Stop()
    {
        Process? p;
        lock (_gate)
        {
            _cancelled = true;
            p = _process;
            if (p is null)
            {
                // Nothing was launched yet, so no exit will come to report the stop.
                if (State == ForwardState.Starting) Set(ForwardState.Stopped);
                return;
            }
            _stopping = true;
        }
        try { p.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    private string Describe() => Rule.Summary + " via " + Host.DisplayName;

    private void Remember(string line)
    {
        lock (_stderr)
        {
            // Only the last four trimmed lines are kept. That is enough to find the reason for a
            // failure without growing over a long-lived forward.
            _stderr.Enqueue(line.Trim());
            while (_stderr.Count > 4) _stderr.Dequeue();
        }
    }

    private void OnExited(Process p)
    {
        // Exited can come before the reader has delivered ssh's last stderr lines; this waits for them.
        p.WaitForExit();
        int code;
        // ExitCode can throw if the process information is no longer available. In that case -1
        // treats the exit as a failure.
        try { code = p.ExitCode; }
        catch (InvalidOperationException) { code = -1; }

        string message;
        // The "Permanently added" known-hosts notice is harmless, so it is skipped when choosing
        // the line that explains why ssh exited.
        lock (_stderr) message = _stderr.LastOrDefault(l =>
            !l.StartsWith("Warning: Permanently added", StringComparison.Ordinal)) ?? "";

        bool stopping;
        lock (_gate)
        {
            stopping = _stopping;
            // The field is cleared only if it still refers to this process, so a late exit from an
            // older process cannot clear a newer one.
            if (ReferenceEquals(_process, p)) _process = null;
            Release();
        }
        p.Dispose();

        // An exit that was asked for is reported as Stopped whatever its exit code.
        if (stopping) { Set(ForwardState.Stopped); _log(LogLevel.Info, Host.DisplayName, "Forward stopped: " + Describe()); return; }

        if (code == 0)
        {
            // A forward rarely ends by ssh choosing to — it ends because the connection dropped or the
            // port was taken. Either way the forward is gone, and that is what matters.
            Set(ForwardState.Stopped);
            _log(LogLevel.Info, Host.DisplayName, "Forward ended: " + Describe());
            return;
        }

        // When ssh printed nothing useful, the exit code is the only detail shown, for example
        // "ssh exited with code 255.".
        var detail = message.Length > 0 ? message : $"ssh exited with code {code}.";
        Set(ForwardState.Failed, detail);
        _log(LogLevel.Error, Host.DisplayName, "Forward failed (" + Describe() + "): " + detail);
    }

    private void Release()
    {
        if (_token is not null) AskpassServer.Shared.Unregister(_token);
        _token = null;
    }

    private void Set(ForwardState state, string message = "")
    {
        // This may run on process event threads or the background task. Subscribers to Changed
        // must not assume the UI thread.
        State = state;
        Message = message;
        Changed?.Invoke();
    }
}

/// <summary>
/// Owns forward processes and keeps them running while the app is open.
/// <para>
/// While a forward's process runs it occupies a port, so the forwards are stopped when the app exits.
/// </para>
/// </summary>
public sealed class ForwardManager
{
    private readonly ICredentialStore _credentials;
    private readonly Func<PromptRequest, Task<PromptReply>> _askUser;
    private readonly Func<string?> _helperExe;
    private readonly Action<LogLevel, string, string> _log;
    private readonly Func<string, string, string, Task<bool>>? _askTrust;

    private readonly ConcurrentDictionary<Guid, ForwardRunner> _runners = new();

    public event Action? Changed;

    public ForwardManager(ICredentialStore credentials, Func<PromptRequest, Task<PromptReply>> askUser,
        Func<string?> helperExe, Action<LogLevel, string, string> log,
        Func<string, string, string, Task<bool>>? askTrust = null)
    {
        _credentials = credentials;
        _askUser = askUser;
        _helperExe = helperExe;
        _log = log;
        _askTrust = askTrust;
    }

    public ForwardRunner? Runner(Guid ruleId) => _runners.GetValueOrDefault(ruleId);
    public bool IsActive(Guid ruleId) => Runner(ruleId)?.IsActive == true;

    /// <summary>Starts a rule unless it is already running; an inactive run is replaced so it uses the rule's current definition.</summary>
    public void Start(ForwardRule rule, Host host)
    {
        var helper = _helperExe();
        // Without the askpass helper no forward can answer prompts, so the start is dropped
        // without any notice.
        if (helper is null) return;

        // An active runner is kept, and an inactive one is replaced so edits to the rule take
        // effect. Start is then called on whichever runner ends up stored; its own check ignores a
        // repeat start.
        _runners.AddOrUpdate(rule.Id,
            _ => Create(rule, host, helper),
            (_, old) => old.IsActive ? old : Create(rule, host, helper))
            .Start();
    }

    private ForwardRunner Create(ForwardRule rule, Host host, string helper)
    {
        // The runner gets a clone, so later edits to the stored rule do not change a forward that
        // is already running.
        var runner = new ForwardRunner(rule.Clone(), host, _credentials, _askUser, helper, _log, _askTrust);
        runner.Changed += () => Changed?.Invoke();
        return runner;
    }

    public void Stop(Guid ruleId) => Runner(ruleId)?.Stop();

    /// <summary>Called when a host is removed: its forwards go with it.</summary>
    public void StopForHost(Guid hostId)
    {
        foreach (var r in _runners.Values.Where(r => r.Host.Id == hostId)) r.Stop();
    }

    public void Forget(Guid ruleId)
    {
        // The runner is removed from the map before it is stopped, so its later state changes are
        // no longer looked up by rule id.
        if (_runners.TryRemove(ruleId, out var runner)) runner.Stop();
    }

    /// <summary>On app exit, so no forward outlives the process that was holding it.</summary>
    public void StopAll()
    {
        foreach (var r in _runners.Values) r.Stop();
    }
}
