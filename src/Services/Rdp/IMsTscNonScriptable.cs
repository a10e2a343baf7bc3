/*
 * COM interface for handing the RDP control a plain-text password; PreserveSig returns the HRESULT
 * instead of throwing.
 */
using System.Runtime.InteropServices;

namespace Torvono.Services.Rdp;

[ComImport, Guid("C1E6743A-41C1-4A74-832A-0DD06C1C7A0E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsTscNonScriptable
{
    [PreserveSig]
    int put_ClearTextPassword([MarshalAs(UnmanagedType.BStr)] string password);
}
