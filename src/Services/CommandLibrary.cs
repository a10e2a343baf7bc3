using Torvono.Models;

namespace Torvono.Services;

/// <summary>One ready-made command of the library.</summary>
/// <param name="Os">"linux", "macos" or "windows".</param>
/// <param name="Changes">True when running it changes the system, which the card marks.</param>
public sealed record LibraryCommand(string Title, string Command, string Category, string Os,
    string Explanation, bool Changes = false)
{
    /// <summary>
    /// Delegates to CommandLibrary.CategoryTitle, so an entry whose category has no title there
    /// shows its raw id.
    /// </summary>
    public string CategoryTitle => CommandLibrary.CategoryTitle(Category);

    /// <summary>
    /// An OS id outside the three known ones is shown as it is, the same way CategoryTitle treats
    /// an unknown category.
    /// </summary>
    public string OsTitle => Os switch { "linux" => "Linux", "macos" => "macOS", "windows" => "Windows", _ => Os };

    /// <summary>
    /// Goes through Snippet so that a library command and the saved command made from it agree on
    /// whether a &lt;placeholder&gt; is left to fill in.
    /// </summary>
    public bool NeedsEditing => new Snippet { Command = Command }.NeedsEditing;
}

/// <summary>
/// The ready-made commands that the Command section's library offers, browsed by operating
/// system, category and text. Windows commands are ones that cmd and PowerShell both run, since
/// either may be the remote shell of Windows OpenSSH.
/// </summary>
public static class CommandLibrary
{
    /// <summary>Category ids in the order their chips are shown.</summary>
    public static IReadOnlyList<string> Categories { get; } =
    [
        "system", "performance", "storage", "network", "services", "logs",
        "docker", "kubernetes", "git", "files", "packages", "security"
    ];

    /// <summary>The title of a category id; an unknown id is shown as it is.</summary>
    public static string CategoryTitle(string id) => id switch
    {
        "system" => "System",
        "performance" => "Performance",
        "storage" => "Storage",
        "network" => "Network",
        "services" => "Services",
        "logs" => "Logs",
        "docker" => "Docker",
        "kubernetes" => "Kubernetes",
        "git" => "Git",
        "files" => "Files",
        "packages" => "Packages",
        "security" => "Security",
        _ => id
    };

