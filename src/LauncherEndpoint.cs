namespace SysaNia;

/// <summary>
/// The one setting that points the launcher at another machine: SYSANIA_ENDPOINT (for example
/// http://127.0.0.1:5080). When it is set, every web address keeps its path and query but goes to
/// that scheme, host and port, and every game-server query goes to that host with its own port.
/// </summary>
internal static class LauncherEndpoint
{
    private static Uri? Override =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("SYSANIA_ENDPOINT"), UriKind.Absolute, out Uri? value) ? value : null;

    public static string Url(string url)
    {
        if (Override is not { } target) return url;
        return new UriBuilder(url) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri.AbsoluteUri;
    }

    public static string Host(string host) => Override?.Host ?? host;
}
