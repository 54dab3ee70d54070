using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SysaNia;

/// <summary>The support section and the support inbox.</summary>
internal sealed partial class LauncherForm
{
    private static readonly string SupportSite = LauncherEndpoint.Url("https://support.foxrust.example").TrimEnd('/');
    private static readonly string SupportUrl = SupportSite + "/support.html";
    private static readonly HttpClient SupportHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly JsonSerializerOptions SupportJson = new(JsonSerializerDefaults.Web);
    private List<SupportReply> supportReplies = new();
    private string? supportAccount, supportCredential;
    private readonly System.Windows.Forms.Timer supportInboxTimer = new() { Interval = 5000 };
    private Label? supportUnread;
    private bool supportInboxBusy;
    private DateTimeOffset nextSupportRefresh;

    private sealed record SupportCredentialReply(string? Credential);

    /// <summary>
    /// Adds the replies button and the unread count to the section. The timer looks at the Steam ID
    /// every five seconds: a new ID is fetched at once, the same one once a minute.
    /// </summary>
    private void BindSupportInbox(Panel section)
    {
        var replies = MakeButton("Ответы поддержки", 22, 168, 287, 45, SurfaceRaised, Color.White, GuardGlyph.Support);
        replies.Click += (_, _) => ShowSupportReplies();
        section.Controls.Add(replies);
        supportUnread = AddLabel(section, "", 327, 178, 700, 26, 11, FontStyle.Bold, Muted);
        if (previewMode) return;
        supportInboxTimer.Tick += async (_, _) => await RefreshSupportInboxAsync();
        Shown += async (_, _) => { supportInboxTimer.Start(); await RefreshSupportInboxAsync(); };
        FormClosed += (_, _) => supportInboxTimer.Dispose();
    }

    /// <summary>
    /// Reads the replies of the current Steam ID with its credential: the stored one, or one the
    /// site issues for that ID, which is then stored. Force skips the one-minute wait.
    /// </summary>
    private async Task RefreshSupportInboxAsync(bool force = false)
    {
        string steam = steamId.Text;
        if (IsDisposed) return;
        if (steam != supportAccount)
        {
            // Another account shows nothing of the previous one and uses its own credential.
            supportAccount = steam;
            supportCredential = LauncherPrivacy.ValidSteam(steam) ? ReadSupportCredential(steam) : null;
            supportReplies = new();
            nextSupportRefresh = default;
            ShowSupportUnread();
        }
        // A forced refresh that meets one in flight runs at the next tick.
        if (supportInboxBusy) { if (force) nextSupportRefresh = default; return; }
        if (!LauncherPrivacy.ValidSteam(steam) || (!force && DateTimeOffset.UtcNow < nextSupportRefresh)) return;
        supportInboxBusy = true;
        nextSupportRefresh = DateTimeOffset.UtcNow.AddMinutes(1);
        try
        {
            string? credential = supportCredential;
            if (credential is null)
            {
                using var issued = await SupportHttp.PostAsJsonAsync(SupportSite + "/api/support/launcher/credential", new { steamId = steam });
                issued.EnsureSuccessStatusCode();
                credential = (await issued.Content.ReadFromJsonAsync<SupportCredentialReply>(SupportJson))?.Credential;
                if (string.IsNullOrEmpty(credential)) return;
                SaveSupportCredential(steam, credential!);
                if (supportAccount == steam) supportCredential = credential;
            }
            using var request = new HttpRequestMessage(HttpMethod.Get, SupportSite + "/api/support/launcher/replies");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
            using var response = await SupportHttp.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var replies = await response.Content.ReadFromJsonAsync<List<SupportReply>>(SupportJson);
            // The answer counts only while the same account is shown.
            if (IsDisposed || supportAccount != steam || replies is null) return;
            supportReplies = replies;
            ShowSupportUnread();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException) { }
        finally { supportInboxBusy = false; }
    }

    private void ShowSupportUnread()
    {
        if (supportUnread is null || supportUnread.IsDisposed) return;
        int unread = supportReplies.Count(reply => reply.Unread);
        supportUnread.Text = unread > 0 ? $"Непрочитанных ответов: {unread}" : supportReplies.Count > 0 ? "Новых ответов нет" : "";
        supportUnread.ForeColor = unread > 0 ? FoxOrange : Muted;
    }
}
