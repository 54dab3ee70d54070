using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace SysaNia;

internal sealed record FoxAnnouncement(string? Title, string? Description, string? Body, string? ImageUrl, string? Url, DateTimeOffset? PublishedUtc)
{
    public string? Id { get; init; }
    public string? Type { get; init; }
    public string? Category { get; init; }
    public bool? IsMaintenance { get; init; }
    public string? Date { get; init; }
}

internal sealed record GameServerMetrics(int Players, int Slots, bool Answered)
{
    public string Readout => $"{Players}/{Slots}";
}

/// <summary>The project site: its announcements and the media their pictures come from.</summary>
internal static class FoxWeb
{
    private static readonly string AnnouncementsUrl = LauncherEndpoint.Url("https://foxrust.example/api/announcements");
    private static readonly string SiteMediaUrl = LauncherEndpoint.Url("https://foxrust.example/media/");
    private static readonly HttpClient SiteClient = new() { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>The site's announcements, newest first as the site lists them; empty on any failure.</summary>
    public static async Task<IReadOnlyList<FoxAnnouncement>> AnnouncementsAsync()
    {
        try
        {
            return await SiteClient.GetFromJsonAsync<FoxAnnouncement[]>(AnnouncementsUrl, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? Array.Empty<FoxAnnouncement>();
        }
        catch
        {
            return Array.Empty<FoxAnnouncement>();
        }
    }

    /// <summary>Accepts an absolute http or https image address, routed like every other address.</summary>
    public static bool TryMediaUri(string url, out Uri uri)
    {
        uri = null!;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? given) || (given.Scheme != Uri.UriSchemeHttp && given.Scheme != Uri.UriSchemeHttps)) return false;
        uri = new Uri(LauncherEndpoint.Url(given.AbsoluteUri));
        return true;
    }

    /// <summary>Asks for TLS 1.2 or newer: the older protocols are dropped from the process setting.</summary>
    public static void RequireTls12OrNewer() =>
        ServicePointManager.SecurityProtocol = (ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12)
#pragma warning disable CS0618 // Ssl3 is obsolete: named here only to be switched off.
            & ~(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11);
#pragma warning restore CS0618

    /// <summary>A 403 from a media host other than the site, which then serves the same picture itself.</summary>
    public static bool IsForbiddenByMediaHost(HttpResponseMessage response) =>
        response.StatusCode == HttpStatusCode.Forbidden
        && response.RequestMessage?.RequestUri?.AbsoluteUri.StartsWith(SiteMediaUrl, StringComparison.OrdinalIgnoreCase) == false;

    /// <summary>The same picture through the site's media folder, by its file name.</summary>
    public static string FoxHost(string url) =>
        SiteMediaUrl + Uri.EscapeDataString(Uri.UnescapeDataString(new Uri(url).Segments.Last()));
}

internal static class FoxSecure
{
    /// <summary>
    /// Base64 SHA-256 hashes of the public keys the site's media may present. None is configured
    /// yet, so the chain alone decides.
    /// </summary>
    internal static string[] PinnedKeys = Array.Empty<string>();

    public static bool PinnedServerCertificate(X509Certificate2 certificate)
    {
        using (X509Chain chain = new())
            if (!chain.Build(certificate)) return false;
        if (PinnedKeys.Length == 0) return true;
        using SHA256 sha = SHA256.Create();
        return PinnedKeys.Contains(Convert.ToBase64String(sha.ComputeHash(certificate.GetPublicKey())), StringComparer.Ordinal);
    }
}
