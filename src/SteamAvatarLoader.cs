using System.Xml.Linq;

namespace SysaNia;

/// <summary>The Steam avatar of an account: the Steam client's cached copy, or the full image
/// named by the account's public community profile.</summary>
internal static class SteamAvatarLoader
{
    private static readonly string Profiles = LauncherEndpoint.Url("https://steamcommunity.com/profiles/");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>config/avatarcache/&lt;id&gt;.png under the Steam folder, or null when absent or
    /// unreadable.</summary>
    public static Bitmap? ReadCached(string? steamPath, string id)
    {
        if (string.IsNullOrEmpty(steamPath)) return null;
        try { return Decode(File.ReadAllBytes(Path.Combine(steamPath, "config", "avatarcache", id + ".png"))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>The full avatar named by the profile's XML form; null on any failure.</summary>
    public static async Task<Bitmap?> ReadOnlineAsync(string id)
    {
        try
        {
            string xml = await Http.GetStringAsync(Profiles + Uri.EscapeDataString(id) + "/?xml=1").ConfigureAwait(false);
            string? avatar = XDocument.Parse(xml).Root?.Element("avatarFull")?.Value.Trim();
            if (!Uri.TryCreate(avatar, UriKind.Absolute, out Uri? url) || url.Scheme is not ("https" or "http")) return null;
            return Decode(await Http.GetByteArrayAsync(LauncherEndpoint.Url(url.AbsoluteUri)).ConfigureAwait(false));
        }
        catch { return null; }
    }

    /// <summary>A bitmap that no longer depends on the bytes or stream it came from.</summary>
    private static Bitmap Decode(byte[] bytes)
    {
        using MemoryStream stream = new(bytes);
        using Image image = Image.FromStream(stream);
        return new Bitmap(image);
    }
}
