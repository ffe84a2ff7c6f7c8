/*
 * Defines the stored configuration: shared device fields plus a list of profiles, each with an id,
 * name, color, server URL and WebView profile name. Static helpers compare server URLs while
 * ignoring outer whitespace, trailing slashes and case, and turn a display name into a lowercase
 * id.
 */
namespace LanlaRo.Profiles;

public sealed record KasseProfile
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Color { get; init; } = ProfileDefaults.MainColor;
    public string ServerUrl { get; init; } = "https://app.dorsalor.de";
    public required string WebViewProfile { get; init; }

    public static bool ServerUrlChanged(string before, string after) =>
        !string.Equals(NormalizeUrl(before), NormalizeUrl(after), StringComparison.OrdinalIgnoreCase);

    private static string NormalizeUrl(string url) => (url ?? "").Trim().TrimEnd('/');

    public static string SanitizeWebViewProfile(string raw)
    {
        var s = Transliterate(raw).ToLowerInvariant();
        var sb = new System.Text.StringBuilder();
        foreach (var c in s)
        {
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            // Caps the id at 64 characters.
            if (sb.Length == 64) break;
        }
        var clean = sb.ToString().Trim('-');
        // When nothing usable is left, as with "!!!", falls back to "p" plus the unsigned string
        // hash, which in .NET can differ between process runs.
        return clean.Length == 0 ? "p" + ((uint)raw.GetHashCode()) : clean;
    }

    private static string Transliterate(string s) =>
        s.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
         .Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue");
}

public sealed record ProfileConfig
{
    public string Printer { get; init; }
    public int DrawerPin { get; init; } = 2;
    public string ServerUrl { get; init; }
    public string UpdateChannel { get; init; }
    public string DefaultProfileId { get; init; } = ProfileDefaults.MainProfileId;
    public List<KasseProfile> Profiles { get; init; } = new();
}
