namespace Torvono.Services;

/// <summary>
/// Commands entered in terminal tabs, for suggestions while typing. Kept on this PC, one command a
/// line and oldest first, in the app data folder, so the suggestions survive a restart.
/// </summary>
public sealed class CommandHistory
{
    // The oldest commands are dropped past this many, so the file cannot grow without end.
    private const int Limit = 1000;

    private static CommandHistory? s_shared;
    private readonly List<string> _commands;

    private CommandHistory(List<string> commands) => _commands = commands;

    /// <summary>Overrides the history file. Tests only; <see cref="Reset()"/> clears the loaded copy.</summary>
    internal static string? PathOverride { get; set; }

    private static string FilePath => PathOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torvono", "history.txt");

    /// <summary>Loaded on first use and shared by every tab.</summary>
    public static CommandHistory Shared => s_shared ??= new CommandHistory(Load());

    /// <summary>Back to nothing loaded, so the next <see cref="Shared"/> re-reads the file. Tests only.</summary>
    internal static void Reset() => s_shared = null;

    public void Record(string command)
    {
        // A command used again moves to the most recent place rather than being listed twice.
        _commands.Remove(command);
        _commands.Add(command);
        if (_commands.Count > Limit) _commands.RemoveRange(0, _commands.Count - Limit);
        Save();
    }

    /// <summary>
    /// Up to <paramref name="max"/> commands that go on from <paramref name="prefix"/>, most recent
    /// first. Nothing is offered for an empty line.
    /// </summary>
    public List<string> Suggestions(string prefix, int max) =>
        prefix.Trim().Length == 0
            ? []
            : Enumerable.Reverse(_commands)
                .Where(c => c.Length > prefix.Length && c.StartsWith(prefix, StringComparison.Ordinal))
                .Take(max)
                .ToList();

    public void Clear()
    {
        _commands.Clear();
        try { File.Delete(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static List<string> Load()
    {
        try
        {
            return File.ReadAllLines(FilePath).Where(l => l.Length > 0).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable file is an empty history.
            return [];
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllLines(FilePath, _commands);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The command still counts for this run; only keeping it failed.
        }
    }
}
