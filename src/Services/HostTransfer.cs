/*
 * Converts hosts to and from transfer files. Export and ExportEncrypted both build the bundle
 * through MakeBundle and serialize it with the shared Json options; the encrypted form also holds
 * credentials collected from the store and is sealed with a passphrase. ParseFile chooses a path
 * per file: the .rdp extension goes to ParseRdp, encrypted content loops on a passphrase prompt,
 * and anything else is decoded and checked by Parse. Summary turns an import outcome into
 * user-facing text.
 */
using System.IO.Compression;
using System.Text.Json;
using Torvono.Models;
namespace Torvono.Services;
public static class HostTransfer
{
    /// <summary>
    /// Written into every exported bundle; Parse rejects any file whose format field differs.
    /// </summary>
    public const string Format = "torvono-hosts";
    public sealed class Bundle
    {
        public string Format { get; set; } = "";
        public int Version { get; set; } = 1;
        public List<Host> Hosts { get; set; } = [];
        public List<ForwardRule> Forwards { get; set; } = [];
    }
    public sealed class TransferException : Exception { public TransferException(string message) : base(message) { } }
    public sealed class Summary
    {
        public int AddedHosts, AddedForwards, RestoredPasswords, RestoredKeys;
        /// <summary>
        /// Text joins these into paragraphs separated by blank lines, in the order counts,
        /// duplicates, invalid, warnings, then credentials.
        /// </summary>
        public List<string> Duplicates = [], Invalid = [], Warnings = [];
        public string Text
        {
            get
            {
                var lines = new List<string>();
                // For 1 host and 2 forwards this gives "Imported 1 host and 2 port forwards."
                lines.Add($"Imported {AddedHosts} host{(AddedHosts == 1 ? "" : "s")} and {AddedForwards} port forward{(AddedForwards == 1 ? "" : "s")}.");
                if (Duplicates.Count > 0) lines.Add("Already in Torvono, skipped: " + string.Join(", ", Duplicates));
                if (Invalid.Count > 0)    lines.Add("Could not import: " + string.Join(", ", Invalid));
                lines.AddRange(Warnings);
                // When nothing was restored, a reminder to re-enter passwords replaces the count
                // line.
                if (RestoredPasswords + RestoredKeys > 0)
                    lines.Add($"Restored {RestoredPasswords} password{(RestoredPasswords == 1 ? "" : "s")} and {RestoredKeys} key file{(RestoredKeys == 1 ? "" : "s")}.");
                else
                    lines.Add("Passwords are not included. Enter them again on the first connection.");
                return string.Join("\n\n", lines);
            }
        }
    }

