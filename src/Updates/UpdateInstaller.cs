/*
 * Downloads an update package, checks its length and Ed25519 signature, extracts it into a staging
 * directory for its build, and starts the staged Torvono.exe in applier mode. The expected order
 * is DownloadAsync, which calls Verify itself, then Stage, then HandOver. DownloadAsync renames
 * the .part file to the zip only after Verify passes, and Reject deletes any file that fails.
 * CanWrite is a standalone check for whether a directory accepts new files.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Torvono.Licensing;

namespace Torvono.Updates;

public sealed class UpdateException(string message) : Exception(message);

// Download, verification, staging and the hand-over to the detached applier.
public sealed class UpdateInstaller
{
    private readonly byte[] _publicKey;
    private readonly string _workDir;
    private readonly HttpClient _http;

    public UpdateInstaller(byte[] publicKey, string? workDir = null, HttpMessageHandler? handler = null)
    {
        _publicKey = publicKey;
        _workDir = workDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Torvono", "updates");
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromMinutes(30);
    }

    // Name the download by its build, not a constant, and write it to a .part
    // file that only becomes the zip once it has been verified.
    public async Task<string> DownloadAsync(
        UpdateItem item, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_workDir);
        // For build 1042 this gives Torvono-win-1042.zip and Torvono-win-1042.zip.part.
        var zip = Path.Combine(_workDir, $"Torvono-win-{item.Build}.zip");
        var part = zip + ".part";

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in chunks instead of being buffered in memory.
            using var response = await _http.GetAsync(
                item.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException(
                    $"The download failed (HTTP {(int)response.StatusCode}).");

            // Falls back to the feed's declared length when the server sends no Content-Length;
            // when both are missing or 0, no progress is reported. With 2,000,000 bytes, the first
            // 81,920-byte chunk reports about 0.041.
            var total = response.Content.Headers.ContentLength ?? item.Length;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var target = File.Create(part);

            var buffer = new byte[81920];
            long done = 0;
            int n;

            while ((n = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;

                // Math.Min keeps progress at 1.0 if the server sends more bytes than declared.
                if (total > 0) progress?.Report(Math.Min(1.0, (double)done / total));
            }
        }
        catch (HttpRequestException ex)
        {
            // Only HTTP errors are wrapped; cancellation and disk errors propagate unchanged.
            throw new UpdateException("The download failed: " + ex.Message);
        }

        // Runs after the try block, so the using declarations have already closed the .part stream
        // before Verify reads the file.
        Verify(part, item);
        File.Move(part, zip, overwrite: true);
        return zip;
    }

    public void Verify(string file, UpdateItem item)
    {
        var bytes = File.ReadAllBytes(file);

        byte[] signature;

        try
        {
            signature = Convert.FromBase64String(item.Signature);
        }
        catch (FormatException)
        {
            // A signature that is not valid base64 is handled like a wrong one, so the file is
            // deleted.
            throw Reject(file);
        }

        // The length is checked only when the feed declared one above 0.
        if ((item.Length > 0 && bytes.Length != item.Length)
            || !Ed25519Signatures.Verify(_publicKey, bytes, signature))
            throw Reject(file);
    }

    // Delete the bytes we will not install.
    private static UpdateException Reject(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (IOException)
        {
        }

        return new UpdateException("The update could not be verified and was not installed.");
    }

    public string Stage(string zip, long build)
    {
        var stage = Path.Combine(_workDir, "staging-" + build);
        // Removes leftovers from an earlier attempt at the same build, so stale files are not
        // later copied into the install.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        Directory.CreateDirectory(stage);

        // The trailing separator matters: without it, a sibling such as staging-42x would pass the
        // prefix check for staging-42.
        var full = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;

        using (var archive = ZipFile.OpenRead(zip))
            foreach (var entry in archive.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(stage, entry.FullName));

                // An entry such as ../x.dll resolves outside the staging directory and aborts the
                // whole extraction.
                if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                    throw new UpdateException("The update contains an unsafe path and was not installed.");

                // Zip entries whose names end in a slash are directories and carry no data.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }

        // HandOver starts Torvono.exe from the staging directory, so a package without it cannot
        // apply itself.
        if (!File.Exists(Path.Combine(stage, "Torvono.exe")))
            throw new UpdateException("The update does not contain Torvono.exe and was not installed.");

        return stage;
    }

    public static bool CanWrite(string directory)
    {
        try
        {
            // The process id in the name keeps two running instances from colliding on the same
            // probe file.
            var probe = Path.Combine(directory, $".write-test-{Environment.ProcessId}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    public static void HandOver(string stagingDir, string installDir)
    {
        // Runs the staged copy, whose files are not the ones being overwritten. The current
        // process id lets the applier wait for this process to exit before it copies.
        Process.Start(new ProcessStartInfo(Path.Combine(stagingDir, "Torvono.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = stagingDir,
            ArgumentList = { UpdateApplier.Flag, installDir, Environment.ProcessId.ToString() }
        });
    }
}
