using System.Globalization;

namespace Torvono.Services;

/// <summary>How much of one resource (memory, swap, a disk) is in use, in bytes.</summary>
public sealed record UsageStat(double Used, double Total)
{
    public double Free => Math.Max(0, Total - Used);

    /// <summary>Clamped to 0..1, so a host reporting more used than total still draws a full bar.</summary>
    public double Fraction => Total > 0 ? Math.Clamp(Used / Total, 0, 1) : 0;

    public int Percent => (int)Math.Round(Fraction * 100);

    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>A size in 1024 steps, one decimal below ten: "512 MB", "1.5 GB", "50 GB".</summary>
    public static string Bytes(double bytes)
    {
        var unit = 0;
        while (Math.Abs(bytes) >= 1024 && unit < Units.Length - 1) { bytes /= 1024; unit++; }
        return bytes.ToString(Math.Abs(bytes) < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + Units[unit];
    }
}
