/*
 * Named-property access to extra RDP control settings, with values marshalled as VARIANTs.
 */
using System.Runtime.InteropServices;

namespace Torvono.Services.Rdp;

[ComImport, Guid("302D8188-0052-4807-806A-362B628F9AC5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpExtendedSettings
{
    /// <summary>
    /// Returns the HRESULT rather than throwing, so callers must check it.
    /// </summary>
    [PreserveSig]
    int put_Property([MarshalAs(UnmanagedType.BStr)] string name, [In] ref object value);

    [PreserveSig]
    int get_Property([MarshalAs(UnmanagedType.BStr)] string name, [MarshalAs(UnmanagedType.Struct)] out object value);
}
