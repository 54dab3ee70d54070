// Panel privacy and account routes, and the Steam community profile. The privacy policy comes from
// stubs/data/account-privacy.json; a ticket is issued for a SteamID with the policy's current
// consent revision and serves once; a decision needs a live ticket and that revision, is kept for
// the stand-in's run and is shown by GET .../decision?steamId=. The anti-cheat account route
// answers the status of stubs/data/account-status.json for the SteamID ("clear" when it has none),
// stamped with the server's time. Each account of stubs/data/account-steam.json (read at start)
// has a public profile in XML form naming its full avatar, stubs/data/account-avatar.png.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static partial class StandIn
{
    static readonly ConcurrentDictionary<string, string> PrivacyTickets = new();
    static readonly ConcurrentDictionary<string, string> PrivacyDecisions = new();

    static JsonNode AccountData(string name) => JsonNode.Parse(File.ReadAllText(Data(name)))!;
    static string? ConsentRevision() => (string?)AccountData("account-privacy.json")["consentRevision"];

    static partial void MapAccount()
    {
        Routes["GET /panel/api/client/privacy/policy"] = context => Json(context, AccountData("account-privacy.json").ToJsonString());
        Routes["GET /panel/api/client/privacy/ticket"] = context =>
        {
            string? steam = context.Request.QueryString["steamId"];
            if (steam is null || !Regex.IsMatch(steam, "^[0-9]{17}$")) return Json(context, new { error = "steamId" }, 400);
            string ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            PrivacyTickets[ticket] = steam;
            return Json(context, new { ticket, consentRevision = ConsentRevision() });
        };
        Routes["POST /panel/api/client/privacy/decision"] = async context =>
        {
            JsonObject decision = JsonNode.Parse(await Body(context))!.AsObject();
            if (!PrivacyTickets.TryRemove((string?)decision["ticket"] ?? "", out string? steam)) { await Json(context, new { error = "ticket" }, 403); return; }
            if ((string?)decision["consentRevision"] != ConsentRevision()) { await Json(context, new { error = "consentRevision" }, 409); return; }
            decision.Remove("ticket");
            decision["steamId"] = steam;
            decision["receivedUtc"] = DateTimeOffset.UtcNow;
            PrivacyDecisions[steam] = decision.ToJsonString();
            await Json(context, new { saved = true });
        };
        Routes["GET /panel/api/client/privacy/decision"] = context =>
            PrivacyDecisions.TryGetValue(context.Request.QueryString["steamId"] ?? "", out string? decision)
                ? Json(context, decision) : Json(context, new { error = "no decision" }, 404);
        Routes["POST /panel/api/anticheat/account"] = async context =>
        {
            string steam = (string?)JsonNode.Parse(await Body(context))?["steamId"] ?? "";
            JsonObject status = AccountData("account-status.json")[steam]?.DeepClone().AsObject() ?? new() { ["status"] = "clear" };
            status["serverUtc"] = DateTimeOffset.UtcNow;
            await Json(context, status.ToJsonString());
        };
        foreach (JsonNode? profile in AccountData("account-steam.json").AsArray())
        {
            string id = (string)profile!["steamId"]!;
            Routes[$"GET /profiles/{id}/"] = context =>
            {
                string persona = (string?)AccountData("account-steam.json").AsArray().FirstOrDefault(item => (string?)item?["steamId"] == id)?["persona"] ?? id;
                return Reply(context, 200, "text/xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<profile><steamID64>{id}</steamID64>" +
                    $"<steamID>{SecurityElement.Escape(persona)}</steamID><avatarFull>https://avatars.steam.example/avatars/{id}_full.png</avatarFull></profile>");
            };
            Routes[$"GET /avatars/{id}_full.png"] = context => Reply(context, 200, "image/png", File.ReadAllBytes(Data("account-avatar.png")));
        }
    }
}
