// Game servers: answers A2S_INFO (with a challenge first) on the UDP ports listed in
// stubs/data/game-servers.json, read again on each query, so an edit shows at the next refresh.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

static partial class StandIn
{
    sealed record GameServer(int Port, string Name, string Map, int Players, int MaxPlayers);

    static partial void MapServers()
    {
        foreach (var server in ReadGameServers()) _ = AnswerQueriesAsync(server.Port);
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