    public static string SuggestedFileName(IReadOnlyList<Host> hosts)
    {
        // With no hosts or several, the generic name is used. One host gives "<name>.torvono.json"
        // with invalid filename characters replaced by '-'.
        if (hosts.Count != 1) return "torvono-hosts.json";
        return Sanitize(hosts[0].DisplayName) + ".torvono.json";
    }
    /// <summary>
    /// Which characters are replaced depends on the platform's invalid set; "web/01" becomes
    /// "web-01" everywhere, and an empty name gives ".torvono.json".
    /// </summary>
    private static string Sanitize(string s) => string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));

    private static Bundle MakeBundle(IEnumerable<Host> hosts, IEnumerable<ForwardRule>? forwards)
    {
        // LastConnectedAt is cleared on each clone so connection history is not written to the
        // file.
        var cleanHosts = hosts.Select(h => { var c = h.Clone(); c.LastConnectedAt = null; return c; }).ToList();
        var ids = cleanHosts.Select(h => h.Id).ToHashSet();
        // A null forwards list yields none; forwards with no HostId, or whose host is not in this
        // export, are dropped so the bundle never points at a missing host.
        var cleanForwards = (forwards ?? Enumerable.Empty<ForwardRule>()).Where(f => f.HostId is { } hid && ids.Contains(hid)).ToList();
        return new Bundle { Format = Format, Hosts = cleanHosts, Forwards = cleanForwards };
    }
    public static string Export(IEnumerable<Host> hosts, IEnumerable<ForwardRule>? forwards = null) =>
        JsonSerializer.Serialize(MakeBundle(hosts, forwards), Json.Options);

    /// <summary>
    /// The returned names come from SecureExport.Collect and are passed back unchanged for the
    /// caller to report.
    /// </summary>
    public static (string File, List<string> SkippedNames) ExportEncrypted(IReadOnlyList<Host> hosts, IEnumerable<ForwardRule> forwards, string passphrase, ICredentialStore credentials)
    {
        var (secrets, skipped) = SecureExport.Collect(hosts, credentials);
        var payload = new SecureExport.Payload { Bundle = MakeBundle(hosts, forwards), Secrets = secrets };
        return (SecureExport.Seal(payload, passphrase), skipped);
    }

    public static Bundle Parse(string text)
    {
        try
        {
            var b = JsonSerializer.Deserialize<Bundle>(text, Json.Options);
            // A JSON null literal, a missing format field and malformed JSON all give the same
            // message, so the user sees one error for any unusable file.
            if (b is null || b.Format != Format) throw new TransferException("This file is not a Torvono host export or a Remote Desktop (.rdp) file.");
            return b;
        }
        catch (JsonException) { throw new TransferException("This file is not a Torvono host export or a Remote Desktop (.rdp) file."); }
    }

    public sealed class Loaded
    {
        public Bundle Bundle { get; init; } = new();
        public List<string> Warnings { get; init; } = [];
        public Dictionary<string, SecureExport.HostSecrets> Secrets { get; init; } = [];
    }
    public sealed class CancelledException : Exception { public CancelledException() : base("Import cancelled.") { } }

    /// <summary>
    /// askPassphrase gets true after a wrong passphrase; a null result, or a null callback on an
    /// encrypted file, ends the import with CancelledException.
    /// </summary>
    public static Loaded ParseFile(string path, Func<bool, string>? askPassphrase = null)
    {
        var data = File.ReadAllBytes(path);
        // The extension is checked before content, so an .rdp file is never tried as encrypted or
        // JSON; its bundle keeps an empty Format because Parse is not called.
        if (Path.GetExtension(path).Equals(".rdp", StringComparison.OrdinalIgnoreCase))
        {
            var (host, warnings) = ParseRdp(DecodeText(data), Path.GetFileNameWithoutExtension(path));
            return new Loaded { Bundle = new Bundle { Hosts = [host] }, Warnings = warnings };
        }
        if (SecureExport.IsEncrypted(data))
        {
            var wrong = false;
            while (true)
            {
                var pass = askPassphrase?.Invoke(wrong);
                if (pass is null) throw new CancelledException();
                try { var p = SecureExport.Open(data, pass); return new Loaded { Bundle = p.Bundle, Secrets = p.Secrets }; }
                catch (SecureExport.OpenException ex) when (ex.WrongPassphrase) { wrong = true; }
                catch (SecureExport.OpenException ex) { throw new TransferException(ex.Message); }
            }
        }
        return new Loaded { Bundle = Parse(DecodeText(data)) };
    }

    public static (Host Host, List<string> Warnings) ParseRdp(string text, string label, string? username = null)
    {
        var fields = new Dictionary<string, string>();
        // A leading byte-order mark character is removed so the first key is not polluted by it.
        foreach (var line in text.TrimStart('\uFEFF').Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(':', 3);
            if (parts.Length == 3) fields[parts[0].Trim().ToLowerInvariant()] = parts[2].Trim();
        }
        var full = fields.GetValueOrDefault("full address", "");
        if (full.Length == 0) throw new TransferException("This file is not a Torvono host export or a Remote Desktop (.rdp) file.");

        // A port inside the full address, parsed below, overrides both this field and the default.
        var port = int.TryParse(fields.GetValueOrDefault("server port"), out var p) ? p : DefaultPort.For(HostProtocol.Rdp);
        // "[fe80::1]:3390" gives host "fe80::1" and port 3390; a "[" without "]" yields -1 and
        // falls through to the colon check.
        var close = full.StartsWith('[') ? full.IndexOf(']') : -1;
        if (close > 0)
        {
            if (int.TryParse(full[(close + 1)..].TrimStart(':'), out var addressPort)) port = addressPort;
            full = full[1..close];
        }
        else if (full.Count(c => c == ':') == 1)
        {
            // Only a single colon is read as host:port, so a bare IPv6 address stays whole; a
            // non-numeric suffix is still cut off but leaves the port unchanged.
            var colon = full.IndexOf(':');
            if (int.TryParse(full[(colon + 1)..], out var addressPort)) port = addressPort;
            full = full[..colon];
        }

        // An explicit username argument wins over the file's, skipping empty strings; the label is
        // dropped when it just repeats the hostname.
        var host = new Host
        {
            Hostname = full,
            Port = port,
            Username = new[] { username, fields.GetValueOrDefault("username") }.FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "",
            Os = HostOS.Windows,
            Protocol = HostProtocol.Rdp,
            Label = label == full ? "" : label,
        };
        var warnings = new List<string>();
        // Gateway settings are not carried over; only a warning records them.
        if (fields.GetValueOrDefault("gatewayhostname") is { Length: > 0 } gw)
            warnings.Add($"{host.DisplayName} uses an RDP gateway ({gw}). Torvono connects directly and ignores it.");
        if (host.Username.Length == 0) warnings.Add($"{host.DisplayName} has no username. Open it and add one before connecting.");
        return (host, warnings);
    }

    private static string DecodeText(byte[] data)
    {
        // UTF-16 little-endian byte-order mark; decoding starts after it.
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return System.Text.Encoding.Unicode.GetString(data, 2, data.Length - 2);
        // UTF-16 big-endian byte-order mark.
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) return System.Text.Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
        // Without a mark, a zero byte in the first 64 bytes is taken to mean UTF-16 little-endian,
        // since ASCII text stored that way has zero high bytes.
        if (data.Take(64).Contains((byte)0)) return System.Text.Encoding.Unicode.GetString(data);
        // Otherwise UTF-8, skipping its three-byte mark when present.
        var skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
        return System.Text.Encoding.UTF8.GetString(data, skip, data.Length - skip);
    }
}
