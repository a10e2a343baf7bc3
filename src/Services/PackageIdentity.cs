using System.Runtime.InteropServices;

namespace Torvono.Services;

/// <summary>Whether this process runs as a packaged (MSIX) app, which the Store updates instead.</summary>
public static class PackageIdentity
{
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, IntPtr packageFullName);

    private static readonly Lazy<bool> s_isPackaged = new(() =>
    {
        try
        {
            // With no buffer the call reports only whether there is a name to give: an unpackaged
            // process gets APPMODEL_ERROR_NO_PACKAGE, a packaged one a buffer-too-small error.
            var length = 0;
            return GetCurrentPackageFullName(ref length, IntPtr.Zero) != AppModelErrorNoPackage;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Windows before 8, or no Windows at all.
            return false;
        }
    });

    public static bool IsPackaged => s_isPackaged.Value;
}
