// Anti-cheat panel (a server that is not rebuilt): the signature catalog from
// stubs/data/game-signatures.json, and sessions kept in memory. A session opens for a known
// address, or without one for a player that stubs/data/game-panel.json places on a server; its
// admin requests are queued with POST /stand-in/anticheat/request {"kind":"processes"|"snapshot"}
// and what the launcher sends is read back with GET /stand-in/anticheat/arrived. Reports are
// refused (503) while game-panel.json says "refuseReports": true.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

static partial class StandIn
{
    sealed record PanelSession(string SteamId, string ServerId, Queue<JsonObject> Requests);
    static readonly Dictionary<string, PanelSession> PanelSessions = new();
    static readonly List<JsonObject> PanelArrived = new();
    const string Panel = "/panel/api/anticheat/";

    static partial void MapGame()
    {
        Routes["GET " + Panel + "signatures"] = context => Reply(context, 200, "application/json", File.ReadAllText(Data("game-signatures.json")));
        Routes["POST " + Panel + "session"] = async context =>
        {
            var body = JsonNode.Parse(await Body(context))!;
            var panel = JsonNode.Parse(File.ReadAllText(Data("game-panel.json")))!;
            string? steam = (string?)body["steamId"], address = (string?)body["address"];
            string? server = address is null ? (string?)panel["players"]?[steam ?? ""] : (string?)panel["servers"]?[address];
            if (steam is null || server is null) { await Reply(context, 403, "text/plain", "player not on a server"); return; }
            string token = Guid.NewGuid().ToString("N");
            lock (PanelSessions) PanelSessions[token] = new PanelSession(steam, server, new Queue<JsonObject>());
            await Json(context, new { token, serverId = server, processConsent = (bool?)body["processConsent"] == true });
        };
        Routes["DELETE " + Panel + "session"] = context => WithSession(context, (token, _, _) => { lock (PanelSessions) PanelSessions.Remove(token); return Reply(context, 204, "text/plain", ""); });
        Routes["GET " + Panel + "session/requests"] = context => WithSession(context, (_, session, _) =>
        {
            lock (PanelSessions) { var pending = session.Requests.ToArray(); session.Requests.Clear(); return Json(context, pending); }
        });
        foreach (var kind in new[] { "findings", "processes", "snapshot", "hardware" })
            Routes["POST " + Panel + kind] = context => WithSession(context, async (_, session, _) =>
            {
                var body = JsonNode.Parse(await Body(context))!.AsObject();
                if (kind == "findings" && (bool?)JsonNode.Parse(File.ReadAllText(Data("game-panel.json")))!["refuseReports"] == true)
                { await Reply(context, 503, "text/plain", "reports refused"); return; }
                lock (PanelArrived) PanelArrived.Add(new JsonObject { ["kind"] = kind, ["steamId"] = session.SteamId, ["serverId"] = session.ServerId, ["body"] = body });
                Console.WriteLine($"anti-cheat {kind} from {session.SteamId}: {body.ToJsonString()[..Math.Min(300, body.ToJsonString().Length)]}");
                var blocked = JsonNode.Parse(File.ReadAllText(Data("game-panel.json")))!["blockedHardware"]?.AsArray().Any(hash => (string?)hash == (string?)body["hash"]) == true;
                await Json(context, kind == "hardware" ? new { blocked } : new { ok = true });
            });
        Routes["POST /stand-in/anticheat/request"] = async context =>
        {
            var request = JsonNode.Parse(await Body(context))!.AsObject();
            request["id"] = Guid.NewGuid().ToString("N");
            int queued;
            lock (PanelSessions) { foreach (var session in PanelSessions.Values) session.Requests.Enqueue((JsonObject)request.DeepClone()); queued = PanelSessions.Count; }
            await Json(context, new { id = (string?)request["id"], sessions = queued });
        };
        Routes["GET /stand-in/anticheat/arrived"] = context => { lock (PanelArrived) return Json(context, new JsonArray(PanelArrived.Select(item => item.DeepClone()).ToArray()).ToJsonString()); };
    }

    /// <summary>Runs the handler for the session named by the bearer token; 401 when there is none.</summary>
    static Task WithSession(HttpListenerContext context, Func<string, PanelSession, HttpListenerContext, Task> handler)
    {
        string token = (context.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
        PanelSession? session;
        lock (PanelSessions) PanelSessions.TryGetValue(token, out session);
        return session is null ? Reply(context, 401, "text/plain", "no such session") : handler(token, session, context);
    }
}
