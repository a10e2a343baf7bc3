/*
 * Finds a creatable RDP ActiveX control class and relays that control's COM callbacks as .NET
 * events. FindClsid walks a fixed candidate list, checks the registry, then test-creates each one
 * and caches the first that works. RdpEventSink turns each control callback into the matching C#
 * event. The other helpers split a domain-qualified username and turn the integer from
 * Disconnected into a message through DescribeDisconnect.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Torvono.Services.Rdp;

// ----- events between the COM control and C# --------------------------------

/// <summary>
/// COM sink for IMsTscAxEvents. The control calls OnConnecting/OnConnected/
/// OnLoginComplete/OnDisconnected/... and each call raises the matching event.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class RdpEventSink : IMsTscAxEvents
{
    public event Action? Connecting;
    public event Action? Connected;
    public event Action? LoginComplete;
    /// <summary>
    /// Carries the control's disconnect reason code unchanged, ready for
    /// RdpControl.DescribeDisconnect.
    /// </summary>
    public event Action<int>? Disconnected;
    public event Action? EnterFullScreen;
    public event Action? LeaveFullScreen;

    public void OnEnterFullScreenMode() => EnterFullScreen?.Invoke();
    public void OnLeaveFullScreenMode() => LeaveFullScreen?.Invoke();
    public void OnConnecting()          => Connecting?.Invoke();
    public void OnConnected()           => Connected?.Invoke();
    public void OnLoginComplete()       => LoginComplete?.Invoke();
    public void OnDisconnected(int discReason) => Disconnected?.Invoke(discReason);
}

// ----- COM control ----------------------------------------------------------

public static class RdpControl
{
    // Candidate CLSIDs of the RDP ActiveX control, tried in order.
    private static readonly string[] Clsids =
    {
        "{3F859AA3-C2D4-4FAA-B0E4-FD0C9C4E5E3A}",
        "{1DF7C823-B2D4-4B54-975A-F2AC5D7CF8B8}",
        "{A0C63C30-F08D-4AB4-907C-34905D770C7D}",
        "{8B918B82-7985-4C24-89DF-C33AD2BBFBCD}",
        "{A3BC03A0-041D-42E3-AD22-882B7865C9C5}",
        "{54d38bf7-b1ef-4479-9674-1bd6ea465258}"
    };

    /// <summary>
    /// Holds the first candidate that was created successfully; it stays null after a failed
    /// search, so every later call scans the registry again.
    /// </summary>
    private static string? s_clsid;
    /// <summary>
    /// When set, it is returned before the cache and the search, with no registry check and no test
    /// creation.
    /// </summary>
    internal static string? ForcedClsid { get; set; }

    public static string? FindClsid()
    {
        if (ForcedClsid is not null) return ForcedClsid;
        if (s_clsid is not null) return s_clsid;
        foreach (var c in Clsids)
        {
            // A candidate without an InprocServer32 key is skipped before any attempt to create
            // it.
            using var key = Registry.ClassesRoot.OpenSubKey($@"CLSID\{c}\InprocServer32");
            if (key is null) continue;

            // registered is not the same as working: there are leftovers that
            // are in the registry but cannot be instantiated
            object? test = null;
            try
            {
                var type = Type.GetTypeFromCLSID(Guid.Parse(c), true)!;
                // Creating an instance is the real test; a COMException or InvalidCastException
                // moves on to the next candidate, and any other exception reaches the caller.
                test = Activator.CreateInstance(type);
                // The return value is cached, and the finally block still releases the test
                // object, so callers get only the id string.
                return s_clsid = c;
            }
            catch (COMException) { }
            catch (InvalidCastException) { }
            finally
            {
                if (test is not null) Marshal.ReleaseComObject(test);
            }
        }
        return null;
    }

    /// <summary>Splits 'MACH\user' into ('MACH','user').</summary>
    public static (string Domain, string User) SplitUser(string username)
    {
        var i = username.IndexOf('\\');
        return i > 0 ? (username[..i], username[(i + 1)..]) : ("", username);
    }

    /// <summary>Human readable cause of each disconnect code.</summary>
    public static string DescribeDisconnect(int reason) => reason switch
    {
        0 => "Disconnected.",
        1 or 2 or 3 => "Session closed.",
        260 => "The name of the server could not be found.",
        264 => "The connection timed out.",
        516 => "Could not connect to the server. Check the address, the port and that Remote Desktop is on.",
        772 => "The connection was lost. The network may be down.",
        2055 => "The username or password was not accepted.",
        2056 => "The session was ended because the server's license is not valid.",
        2822 or 2823 => "The account is locked, disabled or not allowed to sign in with Remote Desktop.",
        _ => $"Disconnected (code {reason})."
    };
}
