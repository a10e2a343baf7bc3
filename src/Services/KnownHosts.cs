namespace Torvono.Services;

/// <summary>
/// The app's own known_hosts file, in OpenSSH's format, under %AppData%\Torvono. ssh is pointed
/// at it with StrictHostKeyChecking=yes, so what is written here is exactly what ssh accepts.
/// </summary>
public static class KnownHosts
{
    /// <summary>Overrides the file. Tests only.</summary>
    internal static string? PathOverride { get; set; }

    public static string FilePath => PathOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torvono", "known_hosts");

    // Writes from a terminal tab, a forward and the Known Hosts screen may overlap.
    private static readonly SemaphoreSlim s_write = new(1, 1);

    /// <summary>Every key line of the file; comments, markers and malformed lines are skipped.</summary>
    public static List<KnownHostEntry> Load()
    {
        try { return File.ReadAllLines(FilePath).Select(Parse).OfType<KnownHostEntry>().ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>"host[,host…] keytype base64-blob [comment]"; null for anything else.</summary>
    public static KnownHostEntry? Parse(string line)
    {
        var f = line.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 3 || f[0].StartsWith('#') || f[0].StartsWith('@')) return null;
        return new KnownHostEntry(line.Trim(), f[0], f[1], f[2]);
    }

    /// <summary>The entries whose host field names <paramref name="host"/> (as OpenSSH writes it).</summary>
    public static List<KnownHostEntry> For(string host) =>
        Load().Where(e => Names(e, host)).ToList();

    /// <summary>Drops every line that names the host, then adds the given keys under its name.</summary>
    public static Task ReplaceAsync(string host, IEnumerable<KnownHostEntry> keys) =>
        RewriteAsync(e => !Names(e, host), keys.Select(k => $"{host} {k.KeyType} {k.Blob}"));

    public static Task RemoveAsync(KnownHostEntry entry) =>
        RewriteAsync(e => e.Line != entry.Line, []);

    private static bool Names(KnownHostEntry entry, string host) =>
        entry.Host.Split(',').Contains(host, StringComparer.OrdinalIgnoreCase);

    private static async Task RewriteAsync(Func<KnownHostEntry, bool> keep, IEnumerable<string> added)
    {
        await s_write.WaitAsync();
        try
        {
            var lines = File.Exists(FilePath) ? await File.ReadAllLinesAsync(FilePath) : [];
            // Lines that are not entries (comments, markers) stay as they were.
            var kept = lines.Where(l => Parse(l) is not { } e || keep(e));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await File.WriteAllTextAsync(FilePath, string.Concat(kept.Concat(added).Select(l => l + "\n")));
        }
        finally { s_write.Release(); }
    }
}
