namespace Torvono.Licensing;

/// <summary>
/// Days left in a trial, from the grant's expiry, and the banner that shows them.
/// </summary>
public static class TrialPolicy
{
    /// <summary>The trial's length, the most days the banner shows.</summary>
    public const int LengthDays = 30;

    /// <summary>30, 29 … 1 while it runs; 0 once the trial has ended, never negative.</summary>
    public static int DaysLeft(DateTime? exp, DateTime now)
    {
        if (exp is not { } e) return 0;
        var days = (e - now).TotalDays;
        // Rounds up, so 29.2 days reads 30 and 0.1 days reads 1; exactly zero or less reads 0.
        return days <= 0 ? 0 : (int)Math.Ceiling(days);
    }

    /// <summary>
    /// Null (a paid key or no token) and 0 both hide the banner.
    /// </summary>
    public static bool ShowsBanner(int? daysLeft) => daysLeft is >= 1 and <= LengthDays;

    public static string BannerText(int daysLeft)
        => daysLeft == 1 ? "Free trial: 1 day left" : $"Free trial: {daysLeft} days left";
}
