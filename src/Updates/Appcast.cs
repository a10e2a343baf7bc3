using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Torvono.Updates;

public sealed record UpdateItem(
    string Version,
    long Build,
    string Url,
    long Length,
    string Signature,
    string MinimumSystemVersion,
    string? MinimumAutoupdateVersion,
    string Notes,
    DateTime? Published);

public static class Appcast
{
    private static readonly XNamespace Sparkle
        = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    // The base URL plus a token to authorise it, a platform to find our entry
    // in a feed that describes more than one platform, and a channel when
    // beta is on.
    public static Uri FeedUrl(string baseUrl, string? token, bool beta)
    {
        var b = new UriBuilder(baseUrl);
        var query = new List<string>();
        if (!string.IsNullOrEmpty(b.Query))
            query.Add(b.Query.TrimStart('?'));
        if (!string.IsNullOrEmpty(token))
            query.Add("token=" + Uri.EscapeDataString(token));
        query.Add("platform=windows");
        if (beta) query.Add("channel=beta");
        b.Query = string.Join("&", query);
        return b.Uri;
    }

    public static IReadOnlyList<UpdateItem> Parse(string xml)
    {
        var doc = XDocument.Parse(xml);
        var items = new List<UpdateItem>();

        // Items with no enclosure have nothing to download and are skipped.
        foreach (var node in doc.Descendants("item"))
        {
            var enclosure = node.Element("enclosure");
            if (enclosure == null) continue;

            // A feed that describes more than one platform names each entry's
            // OS. An entry for another platform is not an update for us.
            var os = (string?)enclosure.Attribute(Sparkle + "os");
            // An enclosure with no OS attribute counts as ours.
            if (os != null && !os.Equals("windows", StringComparison.OrdinalIgnoreCase))
                continue;

            var url = (string?)enclosure.Attribute("url");
            var sig = (string?)enclosure.Attribute(Sparkle + "edSignature");
            var build = (string?)node.Element(Sparkle + "version");
            var version = (string?)node.Element(Sparkle + "shortVersionString") ?? build;

            // An item missing its URL, signature or a numeric build is dropped rather than guessed
            // at. The display version falls back to the build string.
            if (url == null || sig == null || build == null || version == null
                || !long.TryParse(build, out var buildNumber))
                continue;
            // A missing or unreadable length gives 0, which turns the size check off in Verify.
            _ = long.TryParse((string?)enclosure.Attribute("length"), out var length);

            // A date without an offset is read as UTC, and every parsed date comes back in UTC; a
            // date that will not parse becomes null.
            DateTime? published = DateTime.TryParse(
                (string?)node.Element("pubDate"),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal
                    | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var d) ? d : null;

            items.Add(new UpdateItem(
                version,
                buildNumber,
                url,
                length,
                sig,
                (string?)node.Element(Sparkle + "minimumSystemVersion") ?? "10.0",
                (string?)node.Element(Sparkle + "minimumAutoupdateVersion"),
                PlainText((string?)node.Element("description") ?? ""),
                published));
        }
        return items;
    }

    // Release notes arrive as HTML (headings, bullets, line breaks). This
    // turns them into plain text: tags gone, entities decoded, line breaks
    // kept, blank lines collapsed so a trimmed bullet does not leave a hole.
    public static string PlainText(string html)
    {
        // Tags first: decoding before stripping would turn &lt; into a tag,
        // which the stripper would then treat as real markup.
        var text = WebUtility.HtmlDecode(Regex.Replace(
            Regex.Replace(html, @"<br\s*/?>|</p>|</div>|</li>", "\n", RegexOptions.IgnoreCase),
            @"<[^>]+>", ""));
        // Three or more newlines become one blank line, so "a\n\n\n\nb" becomes "a\n\nb".
        return Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
    }

    // The newest item this machine can install, and whether it is mandatory.
    //
    // Items whose minimum system version this Windows does not meet are
    // dropped before ordering by build: on an old Windows that release may
    // be everything published this month. "Latest" is the highest build
    // number, not the highest version string.
    public static (UpdateItem? Item, bool Mandatory) Pick(
        IEnumerable<UpdateItem> items, long currentBuild, string currentVersion, Version windows)
    {
        // Only builds strictly newer than the running one count. A minimum system version that
        // will not parse does not exclude the item.
        var item = items
            .Where(i => i.Build > currentBuild)
            .Where(i => !Version.TryParse(i.MinimumSystemVersion, out var min) || windows >= min)
            .OrderByDescending(i => i.Build)
            .FirstOrDefault();
        if (item is null) return (null, false);
        // Mandatory only when the running version is below the item's minimum autoupdate version;
        // an item with no minimum is never mandatory.
        var mandatory = item.MinimumAutoupdateVersion is { } min
            && AppVersion.Compare(currentVersion, min) < 0;
        return (item, mandatory);
    }
}
