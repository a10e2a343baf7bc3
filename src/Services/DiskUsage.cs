using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Torvono.Models;
using Torvono.Services.Askpass;

namespace Torvono.Services;

/// <summary>One mounted filesystem as it was at the moment of the read.</summary>
public sealed record DiskUsage(string Mount, UsageStat Usage);

/// <summary>
/// Everything the Server information popup shows about a host. Built from one
/// read, so it is a snapshot: nothing here refreshes on its own.
/// </summary>
public sealed class ServerInfo
{
    public string Hostname = "";

    /// <summary>PRETTY_NAME from /etc/os-release, e.g. "Ubuntu 24.04.2 LTS".</summary>
    public string Os = "";

    /// <summary>The distribution the icon is picked by, e.g. "ubuntu", "macos", "windows".</summary>
    public string OsId = "";

    /// <summary>What the popup titles the host by. Empty means the host never reported one.</summary>
    public string OsPretty = "";
    public string Kernel = "";
    public string Arch = "";

    /// <summary>How long the host has been running, as the server words it, e.g. "up 12 days, 3 hours".</summary>
    public string Uptime = "";

    /// <summary>Load averages for the last 1, 5 and 15 minutes, e.g. "0.42 0.38 0.35".</summary>
    public string Load = "";
    public string Cpus = "";

    /// <summary>Memory is "used" the way `free` counts it: total minus what is available.</summary>
    public UsageStat? Memory;
    public UsageStat? Swap;
    public List<DiskUsage> Disks = new();
    public string Gateway = "";
    public string Dns = "";
    public List<ServerInterface> Interfaces = new();

    /// <summary>The client's address as the host saw it, and the address the SSH link came in on.</summary>
    public string YourAddress = "";
    public string ServerAddress = "";

    /// <summary>True when the read came back with nothing usable on it.</summary>
    public bool IsEmpty => Hostname.Length == 0 && Os.Length == 0 && Kernel.Length == 0
        && Arch.Length == 0 && Uptime.Length == 0 && Load.Length == 0 && Cpus.Length == 0
        && Memory == null && Swap == null && Disks.Count == 0
        && Gateway.Length == 0 && Dns.Length == 0 && Interfaces.Count == 0
        && YourAddress.Length == 0 && ServerAddress.Length == 0;

    /// <summary>
    /// Reads the body the remote scripts print: one key=value per line. Unknown keys
    /// and lines without '=' are skipped, and a half-usable read keeps what it could.
    /// </summary>
    public static ServerInfo Parse(string output)
    {
        static double? Num(string s) => double.TryParse(s, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) ? d : null;

        var info = new ServerInfo();
        double? memTotal = null, memUsed = null, swapTotal = null, swapUsed = null;

        // Splitting on '\n' alone and trimming '\r' per line reads both LF and CRLF output, which
        // the Windows script's PowerShell output may use.
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var eq = line.IndexOf('=');
            // Splitting at the first '=' keeps any later '=' in the value, so a PRETTY_NAME or
            // path holding one survives whole.
            if (eq < 0) continue;
            var key = line[..eq];
            var value = line[(eq + 1)..].Trim();
            // An empty value is skipped rather than stored, so a blank line such as "conn=" from a
            // session without SSH_CONNECTION leaves the field empty and does not count against
            // IsEmpty.
            if (value.Length == 0) continue;
            switch (key)
            {
                case "hostname": info.Hostname = value; break;
                case "os": info.Os = value; break;
                // Lower-cased so the icon lookup matches whether the host prints "Ubuntu" or
                // "ubuntu".
                case "os_id": info.OsId = value.ToLowerInvariant(); break;
                case "os_pretty": info.OsPretty = value; break;
                case "kernel": info.Kernel = value; break;
                case "arch": info.Arch = value; break;
                case "uptime": info.Uptime = value; break;
                case "load": info.Load = value; break;
                case "cpus": info.Cpus = value; break;
                // Memory and swap values are only held here; they become a UsageStat after the
                // loop, once both halves are known, because the two lines can arrive in either
                // order.
                case "mem_total": memTotal = Num(value); break;
                case "mem_used": memUsed = Num(value); break;
                case "swap_total": swapTotal = Num(value); break;
                case "swap_used": swapUsed = Num(value); break;
                case "fs":
                {
                    var f = value.Split('|');
                    // A disk line needs exactly three '|' fields and a positive size; a zero size
                    // is dropped so a usage share never divides by zero. Example:
                    // "fs=/|107374182400|53687091200" is a 100 GiB root with 50 GiB used.
                    if (f.Length == 3 && Num(f[1]) is { } size && size > 0 && Num(f[2]) is { } used)
                        info.Disks.Add(new DiskUsage(f[0], new UsageStat(used, size)));
                    break;
                }
                case "gateway": info.Gateway = value; break;
                case "dns": info.Dns = value; break;
                case "if":
                {
                    var f = value.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length == 2) info.Interfaces.Add(new ServerInterface(f[0], f[1]));
                    break;
                }
                case "conn":
                {
                    // "caller-ip caller-port server-ip server-port"
                    var f = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Fields 0 and 2 are the caller and server addresses; three fields suffice
                    // because the server port is not used.
                    if (f.Length >= 3) { info.YourAddress = f[0]; info.ServerAddress = f[2]; }
                    break;
                }
            }
        }

        // A total of zero or less, or a missing used value, leaves Memory or Swap null, so a host
        // without swap shows none rather than 0 of 0.
        if (memTotal is > 0 && memUsed is { } mu) info.Memory = new UsageStat(mu, memTotal.Value);
        if (swapTotal is > 0 && swapUsed is { } su) info.Swap = new UsageStat(su, swapTotal.Value);
        return info;
    }
}

