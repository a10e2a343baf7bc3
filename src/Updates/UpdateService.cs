using System.IO;
using System.Net.Http;
using System.Xml;
using Torvono.Licensing;

namespace Torvono.Updates;

/// <summary>
/// The app's self-update: reads the appcast, picks the newest build this machine can take, and
/// has <see cref="UpdateInstaller"/> download, verify and stage it. <see cref="Changed"/> is
/// raised from whatever thread made the change; the windows marshal it themselves.
/// </summary>
public sealed class UpdateService
{
    // The first check waits a little, so it does not compete with the window's own start-up.
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly LicenseConfig _config;
    private readonly LicenseManager _license;
    private readonly string? _workDir;
    private readonly HttpMessageHandler? _handler;
    private readonly HttpClient _http;
    private readonly object _gate = new();
    private bool _started;

    public UpdateService(
        LicenseConfig config, LicenseManager license, string? workDir = null, HttpMessageHandler? handler = null)
    {
        _config = config;
        _license = license;
        _workDir = workDir;
        _handler = handler;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
    }

    public bool IsEnabled => _config.UpdatesEnabled;

    public UpdateState State { get; private set; } = UpdateState.Idle;

    /// <summary>The item the last check picked, or null when there is none.</summary>
    public UpdateItem? Available { get; private set; }

    /// <summary>
    /// The picked item cannot be installed by this build: it asks for a newer updater than this
    /// one, or this process cannot write to its own install folder.
    /// </summary>
    public bool ManualOnly { get; private set; }

    /// <summary>Download progress, 0 to 100.</summary>
    public double Progress { get; private set; }

    public string? Error { get; private set; }

    public event Action? Changed;

    /// <summary>Starts the background checks, once.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (!IsEnabled || _started) return;
            _started = true;
        }
        Task.Run(async () =>
        {
            await Task.Delay(FirstCheckDelay);
            while (true)
            {
                await CheckAsync();
                await Task.Delay(CheckInterval);
            }
        });
    }

    public async Task CheckAsync()
    {
        lock (_gate)
        {
            // A check while one runs, or while a download is under way or staged, would replace
            // the item being installed.
            if (!IsEnabled || State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Ready)
                return;
            State = UpdateState.Checking;
            Error = null;
        }
        Changed?.Invoke();

        try
        {
            using var response = await _http.GetAsync(
                Appcast.FeedUrl(_config.FeedUrl, _license.Token, beta: false));
            if (!response.IsSuccessStatusCode)
                throw new UpdateException($"The update check failed (HTTP {(int)response.StatusCode}).");

            var (item, mandatory) = Appcast.Pick(
                Appcast.Parse(await response.Content.ReadAsStringAsync()),
                AppVersion.Build, AppVersion.Version, Environment.OSVersion.Version);
            lock (_gate)
            {
                Available = item;
                ManualOnly = item is not null
                    && (mandatory || !UpdateInstaller.CanWrite(AppContext.BaseDirectory));
                State = item is null ? UpdateState.UpToDate : UpdateState.Available;
            }
        }
        catch (Exception ex) when (ex is UpdateException or HttpRequestException or TaskCanceledException
                                       or XmlException)
        {
            Fail(ex is UpdateException ? ex.Message : "The update check failed: " + ex.Message);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Downloads, verifies and stages the available item, and returns the staging folder; null
    /// when there is nothing to prepare or preparing failed.
    /// </summary>
    public async Task<string?> PrepareAsync()
    {
        UpdateItem item;
        lock (_gate)
        {
            // A manual-only item is for the download page; this build must not install it itself.
            if (State != UpdateState.Available || Available is null || ManualOnly) return null;
            item = Available;
            State = UpdateState.Downloading;
            Progress = 0;
            Error = null;
        }
        Changed?.Invoke();

        try
        {
            var installer = new UpdateInstaller(_config.UpdateKeyBytes!, _workDir, _handler);
            var zip = await installer.DownloadAsync(item, new Reporter(Report));
            var stage = installer.Stage(zip, item.Build);
            lock (_gate) State = UpdateState.Ready;
            Changed?.Invoke();
            return stage;
        }
        catch (Exception ex) when (ex is UpdateException or IOException or UnauthorizedAccessException
                                       or InvalidDataException or TaskCanceledException)
        {
            Fail(ex.Message);
            Changed?.Invoke();
            return null;
        }
    }

    // Changed is raised only when the whole percentage moves, not for every buffer read.
    private void Report(double fraction)
    {
        var percent = Math.Floor(fraction * 100);
        if (percent == Progress) return;
        Progress = percent;
        Changed?.Invoke();
    }

    // Nothing is offered after a failure until the next check finds it again.
    private void Fail(string message)
    {
        lock (_gate)
        {
            State = UpdateState.Failed;
            Error = message;
            Available = null;
            ManualOnly = false;
        }
    }

    // Reports on the downloading thread, in order, so no late report lands after the download
    // has ended, as one posted through Progress<T> could.
    private sealed class Reporter(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
