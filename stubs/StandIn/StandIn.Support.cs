// Support site: issues a credential for a SteamID, lists that account's replies from
// stubs/data/support-replies.json (read on each request; a reply without "steamId" goes to every
// account) with their unread state, and marks them read through an id. Credentials and read marks
// are kept in support-state.json in the run folder, so they outlive a restart.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static partial class StandIn
{
    sealed record SupportReplyData(long Id, string? SteamId, string? ReportId, string Message, DateTimeOffset CreatedUtc, bool HasImage);
    sealed record SupportState(Dictionary<string, string> Credentials, Dictionary<string, long> ReadThrough);

    static readonly object SupportLock = new();
    static readonly JsonSerializerOptions SupportJson = new(JsonSerializerDefaults.Web);
    static string SupportStatePath => Path.Combine(Environment.GetEnvironmentVariable("SYSANIA_RUN") ?? Path.GetTempPath(), "support-state.json");

    static partial void MapSupport()
    {
        Routes["POST /api/support/launcher/credential"] = async context =>
        {
            string? steam = (string?)JsonNode.Parse(await Body(context))?["steamId"];
            if (steam is null || !Regex.IsMatch(steam, "^[0-9]{17}$")) { await Json(context, new { error = "steamId" }, 400); return; }
            string credential = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            ChangeSupportState(state => state.Credentials[credential] = steam);
            await Json(context, new { credential });
        };
        Routes["GET /api/support/launcher/replies"] = async context =>
        {
            if (SupportAccount(context) is not { } steam) { await Json(context, new { error = "credential" }, 401); return; }
            long read = ChangeSupportState(state => state.ReadThrough.GetValueOrDefault(steam));
            var replies = JsonSerializer.Deserialize<SupportReplyData[]>(File.ReadAllText(Data("support-replies.json")), SupportJson) ?? [];
            await Json(context, replies.Where(reply => reply.SteamId is null || reply.SteamId == steam).OrderByDescending(reply => reply.Id)
                .Select(reply => new { reply.Id, reply.ReportId, reply.Message, reply.CreatedUtc, reply.HasImage, Unread = reply.Id > read }));
        };
        Routes["POST /api/support/launcher/read"] = async context =>
        {
            if (SupportAccount(context) is not { } steam) { await Json(context, new { error = "credential" }, 401); return; }
            long through = (long?)JsonNode.Parse(await Body(context))?["through"] ?? 0;
            ChangeSupportState(state => state.ReadThrough[steam] = Math.Max(through, state.ReadThrough.GetValueOrDefault(steam)));
            await Json(context, new { through });
        };
    }

    /// <summary>The SteamID the bearer credential was issued for, or null.</summary>
    static string? SupportAccount(HttpListenerContext context)
    {
        string header = context.Request.Headers["Authorization"] ?? "";
        if (!header.StartsWith("Bearer ")) return null;
        return ChangeSupportState(state => state.Credentials.GetValueOrDefault(header[7..].Trim()));
    }

    /// <summary>Reads the state, applies the change and writes it back, one request at a time.</summary>
    static T ChangeSupportState<T>(Func<SupportState, T> change)
    {
        lock (SupportLock)
        {
            var state = File.Exists(SupportStatePath) ? JsonSerializer.Deserialize<SupportState>(File.ReadAllText(SupportStatePath), SupportJson)! : new(new(), new());
            T result = change(state);
            File.WriteAllText(SupportStatePath, JsonSerializer.Serialize(state, SupportJson));
            return result;
        }
    }
}
