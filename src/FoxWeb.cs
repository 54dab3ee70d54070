using System.Security.Cryptography.X509Certificates;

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

internal static class FoxWeb
{
    // Placeholders until the news issue is done.
    public static Task<IReadOnlyList<FoxAnnouncement>> AnnouncementsAsync() => Task.FromResult<IReadOnlyList<FoxAnnouncement>>(Array.Empty<FoxAnnouncement>());
    public static bool TryMediaUri(string url, out Uri uri) { uri = null!; return false; }
    public static void ApplyPinnedTls() { }
    public static bool ResourceForbiddenBug(HttpResponseMessage response) => false;
    public static string FoxHost(string url) => url;
}

internal static class FoxSecure
{
    // Placeholder until the news issue is done.
    public static bool PinnedServerCertificate(X509Certificate2 certificate) => false;
}

internal sealed class AnnouncementNoticeDialog : Form
{
    // Placeholder until the news issue is done.
    public AnnouncementNoticeDialog(string title, string kind, string message, string? date) { }
}
