namespace SysaNia;

/// <summary>The support section and the support inbox.</summary>
internal sealed partial class LauncherForm
{
    private static readonly string SupportSite = LauncherEndpoint.Url("https://support.foxrust.example").TrimEnd('/');
    private static readonly string SupportUrl = SupportSite + "/support.html";
    private static readonly HttpClient SupportHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    private List<SupportReply> supportReplies = new();
    private string? supportAccount, supportCredential;

    // Placeholders until the support issue is done.
    private void BindSupportInbox(Panel section) { }
    private Task RefreshSupportInboxAsync(bool force = false) => Task.CompletedTask;
}
