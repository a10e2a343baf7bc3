using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torvono.Models;

/// <summary>
/// camelCase string encoding for enum values; integer values are still accepted
/// when reading.
/// </summary>
public sealed class CamelEnumConverter<T> : JsonStringEnumConverter<T> where T : struct, Enum
{
    /// <summary>
    /// Writing uses camelCase names, e.g. Rdp becomes "rdp"; reading also takes raw integers.
    /// </summary>
    public CamelEnumConverter() : base(JsonNamingPolicy.CamelCase, allowIntegerValues: true) { }
}

/// <summary>A remote machine (SSH or RDP).</summary>
public sealed class Host
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = "";      // name shown in the UI
    public string Hostname { get; set; } = "";
    /// <summary>
    /// The default 22 suits SSH; DefaultPort.For gives 3389 for RDP.
    /// </summary>
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public string Group { get; set; } = "";      // empty = ungrouped
    public List<string> Tags { get; set; } = new();

    public HostOS Os { get; set; }
    [JsonPropertyName("proto")] public HostProtocol Protocol { get; set; }
    public AuthMethod Auth { get; set; }
    /// <summary>RDP desktop zoom, 100 = native, 150 = 150%.</summary>
    public int RdpScale { get; set; } = 100;
    public string KeyPath { get; set; } = "";    // empty = none (agent or password)

    /// <summary>Remote OS id.</summary>
    public string OsID { get; set; } = "";
    /// <summary>Remote OS version, shown in the row subtitle.</summary>
    public string OsVersion { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastConnectedAt { get; set; }

    /// <summary>
    /// Blank or whitespace Label falls back to Hostname.
    /// </summary>
    [JsonIgnore] public string DisplayName =>
        string.IsNullOrWhiteSpace(Label) ? Hostname : Label;

    [JsonIgnore] public string GroupName =>
        string.IsNullOrWhiteSpace(Group) ? "Ungrouped" : Group.Trim();

    /// <summary>
    /// Unlike RowSubtitle, the "@" is dropped when Username is empty.
    /// </summary>
    [JsonIgnore] public string Subtitle =>
        $"{(Protocol == HostProtocol.Rdp ? "RDP" : "SSH")} · {(Username.Length > 0 ? Username + "@" : "")}{Hostname}:{Port}";

    [JsonIgnore] public string TagsText => string.Join("  ", Tags.Select(t => "#" + t));

    [JsonIgnore] public string TagsJoined => string.Join(", ", Tags);

    [JsonIgnore] public IEnumerable<string> TopTags => Tags.Take(3);

    [JsonIgnore] public string RowSubtitle =>
        $"{Username}@{Hostname}:{Port}" + (OsVersion.Length == 0 ? "" : "  ·  " + OsVersion);

    public Host Clone()
    {
        // MemberwiseClone shares references, so Tags is copied to keep edits on the clone off the
        // original.
        var c = (Host)MemberwiseClone();
        c.Tags = new List<string>(Tags);
        return c;
    }
}

public static class DefaultPort
{
    public static int For(HostProtocol p) => p == HostProtocol.Rdp ? 3389 : 22;
}

/// <summary>A reusable command.</summary>
public sealed class Snippet
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string Category { get; set; } = "";
    public string Note { get; set; } = "";

    [JsonIgnore] public string CategoryName =>
        string.IsNullOrWhiteSpace(Category) ? "Uncategorized" : Category.Trim();

    /// <summary>True while it still contains &lt;...&gt; placeholders to fill in.</summary>
    [JsonIgnore] public bool NeedsEditing =>
        System.Text.RegularExpressions.Regex.IsMatch(Command, @"<[A-Za-z_-]+>");

    /// <summary>
    /// Shallow copy is enough since every member is a string or value type.
    /// </summary>
    public Snippet Clone() => (Snippet)MemberwiseClone();
}

/// <summary>A port forwarding rule.</summary>
public sealed class ForwardRule
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Empty = not tied to a host.</summary>
    [JsonPropertyName("hostID")]
    public Guid? HostId { get; set; }
    public string Label { get; set; } = "";
    public ForwardKind Kind { get; set; }

    /// <summary>Port bound on localhost (L, D) or on the remote side (R).</summary>
    public int BindPort { get; set; } = 8080;
    public string DestHost { get; set; } = "localhost";
    public int DestPort { get; set; } = 80;

    [JsonIgnore] public string KindTitle => Kind switch
    {
        ForwardKind.Local => "Local (-L)",
        ForwardKind.Remote => "Remote (-R)",
        _ => "Dynamic SOCKS (-D)"
    };

    /// <summary>Human readable, picks the form: L/R forwards vs D proxy.</summary>
    [JsonIgnore] public string Summary => Kind switch
    {
        ForwardKind.Local => $"localhost:{BindPort} → {DestHost}:{DestPort}",
        ForwardKind.Remote => $"remote:{BindPort} → {DestHost}:{DestPort}",
        _ => $"SOCKS proxy on localhost:{BindPort}"
    };

    /// <summary>
    /// All members are value types or strings, so a shallow copy is independent.
    /// </summary>
    public ForwardRule Clone() => (ForwardRule)MemberwiseClone();
}

/// <summary>One app log entry.</summary>
public sealed class LogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Date { get; set; } = DateTime.UtcNow;

    /// <summary>Host name at the time, so the log reads right and survives deletes.</summary>
    public string Host { get; set; } = "";

    public LogLevel Level { get; set; }
    public string Message { get; set; } = "";

    /// <summary>
    /// Stored as UTC and converted to local time only for display; invariant culture keeps the
    /// format fixed.
    /// </summary>
    [JsonIgnore] public string When =>
        Date.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss",
                                    System.Globalization.CultureInfo.InvariantCulture);

    [JsonIgnore] public string Line => $"{When} · {Host}";
}

/// <summary>Catalog file shape: hosts, snippets, forwards and logs.</summary>
public sealed class Snapshot
{
    public List<Host> Hosts { get; set; } = new();
    public List<Snippet> Snippets { get; set; } = new();
    public List<ForwardRule> Forwards { get; set; } = new();
    public List<LogEntry> Logs { get; set; } = new();
}