/// <summary>
/// The read-only scripts behind the Server information popup. Two are compiled in,
/// one for Unix-like hosts and one for Windows; each prints only "key=value" lines
/// that <see cref="ServerInfo.Parse"/> reads, and writes nothing on the host.
/// </summary>
public static class ServerInfoScript
{
    /// <summary>
    /// Unix: base64 of the script with LF line ends, decoded and piped to sh on the
    /// host, so no quoting reaches the remote shell. Windows: the script as a
    /// PowerShell encoded command.
    /// </summary>
    public static string RemoteCommand(HostOS os) => os == HostOS.Windows
        ? "powershell -NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(Windows))
        : "echo " + Convert.ToBase64String(new UTF8Encoding(false).GetBytes(Unix.Replace("\r\n", "\n"))) + " | base64 -d | sh";

    /// <summary>
    /// Runs under plain sh, so it keeps to POSIX constructs and falls back from Linux tools (free,
    /// ip, /proc) to macOS ones (sysctl, vm_stat, ifconfig). Disk lines skip loop devices and macOS
    /// system volumes other than Data, keep one line per device, and stop at six; if none pass, the
    /// root filesystem alone is reported. Sizes are printed with %.0f because df's 1 KiB blocks
    /// times 1024 can go past the range awk prints as a plain integer.
    /// </summary>
    public const string Unix = @"echo ""hostname=$(hostname 2>/dev/null)""
if [ -r /etc/os-release ]; then . /etc/os-release; echo ""os=$PRETTY_NAME""; echo ""os_id=$ID""; echo ""os_pretty=$PRETTY_NAME""
elif [ ""$(uname -s)"" = Darwin ]; then v=$(sw_vers -productVersion 2>/dev/null); echo ""os=macOS $v""; echo ""os_id=macos""; echo ""os_pretty=macOS $v""
else echo ""os=$(uname -sr)""; fi
echo ""kernel=$(uname -r)""
echo ""arch=$(uname -m)""
echo ""uptime=$(uptime -p 2>/dev/null || uptime | sed 's/.*up *//; s/, *[0-9]* user.*//')""
[ -r /proc/loadavg ] && echo ""load=$(cut -d' ' -f1-3 /proc/loadavg)""
command -v nproc >/dev/null 2>&1 && echo ""cpus=$(nproc)""
if command -v free >/dev/null 2>&1; then
  free -b | awk '/^Mem:/{u=($7!=""""?$2-$7:$3); print ""mem_total="" $2; print ""mem_used="" u} /^Swap:/{print ""swap_total="" $2; print ""swap_used="" $3}'
elif command -v sysctl >/dev/null 2>&1; then
  t=$(sysctl -n hw.memsize 2>/dev/null); echo ""mem_total=$t""
  vm_stat 2>/dev/null | awk '/page size of/{ps=$8} /Pages active/{a=$3} /Pages wired down/{w=$4} /occupied by compressor/{c=$5} END{printf ""mem_used=%.0f\n"",(a+w+c)*ps}'
fi
fs=$(df -Pk 2>/dev/null | awk 'NR>1 && $1 ~ /^\/dev\// && $1 !~ /^\/dev\/loop/ && ($6 !~ /^\/System\/Volumes\// || $6 == ""/System/Volumes/Data"") && !s[$1]++ {printf ""fs=%s|%.0f|%.0f\n"",$6,$2*1024,$3*1024}' | head -6)
[ -z ""$fs"" ] && fs=$(df -Pk / 2>/dev/null | awk 'NR==2{printf ""fs=%s|%.0f|%.0f\n"",$6,$2*1024,$3*1024}')
echo ""$fs""
if command -v ip >/dev/null 2>&1; then
  ip -o -4 addr show scope global 2>/dev/null | awk '{print ""if="" $2 "" "" $4}'
  ip route 2>/dev/null | awk '/^default/{print ""gateway="" $3; exit}'
elif command -v ifconfig >/dev/null 2>&1; then
  ifconfig 2>/dev/null | awk '/^[a-z0-9]+:/{n=$1; sub("":"","""",n)} /inet / && n !~ /^lo/{print ""if="" n "" "" $2}'
fi
d=$(grep '^nameserver' /etc/resolv.conf 2>/dev/null | awk '{print $2}' | paste -sd, -)
[ -n ""$d"" ] && echo ""dns=$d""
echo ""conn=$SSH_CONNECTION""";

    /// <summary>
    /// SilentlyContinue on errors lets a failed cmdlet drop its own line while the rest still
    /// prints, which Parse accepts as a partial read. Memory comes in KiB and page-file sizes in
    /// MiB, so both are scaled to bytes to match the Unix output.
    /// </summary>
    public const string Windows = @"$ErrorActionPreference = 'SilentlyContinue'
$ProgressPreference = 'SilentlyContinue'
$os = Get-CimInstance Win32_OperatingSystem
""hostname=$env:COMPUTERNAME""
""os=$($os.Caption) $($os.OSArchitecture)""
""os_id=windows""
""os_pretty=$($os.Caption -replace '^Microsoft ','')""
""kernel=$($os.Version)""
""arch=$env:PROCESSOR_ARCHITECTURE""
$up = (Get-Date) - $os.LastBootUpTime
""uptime=$($up.Days) days, $($up.Hours) hours, $($up.Minutes) minutes""
""cpus=$env:NUMBER_OF_PROCESSORS""
$load = (Get-CimInstance Win32_Processor | Measure-Object -Property LoadPercentage -Average).Average
if ($load -ne $null) { ""load=CPU $([int]$load)%"" }
""mem_total=$([double]$os.TotalVisibleMemorySize * 1024)""
""mem_used=$(([double]$os.TotalVisibleMemorySize - [double]$os.FreePhysicalMemory) * 1024)""
$pf = Get-CimInstance Win32_PageFileUsage | Measure-Object -Property AllocatedBaseSize, CurrentUsage -Sum
$pfTotal = ($pf | Where-Object Property -eq 'AllocatedBaseSize').Sum
$pfUsed = ($pf | Where-Object Property -eq 'CurrentUsage').Sum
if ($pfTotal) { ""swap_total=$([double]$pfTotal * 1MB)""; ""swap_used=$([double]$pfUsed * 1MB)"" }
Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | Select-Object -First 6 | ForEach-Object {
  ""fs=$($_.DeviceID)|$($_.Size)|$($_.Size - $_.FreeSpace)""
}
Get-NetIPAddress -AddressFamily IPv4 | Where-Object { $_.IPAddress -notlike '127.*' -and $_.IPAddress -notlike '169.254.*' } | ForEach-Object {
  ""if=$($_.InterfaceAlias -replace ' ','_') $($_.IPAddress)/$($_.PrefixLength)""
}
$gw = (Get-NetRoute -DestinationPrefix '0.0.0.0/0' | Sort-Object RouteMetric | Select-Object -First 1).NextHop
if ($gw) { ""gateway=$gw"" }
$dns = (Get-DnsClientServerAddress -AddressFamily IPv4 | ForEach-Object { $_.ServerAddresses } | Select-Object -Unique) -join ','
if ($dns) { ""dns=$dns"" }
""conn=$env:SSH_CONNECTION""";
}

