using System;
using System.IO;
using System.Text.Json;

namespace Torvono.Services;

/// <summary>
/// UI state that is not a host's, kept in ui.json in the app data folder.
/// </summary>
public sealed class UiSettings
{
    private static UiSettings? s_current;

    public bool SnippetsOpen { get; set; }

    /// <summary>Overrides the settings file. Tests only; <see cref="Reset()"/> clears the loaded copy.</summary>
    internal static string? PathOverride { get; set; }

    private static string FilePath => PathOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torvono", "ui.json");

    /// <summary>
    /// Loaded on first use and then shared; Save writes this one instance.
    /// </summary>
    public static UiSettings Current => s_current ??= Load();

    /// <summary>Fired by <see cref="Save"/> so a window restyles without being asked to.</summary>
    public static event Action? Changed;

    private static UiSettings Load()
    {
        try
        {
            // A missing, unreadable or malformed file gives defaults instead of an error;
            // properties missing from the JSON keep their defaults.
            return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(FilePath)) ?? new UiSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new UiSettings();
        }
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Write failures are swallowed, so the in-memory settings still apply for this run.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Current));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // Raised even when the write failed, since Current has already changed.
        Changed?.Invoke();
    }

    /// <summary>Back to nothing loaded, so the next <see cref="Current"/> re-reads the file. Tests only.</summary>
    internal static void Reset() => s_current = null;

    /// <summary>Keeps a panel width between 240 and 520.</summary>
    public static double ClampPanel(double width) => Math.Min(520, Math.Max(240, width));

    /// <summary>Whether the terminal follows dark or light.</summary>
    public bool TerminalDark { get; set; } = true;

    /// <summary>Offer the history completion popup while typing a command.</summary>
    public bool SuggestCommands { get; set; } = true;

    /// <summary>
    /// How the host list arranges its rows, e.g. "cards". A string rather than an enum,
    /// so a value this build does not know cannot make the whole file fail to load.
    /// </summary>
    public string HostsLayout { get; set; } = "cards";

    public bool InspectorOpen { get; set; } = true;

    /// <summary>The inspector's width, so widening it survives a restart.</summary>
    public double InspectorWidth { get; set; } = 300;

    /// <summary>The snippet list's width, for the same reason.</summary>
    public double SnippetsWidth { get; set; } = 280;
}