    /// <summary>
    /// The commands for an OS id and a category id (null for any), whose title, command or
    /// explanation contains the search text, ignoring case; blank text matches everything.
    /// </summary>
    public static IEnumerable<LibraryCommand> Entries(string? os, string? category, string? search)
    {
        // Trimming means outer spaces never block a match, and both null and whitespace-only text
        // become empty, which matches every entry. For example, " " and null give the same full
        // list, and "JOURNALCTL -F " finds "journalctl -f".
        var text = search?.Trim() ?? "";
        // All three filters must hold together, and a null OS or category accepts any. The OS and
        // category checks use exact, case-sensitive comparison, so only the lowercase ids match
        // ("Linux" matches nothing). Only the text search ignores case. Where is deferred, so the
        // filter runs again each time the result is enumerated.
        return All.Where(e => (os is null || e.Os == os)
            && (category is null || e.Category == category)
            && (text.Length == 0
                || e.Title.Contains(text, StringComparison.OrdinalIgnoreCase)
                || e.Command.Contains(text, StringComparison.OrdinalIgnoreCase)
                || e.Explanation.Contains(text, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Entries keep this order in every filtered result. Each entry's Category must be an id in
    /// Categories, because the tests require the per-category counts to add up to the whole list.
    /// Its Os must be "linux", "macos" or "windows". A &lt;placeholder&gt; anywhere in Command
    /// makes NeedsEditing true. Titles may repeat across operating systems, as "Disk space" and
    /// "Install a package" do. Only one linux entry may contain "df -h", because a test picks it
    /// with Single. The Windows entries avoid bare names that PowerShell maps to its own aliases:
    /// sc.exe rather than sc (Set-Content) and where.exe rather than where (Where-Object). A cmdlet
    /// is wrapped in "powershell -NoProfile -Command" so that cmd can run it too.
    /// </summary>
    private static readonly LibraryCommand[] All =
    [
        new("OS release", "cat /etc/os-release", "system", "linux", "Shows the distribution's name and version."),
        new("Kernel and architecture", "uname -a", "system", "linux", "Prints the kernel name, release and version and the machine architecture."),
        new("Uptime and load", "uptime", "system", "linux", "How long the machine has been up, how many users are logged in and the load averages."),
        new("Reboot", "sudo systemctl reboot", "system", "linux", "Restarts the machine at once; the session will drop.", Changes: true),
        new("macOS version", "sw_vers", "system", "macos", "Shows the macOS product name, version and build."),
        new("Hardware overview", "system_profiler SPHardwareDataType", "system", "macos", "Model, chip, memory and serial number of the Mac."),
        new("System information", "systeminfo", "system", "windows", "Windows edition, version, install date, boot time, memory and hotfixes."),
        new("Restart", "shutdown /r /t 0", "system", "windows", "Restarts Windows at once; the session will drop.", Changes: true),

        new("Memory usage", "free -h", "performance", "linux", "Total, used and available memory and swap, in readable units."),
        new("Top processes by CPU", "ps aux --sort=-%cpu | head -n 10", "performance", "linux", "The processes using the most CPU, busiest first."),
        new("Top processes by memory", "ps aux --sort=-%mem | head -n 10", "performance", "linux", "The processes using the most memory, largest first."),
        new("Virtual memory statistics", "vmstat 1 5", "performance", "linux", "Five one-second samples of processes, memory, swap, I/O and CPU."),
        new("Top processes by CPU", "top -l 1 -o cpu -n 10", "performance", "macos", "One sample of the ten processes using the most CPU."),
        new("Memory statistics", "vm_stat", "performance", "macos", "Free, active, inactive and wired memory pages, and paging activity."),
        new("Running processes", "tasklist", "performance", "windows", "Every running process with its id and memory use."),

        new("Disk space", "df -h", "storage", "linux", "Size, used and free space of every mounted file system."),
        new("Largest folders", "du -h --max-depth=1 <path> | sort -rh | head -n 10", "storage", "linux", "The ten biggest folders directly inside a path."),
        new("Block devices", "lsblk -f", "storage", "linux", "Disks and partitions with their file systems, labels and mount points."),
        new("Mount a disk", "sudo mount <device> <mountpoint>", "storage", "linux", "Mounts a device, such as /dev/sdb1, on an existing folder.", Changes: true),
        new("Disk space", "df -h", "storage", "macos", "Size, used and free space of every mounted volume."),
        new("Disks and volumes", "diskutil list", "storage", "macos", "Every disk, container and volume that the Mac sees."),
        new("Drive space", "powershell -NoProfile -Command \"Get-PSDrive -PSProvider FileSystem\"", "storage", "windows", "Used and free space of every drive."),

        new("IP addresses", "ip -br addr", "network", "linux", "Each network interface with its state and addresses, one per line."),
        new("Routes", "ip route", "network", "linux", "The routing table, with the default gateway."),
        new("Listening ports", "sudo ss -tulpn", "network", "linux", "TCP and UDP ports that are listening, with the process behind each."),
        new("Test a TCP port", "nc -vz <host> <port>", "network", "linux", "Checks whether a port on another host accepts connections."),
        new("IP addresses", "ifconfig", "network", "macos", "Every network interface with its addresses and state."),
        new("Listening ports", "sudo lsof -nP -iTCP -sTCP:LISTEN", "network", "macos", "TCP ports that are listening, with the process behind each."),
        new("DNS lookup", "dig <domain>", "network", "macos", "Asks DNS for a name's address records."),
        new("IP configuration", "ipconfig /all", "network", "windows", "Adapters with their addresses, gateways, DNS servers and DHCP leases."),
        new("Listening ports", "netstat -ano | findstr LISTENING", "network", "windows", "Listening ports with the id of the process behind each."),

        new("Service status", "systemctl status <service>", "services", "linux", "Whether a service is running, since when, and its latest log lines."),
        new("Failed services", "systemctl --failed", "services", "linux", "Units that failed to start or stopped with an error."),
        new("Restart a service", "sudo systemctl restart <service>", "services", "linux", "Stops and starts a service again.", Changes: true),
        new("Enable and start a service", "sudo systemctl enable --now <service>", "services", "linux", "Starts a service now and at every boot.", Changes: true),
        new("Loaded launchd jobs", "launchctl list", "services", "macos", "Jobs that launchd has loaded, with their process ids and last exit status."),
        new("Homebrew services", "brew services list", "services", "macos", "Services installed with Homebrew and whether they are running."),
        new("Running services", "sc.exe query", "services", "windows", "Windows services that are running, with their state."),
        new("Stop a service", "sc.exe stop <service>", "services", "windows", "Stops a Windows service by its service name.", Changes: true),

        new("Follow the system journal", "journalctl -f", "logs", "linux", "Prints new journal entries as they are written."),
        new("Logs of a service", "journalctl -u <service> -n 100 --no-pager", "logs", "linux", "The last hundred journal lines of one service."),
        new("Errors since boot", "journalctl -b -p err --no-pager", "logs", "linux", "Journal entries of priority error and worse since the last boot."),
        new("Kernel messages", "sudo dmesg -T | tail -n 50", "logs", "linux", "The latest kernel messages with readable timestamps."),
        new("Stream the system log", "log stream", "logs", "macos", "Prints unified log entries as they are written."),
        new("Errors of the last hour", "log show --last 1h --predicate 'messageType == error'", "logs", "macos", "Unified log entries of type error from the past hour."),
        new("Recent system events", "wevtutil qe System /c:20 /rd:true /f:text", "logs", "windows", "The twenty newest entries of the System event log."),

        new("Running containers", "docker ps", "docker", "linux", "Containers that are running, with their images, ports and names."),
        new("Follow container logs", "docker logs -f --tail 100 <container>", "docker", "linux", "The last hundred log lines of a container, then new ones as they come."),
        new("Shell in a container", "docker exec -it <container> sh", "docker", "linux", "Opens a shell inside a running container."),
        new("Container resource usage", "docker stats --no-stream", "docker", "linux", "CPU, memory, network and disk I/O of each running container."),
        new("Start a Compose project", "docker compose up -d", "docker", "linux", "Creates and starts the services of the compose file in this folder.", Changes: true),
        new("Docker disk usage", "docker system df", "docker", "macos", "Space used by images, containers, volumes and build cache."),
        new("Remove unused data", "docker system prune", "docker", "macos", "Deletes stopped containers, unused networks, dangling images and build cache after asking.", Changes: true),

        new("Pods in all namespaces", "kubectl get pods -A", "kubernetes", "linux", "Every pod with its namespace, readiness, status and restarts."),
        new("Follow pod logs", "kubectl logs -f <pod> -n <namespace>", "kubernetes", "linux", "Streams the log of a pod."),
        new("Describe a pod", "kubectl describe pod <pod> -n <namespace>", "kubernetes", "linux", "A pod's settings, state and recent events."),
        new("Restart a deployment", "kubectl rollout restart deployment/<deployment> -n <namespace>", "kubernetes", "linux", "Replaces a deployment's pods one by one.", Changes: true),
        new("Current context", "kubectl config current-context", "kubernetes", "macos", "The cluster context that kubectl talks to."),
        new("Node usage", "kubectl top nodes", "kubernetes", "macos", "CPU and memory use of each node; needs the metrics server."),

        new("Short status", "git status -sb", "git", "linux", "The current branch and changed files, one per line."),
        new("Recent history", "git log --oneline --graph -n 20", "git", "linux", "The last twenty commits, one per line, with the branch graph."),
        new("Discard changes to a file", "git restore <file>", "git", "linux", "Puts a file back as it was in the last commit.", Changes: true),
        new("Pull with rebase", "git pull --rebase", "git", "macos", "Fetches and replays your local commits on top of the remote branch.", Changes: true),
        new("Switch branch", "git switch <branch>", "git", "macos", "Checks out another branch.", Changes: true),

        new("Find large files", "find <path> -type f -size +100M -exec ls -lh {} +", "files", "linux", "Files over 100 MB under a path, with their sizes."),
        new("Search text in files", "grep -rn \"<text>\" <path>", "files", "linux", "Every line that holds a text, with file name and line number."),
        new("Recently changed files", "find <path> -type f -mtime -1", "files", "linux", "Files under a path modified in the last day."),
        new("Find files by name", "mdfind -name <name>", "files", "macos", "Uses the Spotlight index to find files whose name holds a text."),
        new("Copy a folder", "rsync -a <source>/ <destination>/", "files", "macos", "Copies a folder's contents, keeping times and permissions.", Changes: true),
        new("Find files by name", "where.exe /r <path> <pattern>", "files", "windows", "Files under a path that match a pattern such as *.log."),

        new("Upgradable packages", "apt list --upgradable", "packages", "linux", "Debian and Ubuntu packages with a newer version available."),
        new("Update and upgrade", "sudo apt update && sudo apt upgrade", "packages", "linux", "Refreshes the package lists and upgrades Debian or Ubuntu packages.", Changes: true),
        new("Install a package", "sudo apt install <package>", "packages", "linux", "Installs a Debian or Ubuntu package with its dependencies.", Changes: true),
        new("Upgrade all packages", "sudo dnf upgrade", "packages", "linux", "Upgrades every package on Fedora, RHEL and their relatives.", Changes: true),
        new("Available system updates", "softwareupdate --list", "packages", "macos", "macOS updates that can be installed."),
        new("Update Homebrew", "brew update && brew upgrade", "packages", "macos", "Refreshes Homebrew and upgrades outdated packages.", Changes: true),
        new("Install a package", "brew install <package>", "packages", "macos", "Installs a Homebrew package.", Changes: true),
        new("Available upgrades", "winget upgrade", "packages", "windows", "Installed apps that winget can upgrade."),
        new("Install a package", "winget install <package>", "packages", "windows", "Installs an app with winget.", Changes: true),

        new("Who is logged in", "w", "security", "linux", "Logged-in users, where they came from and what they run."),
        new("Recent logins", "last -n 20", "security", "linux", "The twenty latest logins and reboots."),
        new("Failed SSH logins", "sudo grep \"Failed password\" /var/log/auth.log", "security", "linux", "Failed SSH password attempts on Debian and Ubuntu."),
        new("Firewall status", "sudo ufw status verbose", "security", "linux", "Whether ufw is active, and its rules."),
        new("Firewall state", "/usr/libexec/ApplicationFirewall/socketfilterfw --getglobalstate", "security", "macos", "Whether the macOS application firewall is on."),
        new("Gatekeeper status", "spctl --status", "security", "macos", "Whether Gatekeeper checks apps before they open."),
        new("User, groups and privileges", "whoami /all", "security", "windows", "The current user with its groups and privileges."),
        new("Firewall profiles", "netsh advfirewall show allprofiles", "security", "windows", "State and settings of the domain, private and public firewall profiles."),
    ];
}
