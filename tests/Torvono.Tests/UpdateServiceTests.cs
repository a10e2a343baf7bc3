/*
 * Tests the update flow end to end against an in-memory HTTP handler, with no network. Each test
 * builds a signed appcast feed and a small zip, calls CheckAsync and then PrepareAsync, and
 * inspects State, Available, ManualOnly, Error and the work directory. The handler reads the feed
 * and zip status fields on every request and logs each URI it is asked for, so a test can set a
 * failure after building the service but before checking.
 */
using System.IO.Compression;
using System.Net;
using Torvono.Licensing;
using Torvono.Updates;
using Xunit;

namespace Torvono.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// Bytes 1 to 32, used both to sign the zip and to derive the public key in the config, so
    /// signatures verify unless a test passes its own.
    /// </summary>
    static readonly byte[] Seed = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    readonly TempDir _dir = new();
    readonly List<Uri> _asked = [];
    /// <summary>
    /// The feed's length attribute and default signature are computed from this exact array, and
    /// the server returns the same bytes.
    /// </summary>
    readonly byte[] _zip = Zip();
    HttpStatusCode _feedStatus = HttpStatusCode.OK, _zipStatus = HttpStatusCode.OK;

    public void Dispose() => _dir.Dispose();

    static byte[] Zip()
    {
        using var ms = new MemoryStream();
        // The archive must be disposed before ToArray so its central directory is written;
        // otherwise the bytes would be an incomplete zip.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var name in new[] { "Torvono.exe", "runtimes/native.dll" })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                    w.Write("new " + name);
        return ms.ToArray();
    }

    // Linux reports its kernel version as the OS version, so the feed asks for no more than 0.0.
    string Feed(long build, string? minAuto = null, byte[]? signature = null) => $"""
        <rss xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel><item>
        <sparkle:version>{build}</sparkle:version><sparkle:shortVersionString>9.9</sparkle:shortVersionString>
        <sparkle:minimumSystemVersion>0.0</sparkle:minimumSystemVersion>
        {(minAuto is null ? "" : $"<sparkle:minimumAutoupdateVersion>{minAuto}</sparkle:minimumAutoupdateVersion>")}
        <enclosure url="http://127.0.0.1/Torvono.zip" length="{_zip.Length}"
          sparkle:edSignature="{Convert.ToBase64String(signature ?? Ed25519Signatures.Sign(Seed, _zip))}"/>
        </item></channel></rss>
        """;

    UpdateService Service(string feed)
    {
        var key = Convert.ToBase64String(Ed25519Signatures.PublicKeyFor(Seed));
        var config = new LicenseConfig
        {
            LicenseUrl = "http://127.0.0.1/", LicensePublicKey = key,
            FeedUrl = "http://127.0.0.1/appcast.xml", UpdatePublicKey = key,
        };
        // The stored token is sent to the feed, which is why the first request's query carries
        // token=tok.
        var secrets = new MemorySecretStore();
        secrets.Set("license.token", "tok");
        var server = new Server(r =>
        {
            _asked.Add(r.RequestUri!);
            // Every path other than /appcast.xml gets the zip, so the enclosure URL only needs the
            // right host.
            return r.RequestUri!.AbsolutePath == "/appcast.xml"
                ? new(_feedStatus) { Content = new StringContent(feed) }
                : new(_zipStatus) { Content = new ByteArrayContent(_zip) };
        });
        // The work directory starts absent; the failure test requires it to be absent or empty
        // afterwards.
        return new UpdateService(config, new LicenseManager(config, secrets, deviceId: "dev"), _dir.File("work"), server);
    }

    [Fact]
    public async Task NewerBuild_IsAvailable_StagedAndCopiedOverTheInstall()
    {
        // Build + 1 makes the feed strictly newer; the up-to-date test uses an equal build.
        var service = Service(Feed(AppVersion.Build + 1));
        var changes = 0;
        service.Changed += () => changes++;

        await service.CheckAsync();
        Assert.Equal(UpdateState.Available, service.State);
        Assert.Equal("9.9", service.Available!.Version);
        Assert.False(service.ManualOnly);
        Assert.Equal("?token=tok&platform=windows", _asked[0].Query);

        var stage = await service.PrepareAsync();
        Assert.Equal(UpdateState.Ready, service.State);
        Assert.Equal(100, service.Progress);
        // Checking and downloading together must raise at least five Changed events.
        Assert.True(changes > 4);

        var install = Directory.CreateDirectory(_dir.File("install")).FullName;
        File.WriteAllText(Path.Combine(install, "Torvono.exe"), "old");
        File.WriteAllText(Path.Combine(install, "settings.json"), "kept");
        UpdateApplier.CopyTree(stage!, install, TimeSpan.Zero);
        Assert.Equal("new Torvono.exe", File.ReadAllText(Path.Combine(install, "Torvono.exe")));
        Assert.Equal("new runtimes/native.dll", File.ReadAllText(Path.Combine(install, "runtimes", "native.dll")));
        // A file missing from the stage survives, so CopyTree overwrites and adds files but does
        // not delete any.
        Assert.Equal("kept", File.ReadAllText(Path.Combine(install, "settings.json")));
    }

    [Fact]
    public async Task NoNewerBuild_IsUpToDate()
    {
        var service = Service(Feed(AppVersion.Build));
        await service.CheckAsync();
        Assert.Equal(UpdateState.UpToDate, service.State);
        Assert.Null(service.Available);
        Assert.Null(await service.PrepareAsync());
    }

    [Fact]
    public async Task MinimumAutoupdateAboveThisVersion_IsManualOnly()
    {
        // 99999 is above the running build, so the update is reported but PrepareAsync declines to
        // download it.
        var service = Service(Feed(AppVersion.Build + 1, minAuto: "99999"));
        await service.CheckAsync();
        Assert.Equal(UpdateState.Available, service.State);
        Assert.True(service.ManualOnly);
        Assert.Null(await service.PrepareAsync());
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("download")]
    [InlineData("feed")]
    public async Task Failure_EndsFailed_WithNothingStaged(string failing)
    {
        // Signing [1, 2, 3] with the correct key gives a signature that is valid but does not
        // match the zip.
        var service = Service(Feed(AppVersion.Build + 1,
            signature: failing == "signature" ? Ed25519Signatures.Sign(Seed, [1, 2, 3]) : null));
        if (failing == "download") _zipStatus = HttpStatusCode.NotFound;
        if (failing == "feed") _feedStatus = HttpStatusCode.InternalServerError;

        await service.CheckAsync();
        // When the feed fails, CheckAsync already ends Failed, so there is nothing to prepare.
        if (failing != "feed") Assert.Null(await service.PrepareAsync());

        Assert.Equal(UpdateState.Failed, service.State);
        Assert.NotNull(service.Error);
        Assert.Null(service.Available);
        Assert.Empty(Directory.Exists(_dir.File("work")) ? Directory.GetFileSystemEntries(_dir.File("work")) : []);
    }

    /// <summary>
    /// Answers synchronously from the supplied function, letting each test decide every response.
    /// </summary>
    sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request));
    }
}
