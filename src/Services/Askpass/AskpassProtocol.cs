using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torvono.Models;

namespace Torvono.Services.Askpass;

/// <summary>
/// A question the SSH client asked through SSH_ASKPASS. Kind is null when the
/// prompt is something we do not store, for example a host key confirmation.
/// </summary>
public sealed record PromptRequest(string Prompt, CredentialKind? Kind, bool Secret,
                                   string HostName = "");

/// <param name="Remember">Only meaningful when Kind is not null.</param>
public sealed record PromptReply(string Value, bool Remember);

/// <summary>
/// Turns one SSH client question into a line we can answer: which secret it is
/// about, and what to reply.
/// </summary>
public sealed class AskpassResponder
{
    private readonly Host _host;
    private readonly ICredentialStore _store;
    private readonly Func<PromptRequest, Task<PromptReply?>> _askUser;
    /// <summary>
    /// Each stored secret kind is offered once per responder; a second prompt of that kind means it
    /// was rejected, so the user is asked instead.
    /// </summary>
    private readonly HashSet<CredentialKind> _used = new();

    public AskpassResponder(Host host, ICredentialStore store,
                            Func<PromptRequest, Task<PromptReply?>> askUser)
    {
        _host = host; _store = store; _askUser = askUser;
    }

    public static CredentialKind? Classify(string prompt)
    {
        // Passphrase is tested first because a prompt could mention both words.
        if (prompt.Contains("passphrase", StringComparison.OrdinalIgnoreCase))
            return CredentialKind.Passphrase;
        if (prompt.Contains("password", StringComparison.OrdinalIgnoreCase))
            return CredentialKind.Password;
        return null;
    }

    /// <summary>
    /// The line to send back, or null when the user cancels.
    /// </summary>
    public async Task<string?> AnswerAsync(string prompt)
    {
        var kind = Classify(prompt);
        if (kind is { } k && !_used.Contains(k))
            if (_store.Get(_host.Id, k) is { } stored)
            {
                _used.Add(k);
                return stored;
            }

        // Confirmation prompts like host key "(yes/no...)" are shown in the clear; anything else
        // is masked.
        var secret = !prompt.Contains("(yes/no", StringComparison.OrdinalIgnoreCase);
        var reply = await _askUser(new PromptRequest(prompt, kind, secret, _host.DisplayName));
        if (reply is null) return null;
        // Empty replies are never stored, and prompts with no kind are never stored even if
        // Remember is set.
        if (kind is { } kindToStore && reply.Remember && reply.Value.Length > 0)
            _store.Set(_host.Id, kindToStore, reply.Value);
        return reply.Value;
    }
}

/// <summary>
/// Local named pipe the helper exe (the SSH_ASKPASS program) talks to.
/// Handlers run on thread-pool threads.
/// </summary>
public sealed class AskpassServer
{
    public static AskpassServer Shared { get; } = new();

    private readonly ConcurrentDictionary<string, Func<string, Task<string?>>> _handlers = new();
    private readonly object _gate = new();
    private string? _pipeName;
    public const string TokenVariable = "TORVONO_ASKPASS_TOKEN";
    public const string PipeVariable = "TORVONO_ASKPASS_PIPE";

    /// <summary>
    /// The environment for one SSH launch. The prompt text arrives as the
    /// helper's arguments.
    /// </summary>
    public Dictionary<string, string> Register(string token,
                                               Func<string, Task<string?>> handler,
                                               string helperExe)
    {
        Start();
        // A repeated token replaces the earlier handler.
        _handlers[token] = handler;
        return new Dictionary<string, string>
        {
            ["SSH_ASKPASS"] = helperExe,
            // ssh uses the helper even when a terminal is attached.
            ["SSH_ASKPASS_REQUIRE"] = "force",
            [PipeVariable] = _pipeName!,
            [TokenVariable] = token,
        };
    }

    public void Unregister(string token) => _handlers.TryRemove(token, out _);

