namespace Torvono.Views;

/// <summary>Terminals that can be listed and brought to the front.</summary>
public interface ITerminalTargets
{
    /// <summary>
    /// Each entry pairs a string with its view; Activate expects a view taken from this list.
    /// </summary>
    IReadOnlyList<(string Name, TerminalView View)> Terminals { get; }
    void Activate(TerminalView view);
}

/// <summary>Transport a terminal tab runs through. Only the tab kind selects one.</summary>
public enum SessionKind { Shell, Sftp }

/// <summary>
/// VerifyingHostKey comes before Connecting, so the host key is settled before the session counts
/// as connecting.
/// </summary>
public enum SessionState { Idle, VerifyingHostKey, Connecting, Connected, Failed, Closed }
