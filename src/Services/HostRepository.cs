using System.Collections.ObjectModel;
using Torvono.Models;

namespace Torvono.Services;

/// <summary>
/// Live, in-memory mirror of the stored data. All mutations go through here so the UI never needs to
/// reason about persistence, and every change is written back immediately — hosts are few and edits rare.
/// </summary>
public sealed class HostRepository
{
    private readonly HostStore _store;
    private readonly ICredentialStore? _credentials;

    public const int MaxLogEntries = 500;

    public ObservableCollection<Host> Hosts { get; }
    public ObservableCollection<Snippet> Snippets { get; }
    public ObservableCollection<ForwardRule> Forwards { get; }
    public ObservableCollection<LogEntry> Logs { get; }

    public HostRepository(HostStore store, ICredentialStore? credentials = null)
    {
        _store = store;
        _credentials = credentials;
        var snap = store.Load();
        Hosts = new ObservableCollection<Host>(snap.Hosts);
        Snippets = new ObservableCollection<Snippet>(snap.Snippets);
        Forwards = new ObservableCollection<ForwardRule>(snap.Forwards);
        Logs = new ObservableCollection<LogEntry>(snap.Logs);
    }

    /// <summary>
    /// Groups are trimmed, blank ones are dropped, and duplicates are removed regardless of case.
    /// The first spelling seen is kept, and the list is sorted.
    /// </summary>
    public IEnumerable<string> Groups =>
        Hosts.Select(h => h.Group.Trim()).Where(g => g.Length > 0)
             .Distinct(StringComparer.OrdinalIgnoreCase).Order();

    public void Add(Host host)
    {
        Hosts.Add(host);
        Save();
    }

    public void Update(Host edited)
    {
        // An edit for a host that is no longer present is ignored and nothing is saved.
        int i = IndexOf(edited.Id);
        if (i < 0) return;
        Hosts[i] = edited;
        Save();
    }

    public void Remove(Host host)
    {
        Hosts.Remove(host);
        // ToList takes a copy because the collection is modified while the matching rules are
        // removed.
        foreach (var f in Forwards.Where(r => r.HostId == host.Id).ToList()) Forwards.Remove(f);
        // Secrets are deleted together with the host, since they are stored under its id and
        // nothing else would reach them.
        _credentials?.DeleteAll(host.Id);
        Save();
    }

    // --- Snippets & forwards

    public void UpsertSnippet(Snippet snippet) { Upsert(Snippets, snippet, s => s.Id); Save(); }
    public void RemoveSnippet(Snippet snippet) { Snippets.Remove(snippet); Save(); }

    public void UpsertForward(ForwardRule rule) { Upsert(Forwards, rule, r => r.Id); Save(); }
    public void RemoveForward(ForwardRule rule) { Forwards.Remove(rule); Save(); }

    public Host? FindHost(Guid? id) =>
        id is { } g ? Hosts.FirstOrDefault(h => h.Id == g) : null;

    // --- Log

    /// <summary>
    /// Oldest entries are dropped first, and the cap is enforced on every write so the file on disk never
    /// grows beyond it.
    /// </summary>
    public void Log(LogLevel level, string host, string message)
    {
        Logs.Add(new LogEntry { Level = level, Host = host, Message = message });
        while (Logs.Count > MaxLogEntries) Logs.RemoveAt(0);
        Save();
    }

    public void ClearLog()
    {
        Logs.Clear();
        Save();
    }

    private static void Upsert<T>(ObservableCollection<T> list, T item, Func<T, Guid> id)
    {
        for (int i = 0; i < list.Count; i++)
            if (id(list[i]) == id(item)) { list[i] = item; return; }
        list.Add(item);
    }

    public Host Duplicate(Host host)
    {
        var copy = host.Clone();
        copy.Id = Guid.NewGuid();
        // The copy gets a new id, so it starts with no stored password or passphrase of its own.
        copy.Label = host.DisplayName + " copy";
        copy.CreatedAt = DateTime.UtcNow;
        copy.LastConnectedAt = null;
        Add(copy);
        return copy;
    }

    /// <summary>Where imported key files are written: next to the rest of Torvono's data.</summary>
    public static string KeyDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torvono", "keys");

