/*
 * Sends Ctrl+Alt+End as one SendInput batch of six keyboard events: Ctrl, Alt and End go down,
 * then come up in reverse order.
 */
using System.Runtime.InteropServices;

namespace Torvono.Services.Rdp;

/// <summary>
/// Key combinations to send TO the guest through SendInput.
/// Ctrl+Alt+End is what the remote session receives as Ctrl+Alt+Del.
/// </summary>
public static class RdpKeys
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    /// <summary>
    /// Key ORs these flags, so releasing End gives 2|1 = 3.
    /// </summary>
    private const uint KeyUp = 2;
    private const uint Extended = 1;
    private const ushort VkControl = 0x11, VkMenu = 0x12, VkEnd = 0x23;

    /// <summary>
    /// Pad pads the struct to the size of the native INPUT union, whose mouse member is larger than
    /// KEYBDINPUT; SendInput gets that size.
    /// </summary>
    private struct INPUT { public uint Type; public KEYBDINPUT Ki; public long Pad; }
    private struct KEYBDINPUT { public ushort Vk; public ushort Scan; public uint Flags; public uint Time; public nint Extra; }

    private static INPUT Key(ushort vk, bool up, bool extended = false) => new()
    {
        Type = 1, // INPUT_KEYBOARD
        Ki = new KEYBDINPUT { Vk = vk, Flags = (up ? KeyUp : 0) | (extended ? Extended : 0) }
    };

    public static void CtrlAltEnd()
    {
        // End is marked extended on both the press and the release.
        var seq = new[]
        {
            Key(VkControl, false), Key(VkMenu, false), Key(VkEnd, false, true),
            Key(VkEnd, true, true), Key(VkMenu, true), Key(VkControl, true)
        };
        SendInput((uint)seq.Length, seq, Marshal.SizeOf<INPUT>());
    }
}
