using System.IO;
using System.Text.Json;
using Torvono.Models;

namespace Torvono.Services;

/// <summary>
/// Reads and writes the single JSON document holding all hosts. One file keeps backup and import trivial;
/// credentials never appear here, so the file can be shared without leaking secrets.
/// </summary>
public sealed class HostStore
{
    private readonly string _path;

    /// <param name="dir">Override for tests; defaults to <c>%AppData%\Torvono</c>.</param>
    public HostStore(string? dir = null)
    {
        if (dir is null)
        {
            // This is where Windows keeps per-user application data.
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "Torvono");
        }
        // The directory is created up front so that Save can write without checking for it.
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "data.json");
    }

    public Snapshot Load()
    {
        if (!File.Exists(_path)) return new Snapshot();
        try
        {
            // A JSON "null" document deserialises to null and is treated like a missing file.
            return JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(_path), Json.Options) ?? new Snapshot();
        }
        catch (JsonException)
        {
            // A corrupt file must not brick the app; keep it for inspection and start fresh.
            File.Copy(_path, _path + ".bad", overwrite: true);
            return new Snapshot();
        }
    }

    public void Save(Snapshot snapshot)
    {
        // Write-then-rename so a crash mid-write can never leave a truncated file behind.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot, Json.Options));
        // The temporary file sits in the same directory, so the move is a rename on the same
        // volume.
        File.Move(tmp, _path, overwrite: true);
    }
}
