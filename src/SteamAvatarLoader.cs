namespace SysaNia;

internal static class SteamAvatarLoader
{
    // Placeholders until the account issue is done.
    public static Bitmap? ReadCached(string? steamPath, string id) => null;
    public static Task<Bitmap?> ReadOnlineAsync(string id) => Task.FromResult<Bitmap?>(null);
}