/// <summary>The outcome of a read: the details, or a message saying why there are none.</summary>
public sealed record ServerInfoResult(ServerInfo? Info, string? Error);

/// <summary>
/// Reads a host's details with one `ssh -T` run of <see cref="ServerInfoScript"/>.
/// Prompts ssh raises go through the askpass server: the ready marker is answered,
/// a host-key question is refused, and other prompts are answered from the stored
/// credentials or, failing that, from the session's secret.
/// </summary>
public static class ServerInfoReader
{
    /// <param name="sessionSecret">
    /// Answers a prompt the stored credentials could not, or returns null.
    /// </param>
    /// <summary>
    /// Reads the server details. A null <paramref name="timeout"/> means 25 seconds.
    /// </summary>
    public static async Task<ServerInfoResult> ReadAsync(Host host,
        ICredentialStore credentials, Func<string, string?> sessionSecret,
        string? helperExe, TimeSpan? timeout = null)
    {
        var exe = SshCommand.FindSshExe();
        if (exe == null) return new ServerInfoResult(null, "The OpenSSH client is not installed.");

        var token = AskpassServer.NewToken();
        // The inner callback returns null, so this responder only answers from stored credentials
        // and never asks the user; a miss falls through to sessionSecret.
        var responder = new AskpassResponder(host, credentials, _ => Task.FromResult<PromptReply?>(null));
        var env = AskpassServer.Shared.Register(token,
            async prompt =>
            {
                // The ready marker only reports that ssh connected, so it gets an empty answer.
                if (prompt == SshCommand.ReadyPrompt) return "";
                // A yes/no host-key question is refused so this background read can never accept a
                // new or changed host key.
                if (prompt.Contains("(yes/no", StringComparison.OrdinalIgnoreCase)) return null;
                return await responder.AnswerAsync(prompt) ?? sessionSecret(prompt);
            },
            helperExe);

        var psi = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var a in SshCommand.InfoArguments(host, ServerInfoScript.RemoteCommand(host.Os)))
            psi.ArgumentList.Add(a);
        foreach (var (k, v) in env) psi.Environment[k] = v;

