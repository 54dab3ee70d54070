namespace SysaNia;

internal sealed record RustServerInfo(string Name, string Map, int Players, int MaxPlayers);

internal static class RustServerQuery
{
    // Placeholder until the servers issue is done.
    public static Task<RustServerInfo?> QueryAsync(string host, int port) => Task.FromResult<RustServerInfo?>(null);
}
