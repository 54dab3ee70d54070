using System.Net.Sockets;
using System.Text;

namespace SysaNia;

internal sealed record RustServerInfo(string Name, string Map, int Players, int MaxPlayers);

/// <summary>The Steam server query (A2S_INFO over UDP), answering a challenge reply once.</summary>
internal static class RustServerQuery
{
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Null when nothing answers in time or the reply is malformed.</summary>
    public static async Task<RustServerInfo?> QueryAsync(string host, int port)
    {
        try
        {
            using var udp = new UdpClient();
            udp.Connect(LauncherEndpoint.Host(host), port);
            byte[] request = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x54 }.Concat(Encoding.ASCII.GetBytes("Source Engine Query\0")).ToArray();
            for (int attempt = 0; attempt < 2; attempt++)
            {
                await udp.SendAsync(request, request.Length);
                Task<UdpReceiveResult> receive = udp.ReceiveAsync();
                if (await Task.WhenAny(receive, Task.Delay(ReplyTimeout)) != receive)
                {
                    _ = receive.ContinueWith(failed => failed.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    return null;
                }
                byte[] reply = (await receive).Buffer;
                if (reply.Length < 5 || reply[0] != 0xFF || reply[1] != 0xFF || reply[2] != 0xFF || reply[3] != 0xFF) return null;
                // S2C_CHALLENGE: the same request again with the four challenge bytes appended.
                if (reply[4] == 0x41 && reply.Length >= 9) { request = request.Take(25).Concat(reply.Skip(5).Take(4)).ToArray(); continue; }
                return reply[4] == 0x49 ? Parse(reply) : null;
            }
            return null;
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException or ArgumentException) { return null; }
    }

    private static RustServerInfo? Parse(byte[] reply)
    {
        // Header (4), type (1), protocol (1), then name, map, folder and game as zero-ended
        // strings, the app id (2), players (1) and max players (1).
        int offset = 6;
        string? ReadString()
        {
            int end = Array.IndexOf(reply, (byte)0, offset);
            if (end < 0) return null;
            string value = Encoding.UTF8.GetString(reply, offset, end - offset);
            offset = end + 1;
            return value;
        }
        string? name = ReadString(), map = ReadString(), folder = ReadString(), game = ReadString();
        if (name is null || map is null || folder is null || game is null || offset + 4 > reply.Length) return null;
        offset += 2;
        return new RustServerInfo(name, map, reply[offset], reply[offset + 1]);
    }
}