    /// <summary>
    /// Merges hosts from another machine, skipping ones already present so importing a file you have
    /// already imported is harmless. Each imported host gets a <em>new</em> id, and its forwarding rules
    /// are pointed at it.
    /// <para>
    /// A host that fails validation is skipped and counted rather than aborting the whole file: one bad
    /// entry should not cost the user the rest, and the summary tells them what happened to it.
    /// </para>
    /// <para>
    /// <paramref name="into"/> may be a summary the caller has already started filling in, which is then
    /// carried forward rather than regenerated.
    /// </para>
    /// </summary>
    /// <param name="secrets">
    /// Restores the stored password and key passphrase for each imported host, matched by its <em>old</em>
    /// id. Without it the host arrives working and unable to log anyone in.
    /// </param>
    public HostTransfer.Summary Import(HostTransfer.Bundle bundle, HostTransfer.Summary? into = null,
        IReadOnlyDictionary<string, SecureExport.HostSecrets>? secrets = null, string? keyDirectory = null)
    {
        var summary = into ?? new HostTransfer.Summary();
        foreach (var incoming in bundle.Hosts)
        {
            // Captured BEFORE the new id below reassigns it: the sealed secrets are keyed by the old one.
            var oldId = incoming.Id;
            string name = incoming.DisplayName;
            // An RDP host may omit the username. Every other host must pass username validation.
            string? userProblem = incoming.Protocol == HostProtocol.Rdp && incoming.Username.Length == 0
                ? null
                : Validation.Username(incoming.Username);
            // The first failing check is reported in this order: hostname, then username, then
            // port.
            var problem = Validation.Hostname(incoming.Hostname) ?? userProblem ?? Validation.Port(incoming.Port);
            if (problem is not null)
            {
                summary.Invalid.Add($"{name} ({problem})");
                continue;
            }
            // Two hosts count as the same when hostname, username, port and protocol match
            // exactly, with case-sensitive string comparison. The label and other fields are not
            // compared.
            if (Hosts.Any(h => h.Hostname == incoming.Hostname && h.Username == incoming.Username
                               && h.Port == incoming.Port && h.Protocol == incoming.Protocol))
            {
                summary.Duplicates.Add(name);
                continue;
            }

            incoming.Id = Guid.NewGuid();
            incoming.CreatedAt = DateTime.UtcNow;
            incoming.LastConnectedAt = null;
            // Secret keys are looked up first in uppercase id form, then in the default lowercase
            // form.
            if (secrets is not null
                    && (secrets.TryGetValue(oldId.ToString().ToUpperInvariant(), out var sec)
                        || secrets.TryGetValue(oldId.ToString(), out sec)))
                Restore(sec, incoming, keyDirectory ?? KeyDirectory, summary);

            // The host is added to the collection after Restore, so the key path and secrets are
            // in place when the UI sees it.
            Hosts.Add(incoming);
            summary.AddedHosts++;

            // Rules are matched on the old id, before it is replaced by the new one.
            foreach (var rule in bundle.Forwards.Where(f => f.HostId == oldId))
            {
                rule.Id = Guid.NewGuid();
                rule.HostId = incoming.Id;
                Forwards.Add(rule);
                summary.AddedForwards++;
            }
        }
        // The whole import is saved once at the end, not once per host.
        Save();
        return summary;
    }

    /// <summary>
    /// Puts a host's sealed secrets back where they belong: into the credential store for the password
    /// and passphrase, into a key file on disk for the key.
    /// </summary>
    private void Restore(SecureExport.HostSecrets sec, Host host, string keyDirectory,
        HostTransfer.Summary summary)
    {
        // Without a credential store nothing is restored, not even the key file.
        if (_credentials is null) return;

        // A password is counted only when the store reports a successful write.
        if (sec.Password is { Length: > 0 } pw && _credentials.Set(host.Id, CredentialKind.Password, pw))
            summary.RestoredPasswords++;

        // The passphrase is restored whether or not a key file comes with it.
        if (sec.Passphrase is { Length: > 0 } pp)
            _credentials.Set(host.Id, CredentialKind.Passphrase, pp);

        if (sec.KeyFile is not { } key) return;

        // Only the file name part is kept, and invalid file name characters become '-', so the
        // name cannot point outside the key directory.
        var safe = new string(Path.GetFileName(key.Name)
            .Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '-' : c).ToArray());
        // Prefixing the first 8 characters of the new id keeps keys with the same name from
        // different hosts apart. An empty name falls back to "key".
        var path = Path.Combine(keyDirectory,
            host.Id.ToString()[..8] + "-" + (safe.Length == 0 ? "key" : safe));
        try
        {
            Directory.CreateDirectory(keyDirectory);
            File.WriteAllBytes(path, key.Data);
            // KeyPath is set only after the write succeeds.
            host.KeyPath = path;
            summary.RestoredKeys++;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without the file the host would have a dangling reference rather than a key. Say so
            // instead of importing a silently broken host.
            summary.Warnings.Add($"{host.DisplayName}: could not save the key file ({ex.Message}).");
        }
    }

    private int IndexOf(Guid id)
    {
        for (int i = 0; i < Hosts.Count; i++)
            if (Hosts[i].Id == id) return i;
        return -1;
    }

    private void Save() => _store.Save(new Snapshot
    {
        Hosts = Hosts.ToList(),
        Snippets = Snippets.ToList(),
        Forwards = Forwards.ToList(),
        Logs = Logs.TakeLast(MaxLogEntries).ToList(),
    });
}
