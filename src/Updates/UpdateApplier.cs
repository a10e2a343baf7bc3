using System.Diagnostics;
using System.IO;

namespace Torvono.Updates;

// The detached second mode: "--apply-update <installDir> <mainPid>" against a
// staging directory of extracted files.
public static class UpdateApplier
{
    public const string Flag = "--apply-update";
    private const string NoRelaunch = "--no-relaunch";

    public static int Run(string[] args)
    {
        // Too few arguments or a process id that is not a number give exit code 2.
        if (args.Length < 3 || !int.TryParse(args[2], out var pid)) return 2;
        var install = args[1];
        // The applier runs from the staging directory, so its own base directory is the copy
        // source.
        var stage = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        // The log goes next to the staging directory, not into it: a file in
        // the staging directory would be copied into the install.
        var log = Path.Combine(Path.GetDirectoryName(stage) ?? stage,
            "last-update.log");

        try
        {
            // If the old process is still running after 60 seconds, the copy starts anyway and
            // relies on the retries in CopyTree.
            WaitForExit(pid, TimeSpan.FromSeconds(60));
            CopyTree(stage, install, TimeSpan.FromSeconds(30));
            File.WriteAllText(log, $"{DateTime.Now:O} updated {install} from {stage}\n");

            if (!args.Contains(NoRelaunch)) Relaunch(install);

            // The staging directory cannot be deleted while this process runs from it.
            ScheduleCleanup(stage);
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                File.WriteAllText(log, $"{DateTime.Now:O} update failed: {ex}\n");
            }
            catch (IOException)
            {
            }

            // The old app is relaunched even after a failed copy, so the user is not left with
            // nothing running.
            if (!args.Contains(NoRelaunch)) Relaunch(install);

            return 1;
        }
    }

    // No process with that id means the caller has already exited.
    private static void WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id.
            Process.GetProcessById(pid).WaitForExit(timeout);
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Each file gets its own retry window, so one locked file can wait up to retryFor before its
    /// error is let through.
    /// </summary>
    public static void CopyTree(string source, string target, TimeSpan retryFor)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            var dest = Path.Combine(target, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

            var deadline = DateTime.UtcNow + retryFor;
            while (true)
                try
                {
                    File.Copy(file, dest, overwrite: true);
                    break;
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }
                catch (UnauthorizedAccessException) when (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }
        }
    }

    private static void Relaunch(string installDir)
    {
        var exe = Path.Combine(installDir, "Torvono.exe");
        if (File.Exists(exe))
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = installDir
            });
    }

    private static void ScheduleCleanup(string stagingDir)
    {
        try
        {
            // The path goes in through the environment and is expanded late,
            // so characters in it are never parsed as commands.
            var info = new ProcessStartInfo("cmd.exe", "/v:on /c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"!UPDATE_STAGING_DIR!\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            info.Environment["UPDATE_STAGING_DIR"] = stagingDir;
            Process.Start(info);
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }
}
