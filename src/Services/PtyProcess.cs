using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Torvono.Services;

/// <summary>
/// A process running under a Windows pseudo-console (ConPTY): what it writes arrives as
/// <see cref="Output"/> with terminal sequences, and what is written to it is typed into its console.
/// Windows only.
/// </summary>
public sealed class PtyProcess : IDisposable
{
    private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const int STARTF_USESTDHANDLES = 0x00000100;
    private static readonly IntPtr PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;
    private const uint INFINITE = 0xFFFFFFFF;

    [StructLayout(LayoutKind.Sequential)]
    private struct COORD
    {
        public short X;
        public short Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct STARTUPINFO
    {
        public int cb;
        public IntPtr lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct STARTUPINFOEX
    {
        public STARTUPINFO StartupInfo;
        public IntPtr lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, IntPtr attributes, int size);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(COORD size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr console);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr console, COORD size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr console);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value,
        IntPtr size, IntPtr previousValue, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcess(string? application, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string? directory,
        ref STARTUPINFOEX startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    private readonly object _gate = new();
    private IntPtr _console;
    private readonly SafeProcessHandle _process;
    private readonly FileStream _input;
    private readonly FileStream _output;
    private Action<byte[]>? _onOutput;
    private Action<int>? _onExited;
    private Thread? _reader;
    private bool _exited;
    private bool _disposed;

    private PtyProcess(IntPtr console, SafeProcessHandle process, FileStream input, FileStream output)
    {
        _console = console;
        _process = process;
        _input = input;
        _output = output;
    }

    /// <summary>What the process writes, as the console renders it, raised on a background thread.</summary>
    public event Action<byte[]>? Output
    {
        add { lock (_gate) _onOutput += value; StartPumps(); }
        remove { lock (_gate) _onOutput -= value; }
    }

    /// <summary>The exit code, raised on a background thread after the last output.</summary>
    public event Action<int>? Exited
    {
        add { lock (_gate) _onExited += value; StartPumps(); }
        remove { lock (_gate) _onExited -= value; }
    }

    /// <summary>
    /// Runs <paramref name="commandLine"/> in a new pseudo-console of the given size.
    /// <paramref name="directory"/> null runs it in the app's working directory, <paramref name="flags"/>
    /// are CreatePseudoConsole's (0 for none), and <paramref name="environment"/> is added to the
    /// app's own environment.
    /// </summary>
    public static PtyProcess Start(string commandLine, int cols, int rows, string? directory, uint flags,
        IReadOnlyDictionary<string, string>? environment)
    {
        if (!CreatePipe(out var inputRead, out var inputWrite, IntPtr.Zero, 0)
            || !CreatePipe(out var outputRead, out var outputWrite, IntPtr.Zero, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        var console = IntPtr.Zero;
        var attributes = IntPtr.Zero;
        var block = IntPtr.Zero;
        var started = false;
        try
        {
            var result = CreatePseudoConsole(Size(cols, rows), inputRead, outputWrite, flags, out console);
            if (result != 0) throw Marshal.GetExceptionForHR(result)!;

            // The attribute list carries the pseudo-console to the new process; its size is asked
            // for first.
            var size = IntPtr.Zero;
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            attributes = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size)
                || !UpdateProcThreadAttribute(attributes, 0, PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, console,
                    IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            var startup = new STARTUPINFOEX { lpAttributeList = attributes };
            startup.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();
            // Null standard handles, so the child writes to the pseudo-console and not to ours.
            startup.StartupInfo.dwFlags = STARTF_USESTDHANDLES;
            if (environment is not null) block = Marshal.StringToHGlobalUni(EnvironmentBlock(environment));
            // The command line goes in a StringBuilder because CreateProcessW may write to it.
            if (!CreateProcess(null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false,
                    EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT, block, directory,
                    ref startup, out var info))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            CloseHandle(info.hThread);
            started = true;
            return new PtyProcess(console, new SafeProcessHandle(info.hProcess, true),
                new FileStream(inputWrite, FileAccess.Write, 1), new FileStream(outputRead, FileAccess.Read, 1));
        }
        finally
        {
            // The console holds its own copies of the ends it was given.
            inputRead.Dispose();
            outputWrite.Dispose();
            if (attributes != IntPtr.Zero)
            {
                DeleteProcThreadAttributeList(attributes);
                Marshal.FreeHGlobal(attributes);
            }
            if (block != IntPtr.Zero) Marshal.FreeHGlobal(block);
            if (!started)
            {
                if (console != IntPtr.Zero) ClosePseudoConsole(console);
                inputWrite.Dispose();
                outputRead.Dispose();
            }
        }
    }

    /// <summary>Types <paramref name="text"/> into the console, as UTF-8.</summary>
    public void Write(string text)
    {
        try
        {
            _input.Write(Encoding.UTF8.GetBytes(text));
            _input.Flush();
        }
        catch (IOException)
        {
            // Once the process has ended the console is closed, and what is typed then goes nowhere.
        }
    }

    public void Resize(int cols, int rows)
    {
        lock (_gate)
            if (_console != IntPtr.Zero) ResizePseudoConsole(_console, Size(cols, rows));
    }

    /// <summary>Closes the console and ends the process if it is still running.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Without the pumps nothing reads the output, and closing the console could wait for a
            // reader, so the pipe is closed first.
            if (_reader is null) _output.Dispose();
            CloseConsole();
            if (!_exited) TerminateProcess(_process, 1);
            // With the pumps, the exit watcher closes the process handle when it is done with it.
            if (_reader is null) _process.Dispose();
        }
        _input.Dispose();
    }

    private static COORD Size(int cols, int rows) => new() { X = (short)cols, Y = (short)rows };

    /// <summary>The app's environment with the extra variables, as CreateProcessW takes it.</summary>
    private static string EnvironmentBlock(IReadOnlyDictionary<string, string> extra)
    {
        var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry e in Environment.GetEnvironmentVariables())
            all[(string)e.Key] = (string?)e.Value ?? "";
        foreach (var (name, value) in extra) all[name] = value;
        // Windows wants the block sorted by name, without regard to case, and ended by an empty entry.
        var sb = new StringBuilder();
        foreach (var (name, value) in all.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            sb.Append(name).Append('=').Append(value).Append('\0');
        return sb.Append('\0').ToString();
    }

    /// <summary>
    /// Reading starts once both events have a handler, since the caller subscribes after Start:
    /// output or an exit before then would reach no one.
    /// </summary>
    private void StartPumps()
    {
        lock (_gate)
        {
            if (_reader is not null || _disposed || _onOutput is null || _onExited is null) return;
            _reader = new Thread(Read) { IsBackground = true, Name = "pty output" };
            _reader.Start();
            new Thread(WaitForExit) { IsBackground = true, Name = "pty exit" }.Start();
        }
    }

    private void Read()
    {
        var buffer = new byte[16384];
        try
        {
            int n;
            while ((n = _output.Read(buffer, 0, buffer.Length)) > 0)
                _onOutput?.Invoke(buffer[..n]);
        }
        catch (IOException)
        {
            // The console's end of the pipe is gone: there is no more output.
        }
        finally
        {
            _output.Dispose();
        }
    }

    private void WaitForExit()
    {
        WaitForSingleObject(_process, INFINITE);
        uint code;
        lock (_gate)
        {
            GetExitCodeProcess(_process, out code);
            _exited = true;
            // Closing the console flushes what the process wrote last and ends the output pipe, so
            // the reader delivers all of it before Exited is raised.
            CloseConsole();
        }
        _reader!.Join();
        _process.Dispose();
        _onExited?.Invoke((int)code);
    }

    // Called under _gate, so the console is closed once whether the process ends or is disposed.
    private void CloseConsole()
    {
        if (_console == IntPtr.Zero) return;
        ClosePseudoConsole(_console);
        _console = IntPtr.Zero;
    }
}
