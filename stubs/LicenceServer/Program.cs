using System.Net;
using System.Text;

namespace LicenceServer;

/// <summary>
///     A stand-in for the maker's licence and update server, which cannot be had here. It listens
///     on 127.0.0.1 at the port src/license-config.json names and refuses everything: it issues no
///     token, holds no signing key, sells nothing and publishes no release.
/// </summary>
public static class Program
{
    private const string Prefix = "http://127.0.0.1:47411/";

    private const string NoSale =
        "<!doctype html><title>Torvono</title><p>This is a local stand-in for the licence server. " +
        "No purchase or offline activation is available here, so no licence is ever paid for.</p>";

    // An appcast with no items, so every update check finds nothing newer.
    private const string EmptyFeed =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
        "<rss version=\"2.0\" xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\">" +
        "<channel><title>Torvono</title></channel></rss>\n";

    public static void Main()
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(Prefix);
        listener.Start();
        Console.WriteLine($"Licence server stand-in listening on {Prefix} (refuses everything). Ctrl+C stops it.");
        while (true)
        {
            var context = listener.GetContext();
            var (status, type, body) = Answer(context.Request.Url!.AbsolutePath);
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {status}");
            var bytes = Encoding.UTF8.GetBytes(body);
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException)
            {
                // The listener may have answered a malformed request itself, or the client left;
                // either way the next request is still served.
            }
        }
    }

    // The error codes are the ones LicenseClient.ErrorFor maps: an unknown key, a trial already
    // used, and a token the server does not know for every other call.
    private static (int Status, string Type, string Body) Answer(string path) => path.TrimEnd('/') switch
    {
        "/v1/activate" => Refuse(404, "invalid_key"),
        "/v1/trial" => Refuse(403, "trial_used"),
        var p when p.StartsWith("/v1/", StringComparison.Ordinal) => Refuse(401, "invalid_token"),
        "/buy" or "/offline" => (200, "text/html; charset=utf-8", NoSale),
        "/appcast.xml" => (200, "application/rss+xml; charset=utf-8", EmptyFeed),
        _ => (404, "text/plain; charset=utf-8", "not found"),
    };

    private static (int, string, string) Refuse(int status, string error)
        => (status, "application/json", $"{{\"error\":\"{error}\"}}");
}