        try
        {
            using var proc = System.Diagnostics.Process.Start(psi)!;
            // Stdin is closed at once so the remote side gets EOF and nothing waits on input.
            proc.StandardInput.Close();

            // Both streams are read while waiting, since a full pipe buffer would block ssh and
            // the wait would then run out the timeout.
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();

            using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(25));
            try { await proc.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException)
            {
                // Killing can throw if the process has already exited between the timeout and the
                // kill; that is ignored, as the result is the same.
                try { proc.Kill(entireProcessTree: true); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                return new ServerInfoResult(null, "Could not read server details: the server did not answer in time.");
            }

            var info = ServerInfo.Parse(await stdout);
            // Any usable field counts as success, even if ssh exited non-zero.
            if (!info.IsEmpty) return new ServerInfoResult(info, null);

            // A clean exit with nothing parsed gets its own message; otherwise the reason comes
            // from stderr.
            var error = proc.ExitCode == 0
                ? "The server returned no information."
                : Summarize(await stderr);
            return new ServerInfoResult(null, error);
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            return new ServerInfoResult(null, "Could not start ssh: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including the timeout and start-failure returns, so the token
            // never outlives this read.
            AskpassServer.Shared.Unregister(token);
        }
    }

    /// <summary>
    /// The last line ssh wrote to stderr that is not a warning, given as the reason
    /// the read failed.
    /// </summary>
    public static string Summarize(string stderr)
    {
        // Warning lines, such as a notice about adding a host key, are skipped, so the reason
        // shown is the real failure.
        var last = stderr.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0
            && !l.StartsWith("Warning:", StringComparison.Ordinal)).LastOrDefault();
        return last is { Length: > 0 } ? "Could not read server details: " + last
            : "Could not read server details.";
    }
}
