using System.Reflection;

namespace Torvono.Updates;

// The running build's version, read from the attributes stamped into the
// assembly when it is built.
public static class AppVersion
{
    // The release number, without the build metadata .NET appends.
    public static string Version { get; } = ReadVersion();

    // The monotonic ordering key: "latest" is the build that is newer than
    // what you have instead of doing version arithmetic on four numbers.
    // 0 means an unstamped local build.
    public static long Build { get; } = ReadBuild();

    /// <summary>
    /// Reads the informational version and cuts it at the first '+', so "1.4.2+abc123" becomes
    /// "1.4.2"; with no attribute the result is "0.0.0".
    /// </summary>
    private static string ReadVersion()
    {
        var raw = typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "0.0.0";
        // .NET appends the source revision as build metadata ("+sha").
        var plus = raw.IndexOf('+');
        return plus < 0 ? raw : raw[..plus];
    }

    /// <summary>
    /// A missing "TorvonoBuild" metadata entry or a value that is not a whole number both give 0.
    /// </summary>
    private static long ReadBuild() =>
        long.TryParse(typeof(AppVersion).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "TorvonoBuild")?.Value, out var b)
                ? b
                : 0;

    // Dotted comparison where a missing part counts as 0 and anything that is
    // not a number counts as 0. A version that will not parse must never
    // become a forced update.
    public static int Compare(string a, string b)
    {
        var pa = Parts(a);
        var pb = Parts(b);
        // Walks to the longer of the two lists and pads the shorter with zeros, so "1.2" and
        // "1.2.0" compare equal and "1.10" is newer than "1.9".
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var c = (i < pa.Length ? pa[i] : 0).CompareTo(i < pb.Length ? pb[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>
    /// Splitting on '-' and '+' as well as '.' means "2.0-beta" becomes [2, 0, 0], which compares
    /// equal to "2.0".
    /// </summary>
    private static long[] Parts(string v) =>
        v.Split('.', '-', '+')
         .Select(p => long.TryParse(p, out var n) ? n : 0)
         .ToArray();
}
