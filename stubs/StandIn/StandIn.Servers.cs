// Game servers: answers A2S_INFO (with a challenge first) on the UDP ports listed in
// stubs/data/game-servers.json, read again on each query, so an edit shows at the next refresh.
// Stands in too for the panel's published server catalog (stubs/data/servers-catalog.json, read
// on each request; its revision, unless the file sets one, is a hash of the file, so an edit is a
// new catalog, and a missing file answers 404) and for its presence API, which records each
// launcher's posts in memory and shows them on a GET.
using System.Net;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static partial class StandIn
{
    sealed record GameServer(int Port, string Name, string Map, int Players, int MaxPlayers);

    sealed record Presence(string SessionId, int Posts, DateTimeOffset FirstUtc, DateTimeOffset LastUtc);
    static readonly ConcurrentDictionary<string, Presence> Sessions = new();

    static partial void MapServers()
    {
        foreach (var server in ReadGameServers()) _ = AnswerQueriesAsync(server.Port);
        Routes["GET /panel/api/public/launcher-servers"] = async context =>
        {
            if (!File.Exists(Data("servers-catalog.json"))) { await Reply(context, 404, "text/plain", "no catalog published"); return; }
            string text = File.ReadAllText(Data("servers-catalog.json"));
            var catalog = JsonNode.Parse(text)!.AsObject();
            if (!catalog.ContainsKey("revision")) catalog["revision"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12];
            await Json(context, catalog.ToJsonString());
        };
        Routes["POST /panel/api/client/launcher-presence"] = async context =>
        {
            string? id = JsonNode.Parse(await Body(context))?["sessionId"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(id)) { await Json(context, new { error = "sessionId is required" }, 400); return; }
            var now = DateTimeOffset.UtcNow;
            Sessions.AddOrUpdate(id, new Presence(id, 1, now, now), (_, seen) => seen with { Posts = seen.Posts + 1, LastUtc = now });
            await Json(context, new { ok = true });
        };
        Routes["GET /panel/api/client/launcher-presence"] = context => Json(context, Sessions.Values.OrderBy(item => item.FirstUtc));
    }

    static GameServer[] ReadGameServers() =>
        JsonSerializer.Deserialize<GameServer[]>(File.ReadAllText(Data("game-servers.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];

    static async Task AnswerQueriesAsync(int port)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        byte[] challenge = [0xFF, 0xFF, 0xFF, 0xFF, 0x41, 0x0A, 0x0B, 0x0C, 0x0D];
        while (true)
        {
            var request = await udp.ReceiveAsync();
            bool answered = request.Buffer.Length == 29 && request.Buffer.AsSpan(25).SequenceEqual(challenge.AsSpan(5));
            // A server taken out of the file stops answering.
            var server = ReadGameServers().FirstOrDefault(item => item.Port == port);
            if (server is null) continue;
            if (!answered) { await udp.SendAsync(challenge, request.RemoteEndPoint); continue; }
            var info = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17 };
            foreach (var text in new[] { server.Name, server.Map, "rust", "Rust" }) { info.AddRange(Encoding.UTF8.GetBytes(text)); info.Add(0); }
            info.AddRange([0, 0, (byte)server.Players, (byte)server.MaxPlayers, 0]);
            await udp.SendAsync(info.ToArray(), request.RemoteEndPoint);
        }
    }
}
