/*
 * Event sink for the Remote Desktop ActiveX control; being IDispatch-based, events are matched by
 * DispId, not by method name or order.
 */
using System.Runtime.InteropServices;

namespace Torvono.Services.Rdp;

/// <summary>_IMsTscAxEvents dispinterface.</summary>
[ComImport, Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEvents
{
    [DispId(1)] void OnConnecting();
    [DispId(2)] void OnConnected();
    [DispId(3)] void OnLoginComplete();
    /// <summary>
    /// discReason is passed through as the control reports it.
    /// </summary>
    [DispId(4)] void OnDisconnected(int discReason);
    [DispId(5)] void OnEnterFullScreenMode();
    [DispId(6)] void OnLeaveFullScreenMode();
}
