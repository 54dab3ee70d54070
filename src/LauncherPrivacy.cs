/*
 * Keeps a privacy policy and per-player consent choices as JSON files in a local application data
 * folder, and exchanges them with a panel server over HTTP. RefreshAsync downloads the policy and
 * stores it, while Cached falls back to the stored copy or to an embedded resource. Choices are
 * keyed by a 17-digit Steam ID: Load and Save touch only local files, and SyncAsync first requests
 * a ticket and then posts the choice with it. Read and Write share the Data folder and the Json
 * options, and every request goes through the one shared client.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SysaNia;

internal static class LauncherPrivacy
{
    private static readonly string Root = LauncherEndpoint.Url("https://game-panel.example/panel/api/");
    private static readonly HttpClient Http;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FOX GUARD", "Privacy");

    static LauncherPrivacy()
    {
        HttpClientHandler handler = new();
        handler.AllowAutoRedirect = false;
        // Redirects are not followed, requests time out after four seconds, and buffered response
        // bodies are capped at 512,000 bytes.
        Http = new(handler) { Timeout = TimeSpan.FromSeconds(4), MaxResponseContentBufferSize = 512_000 };
    }

    /// <summary>Returns the saved policy, or the copy embedded in the executable
    /// for first run and connection loss.</summary>
    public static Policy Cached()
    {
        // A saved policy counts only if its Body has at least two characters; a missing, oversized
        // or unreadable file also falls through to the embedded text.
        if (Read<Policy>("policy.json") is { Body.Length: > 1 } saved) return saved;
        using Stream stream = typeof(LauncherPrivacy).Assembly.GetManifestResourceStream("FOXGuardPrivacy")!;
        using StreamReader reader = new(stream);
        return new("1.0", "1.0", "1.0", reader.ReadToEnd(), DateTimeOffset.Parse("2026-11-26T00:00:00Z"));
    }

    public static async Task<(Policy Policy, bool Fresh)> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(Root + "client/privacy/policy", ct).ConfigureAwait(false);
            // Because redirects are not followed, a 3xx reply lands here too and yields the cached
            // policy with Fresh false.
            if (!response.IsSuccessStatusCode) return (Cached(), false);
            Policy? policy = await response.Content.ReadFromJsonAsync<Policy>(Json, ct).ConfigureAwait(false);
            // A null field would throw on Length and reach the catch, which also returns the
            // cached policy.
            if (policy is null || policy.Revision.Length == 0 || policy.ConsentRevision.Length == 0 || policy.Version.Length == 0 || policy.Body.Length == 0) return (Cached(), false);
            // A failed save is ignored, so the downloaded policy is still returned as fresh.
            Write("policy.json", policy);
            return (policy, true);
        }
        catch { return (Cached(), false); }
    }

    /// <summary>
    /// Using \z instead of $ rejects a trailing newline, so "12345678901234567" passes while 16
    /// digits or "12345678901234567\n" fail; this also keeps the ID safe to use as a file name.
    /// </summary>
    public static bool ValidSteam(string steamId) => Regex.IsMatch(steamId, @"^[0-9]{17}\z");
    public static Choice? Load(string steamId) => ValidSteam(steamId) ? Read<Choice>(steamId + ".json") : null;
    public static bool Save(Choice decision) => ValidSteam(decision.SteamId) && Write(decision.SteamId + ".json", decision);

    /// <summary>Fetches a ticket for the player and submits the decision to the server
    /// when the server's consent revision matches the decision's.</summary>
    public static async Task<bool> SyncAsync(Choice decision, CancellationToken ct)
    {
        using HttpResponseMessage ticketResponse = await Http.GetAsync(Root + "client/privacy/ticket?steamId=" + Uri.EscapeDataString(decision.SteamId), ct).ConfigureAwait(false);
        // Unlike RefreshAsync, network, timeout and JSON errors are not caught here and reach the
        // caller.
        if (!ticketResponse.IsSuccessStatusCode) return false;
        Stream stream = await ticketResponse.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using JsonDocument ticket = JsonDocument.Parse(stream);
        // Nothing is posted unless the reply holds both properties and its consentRevision equals
        // the revision the player decided on.
        JsonElement reply = ticket.RootElement; if (!reply.TryGetProperty("ticket", out JsonElement ticketValue) || !reply.TryGetProperty("consentRevision", out JsonElement revision) || revision.GetString() != decision.ConsentRevision) return false;
        using HttpResponseMessage response = await Http.PostAsJsonAsync(Root + "client/privacy/decision", new
        {
            ticket = ticketValue.GetString(), ConsentRevision = decision.ConsentRevision, Accepted = decision.Accepted,
            Screenshot = decision.Screenshot, HardwareId = decision.HardwareId
        }, ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    private static T? Read<T>(string name) where T : class
    {
        try
        {
            FileInfo file = new(Path.Combine(Data, name));
            // Files over 512,000 bytes are treated as absent rather than read.
            return file.Exists && file.Length <= 512_000 ? JsonSerializer.Deserialize<T>(File.ReadAllText(file.FullName), Json) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static bool Write<T>(string name, T data)
    {
        try
        {
            Directory.CreateDirectory(Data);
            string final = Path.Combine(Data, name);
            // A random temporary name keeps concurrent writes from sharing a file, and the
            // overwriting move replaces the old file in one step.
            string temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(data, Json));
                File.Move(temp, final, true);
                return true;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    internal sealed record Policy(string Revision, string ConsentRevision, string Version, string Body, DateTimeOffset PublishedUtc);
    internal sealed record Choice(string SteamId, string ConsentRevision, string Version, bool Accepted, bool Screenshot, bool HardwareId, DateTimeOffset DecidedUtc);
}