    /// <summary>
    /// 24 random bytes give a 48 character hex token.
    /// </summary>
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private void Start()
    {
        lock (_gate)
        {
            // The name is set once under the lock, so only the first caller reaches Task.Run and
            // one accept loop runs.
            if (_pipeName is not null) return;
            _pipeName = $"torvono-askpass-{Environment.ProcessId}-{Guid.NewGuid():N}";
        }
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            // A new instance is created before each accept; -1 allows unlimited instances so
            // several helpers can be served at once.
            var pipe = new NamedPipeServerStream(_pipeName!, PipeDirection.InOut, -1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await pipe.WaitForConnectionAsync();
            }
            catch (IOException) { pipe.Dispose(); continue; }
            // Serving runs off the loop so a slow user prompt does not block the next connection.
            _ = Task.Run(() => Serve(pipe));
        }
    }

    private async Task Serve(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                var utf8 = new UTF8Encoding(false);
                using var reader = new StreamReader(pipe, utf8, false, 4096, leaveOpen: true);
                using var writer = new StreamWriter(pipe, utf8, 4096, leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync();
                string? answer = null;
                // Lines over 16384 chars or a closed stream are not parsed and get ok=false.
                if (line is { Length: <= 16384 })
                {
                    using var doc = JsonDocument.Parse(line);
                    var token = doc.RootElement.GetProperty("token").GetString() ?? "";
                    var prompt = doc.RootElement.GetProperty("prompt").GetString() ?? "";
                    // An unknown or unregistered token gets ok=false without calling any handler.
                    if (_handlers.TryGetValue(token, out var h))
                        answer = await h(prompt);
                }
                // A null answer (user canceled) is sent as ok=false, which makes the helper exit
                // with 1.
                await writer.WriteLineAsync(JsonSerializer.Serialize(new { ok = answer is not null, answer }));
            }
            catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // The client went away (canceled or crashed); SSH gets EOF.
            }
        }
    }
}

/// <summary>
/// Client side, run when Torvono.exe is launched as SSH_ASKPASS by ssh.
/// Answers one prompt on stdout and exits.
/// </summary>
public static class AskpassClient
{
    public static bool IsHelperInvocation =>
        Environment.GetEnvironmentVariable(AskpassServer.TokenVariable) is { Length: > 0 };

    public static int Run(string[] args)
    {
        var pipeName = Environment.GetEnvironmentVariable(AskpassServer.PipeVariable);
        var token = Environment.GetEnvironmentVariable(AskpassServer.TokenVariable);
        // Exit code 1 with nothing on stdout is what ssh treats as a failed askpass.
        if (string.IsNullOrEmpty(pipeName) || string.IsNullOrEmpty(token)) return 1;

        // ssh passes the prompt text as arguments; they are rejoined with single spaces.
        var prompt = string.Join(' ', args);
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.CurrentUserOnly);
            // Waits up to 5000 ms for the pipe; a TimeoutException then ends with exit code 1.
            pipe.Connect(5000);
            var utf8 = new UTF8Encoding(false);
            using var reader = new StreamReader(pipe, utf8, false, 4096, leaveOpen: true);
            using var writer = new StreamWriter(pipe, utf8, 4096, leaveOpen: true) { AutoFlush = true };
            writer.WriteLine(JsonSerializer.Serialize(new { token, prompt }));
            var line = reader.ReadLine();
            if (line is null) return 1;
            using var doc = JsonDocument.Parse(line);
            if (!doc.RootElement.GetProperty("ok").GetBoolean()) return 1;
            // Readiness probe: a positive reply is enough, nothing is printed.
            if (prompt == SshCommand.ReadyPrompt) return 0;
            var answer = doc.RootElement.GetProperty("answer").GetString() ?? "";
            using var stdout = Console.OpenStandardOutput();
            // ssh reads the answer up to the newline added here.
            var bytes = utf8.GetBytes(answer + "\n");
            stdout.Write(bytes, 0, bytes.Length);
            stdout.Flush();
            return 0;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or JsonException or UnauthorizedAccessException)
        {
            return 1;
        }
    }
}
