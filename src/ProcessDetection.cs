/*
 * Scans running processes against a rule catalog fetched from the panel's anticheat API and
 * reports matches for a player's session. RefreshAsync loads the catalog and reuses it for a
 * minute. Scan matches process names against name and keyword rules, hashes executables with
 * SHA-256 for exact rules, and records version and signer details. PrepareAsync keeps a scan made
 * before a session, which the first CheckAsync for the same Steam ID and address merges in.
 * CheckAsync deduplicates findings, appends them to a queue file per player and server, and posts
 * that queue, clearing it only after the panel accepts it.
 */
#nullable enable
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.ComponentModel;

namespace SysaNia;

internal sealed class ProcessDetection
{
    /// <summary>
    /// Base URL that every request path below is appended to.
    /// </summary>
    internal static readonly string Root = LauncherEndpoint.Url("https://launcher-panel.example/panel/api/anticheat/");
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails the status checks below. Each request times
    /// out after four seconds, and a buffered response body over 2 MiB fails.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(4),
        MaxResponseContentBufferSize = 2 * 1024 * 1024
    };
    private Catalog? _catalog;
    private long _lastCheck;
    /// <summary>
    /// Stopwatch timestamp of the last accepted catalog, so changes to the wall clock do not affect
    /// the one-minute reuse.
    /// </summary>
    private long _catalogChecked;
    private string? _preflightSteam;
    private string? _preflightAddress;
    /// <summary>
    /// Executable hashes keyed by path, ignoring case; an entry is reused only while the file's
    /// size and write time are unchanged.
    /// </summary>
    private readonly Dictionary<string, FileFingerprint> _hashes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of findings already queued, in the form rule|name|hash. Nothing here removes them, so
    /// each combination is queued at most once for the life of the instance.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _reported = new(StringComparer.Ordinal);
    private readonly List<Finding> _preflight = [];
    private string? _leasedServerId;
    private long _leaseChecked;
    private long _leaseGranted;
    internal string? DatabaseVersion => _catalog?.Version;
    internal DateTimeOffset? LastCheck =>
        Volatile.Read(ref _lastCheck) is not 0 and var stamp ? new DateTimeOffset(stamp, TimeSpan.Zero) : null;

    /// <summary>
    /// Advances a server time by the Stopwatch time elapsed since sampledAt; 12:00:00 sampled 90 s
    /// ago gives 12:01:30.
    /// </summary>
    internal static DateTimeOffset ServerTime(DateTimeOffset utc, long sampledAt) =>
        utc.Add(Stopwatch.GetElapsedTime(sampledAt));

    internal static string FormatCountdown(TimeSpan remaining)
    {
        // Rounds up and clamps negatives to zero, so 0.2 s left shows 00:00:00:01. For 90061.4 s:
        // the ceiling is 90062, which gives 01:01:01:02.
        var seconds = (long)Math.Max(0, Math.Ceiling(remaining.TotalSeconds));
        return $"{seconds / 86_400:00}:{seconds / 3_600 % 24:00}:{seconds / 60 % 60:00}:{seconds % 60:00}";
    }

    internal static async Task<Account?> CheckAccountAsync(string steamId, string address, string? token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Root + "account")
        {
            Content = JsonContent.Create(new { steamId, address })
        };
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // Any non-success status yields null, but network errors and timeouts still throw.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<Account>(ct).ConfigureAwait(false)
            : null;
    }

    internal async Task PrepareAsync(string steamId, string address, CancellationToken ct)
    {
        // If the catalog fetch throws, the earlier preflight findings and their Steam ID and
        // address are kept.
        await RefreshAsync(ct).ConfigureAwait(false);
        _preflight.Clear();
        // Scan blocks on process and file access, so it runs on the thread pool.
        _preflight.AddRange(await Task.Run(() => Scan(ct), ct).ConfigureAwait(false));
        _preflightSteam = steamId;
        _preflightAddress = address;
    }

    private async Task RefreshAsync(CancellationToken ct)
    {
        // A loaded catalog younger than one minute is reused without a request.
        if (_catalog is not null && Stopwatch.GetElapsedTime(_catalogChecked) < TimeSpan.FromMinutes(1)) return;
        using var response = await Http.GetAsync(Root + "signatures", ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var catalog = await response.Content.ReadFromJsonAsync<Catalog>(ct).ConfigureAwait(false);
        // A catalog without rules, settings or version is rejected like malformed JSON, and the
        // previous catalog stays in place.
        if (catalog?.Rules is null || catalog.Settings is null || string.IsNullOrWhiteSpace(catalog.Version))
            throw new JsonException("Invalid signature catalog.");
        _catalog = catalog;
        _catalogChecked = Stopwatch.GetTimestamp();
    }

    private List<Finding> Scan(CancellationToken ct)
    {
        var findings = new List<Finding>();
        var catalog = _catalog;
        if (catalog?.Settings is null || !catalog.Settings.Enabled) return findings;
        var active = catalog.Rules.Where(rule => rule.Enabled).ToArray();
        // Groups sha256 rules by value, ignoring case, so the lowercase hashes from HashFile match
        // rule values written in uppercase.
        var exact = active.Where(rule => rule.Kind == "sha256").ToLookup(rule => rule.Value, StringComparer.OrdinalIgnoreCase);
        var names = active.Where(rule => rule.Kind is "name" or "keyword").ToArray();
        // Exception values are compared against both executable names and file hashes.
        var exceptions = active.Where(rule => rule.Kind == "exception").Select(rule => rule.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Holds the paths already examined, or the names when no path is known, so several
        // processes of one executable are reported once.
        var inspected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processes = Process.GetProcesses();
        try
        {
            foreach (var process in processes)
            {
                ct.ThrowIfCancellationRequested();
                // Stops taking processes once 32 findings exist.
                if (findings.Count >= 32) break;
                try
                {
                    var name = process.ProcessName;
                    // Appends ".exe" so that rules can use file names; "notepad" becomes
                    // "notepad.exe".
                    if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";
                    if (name.Length > 128 || exceptions.Contains(name)) continue;
                    // Name rules must equal the whole name, while keyword rules match any
                    // substring.
                    var matches = names.Where(rule => rule.Kind == "name" ? name.Equals(rule.Value, StringComparison.OrdinalIgnoreCase) : name.Contains(rule.Value, StringComparison.OrdinalIgnoreCase)).ToList();
                    // When no name rule matched and the catalog has no hash rules, nothing can
                    // match, so reading the module and hashing are skipped.
                    if (matches.Count == 0 && exact.Count == 0) continue;
                    string? path = null;
                    // If the module cannot be read, path stays null and only name matches can be
                    // reported.
                    try { path = process.MainModule?.FileName; } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
                    if (!inspected.Add(path ?? name)) continue;
                    var hash = path is null ? null : HashFile(path);
                    if (hash is not null)
                    {
                        // An excepted hash also suppresses any name matches for this process.
                        if (exceptions.Contains(hash)) continue;
                        matches.AddRange(exact[hash]);
                    }
                    if (matches.Count == 0) continue;
                    var version = path is null ? null : ReadVersion(path);
                    var signer = path is null ? null : GetSigner(path);
                    // Keeps the total at or below 32 even when one process matches several rules.
                    foreach (var rule in matches.Take(32 - findings.Count))
                        findings.Add(new Finding(Guid.NewGuid().ToString("N"), rule.Id, name, hash,
                            Crop(version?.OriginalFilename, 160), Crop(version?.ProductName, 160), Crop(version?.CompanyName, 160),
                            Crop(signer, 200), DateTimeOffset.UtcNow, "3.1.7", catalog.Version));
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }
        finally
        {
            // The finally block disposes every Process object, including when cancellation throws.
            foreach (var process in processes) process.Dispose();
        }
        return findings;
    }

    private string? HashFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            var size = info.Length;
            var stamp = info.LastWriteTimeUtc.Ticks;
            // Files over 128 MiB are not hashed, so only name rules can match them.
            if (size > 128 * 1024 * 1024) return null;
            if (_hashes.TryGetValue(path, out var fingerprint) && fingerprint.Bytes == size && fingerprint.ModifiedTicks == stamp)
                return fingerprint.Hash;
            // When the cache reaches 1024 entries it is emptied completely instead of evicting
            // single entries.
            if (_hashes.Count >= 1024) _hashes.Clear();
            using var stream = info.OpenRead();
            // Gives 64 lowercase hex characters.
            var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            _hashes[path] = new FileFingerprint(size, stamp, hash);
            return hash;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    private static FileVersionInfo? ReadVersion(string path)
    {
        try { return FileVersionInfo.GetVersionInfo(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception) { return null; }
    }

    private static string? GetSigner(string path)
    {
        // Reads the subject of the file's signing certificate; an unsigned file throws
        // CryptographicException and yields null.
        try { using var certificate = X509Certificate.CreateFromSignedFile(path); return certificate.Subject; }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Removes control characters before truncating, so the limit counts only the characters kept.
    /// </summary>
    private static string? Crop(string? value, int length) =>
        value is null ? null : new string(value.Where(c => !char.IsControl(c)).Take(length).ToArray());

    /// <summary>
    /// Opens the panel session for the player on that address (null: the server the panel sees
    /// the player on). Null while the panel refuses it (403): the player is not yet logged in
    /// there with consent.
    /// </summary>
    internal static async Task<Session?> OpenAsync(string steamId, string? address, bool processConsent, CancellationToken ct)
    {
        using var response = await Http.PostAsJsonAsync(Root + "session", new { steamId, address, processConsent, clientVersion = "3.1.7" }, ct).ConfigureAwait(false);
        // A 403 is checked before EnsureSuccessStatusCode; every other failing status throws
        // HttpRequestException.
        if (response.StatusCode == HttpStatusCode.Forbidden) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Session>(ct).ConfigureAwait(false);
    }

    /// <summary>A request on the session, with its bearer token and an optional JSON body.</summary>
    internal static Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, Session session, object? body, CancellationToken ct)
    {
        // The caller must dispose the returned response.
        var request = new HttpRequestMessage(method, Root + path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        return Http.SendAsync(request, ct);
    }

    /// <summary>
    /// Runs a check once the catalog's interval has passed since the last completed one; null when
    /// none was due. The first check adds the preflight findings made for the same Steam ID and
    /// address. Each finding is queued once, on disk per Steam ID and server, and the queue is
    /// sent; Reported is false while the panel refuses it, and a lost connection throws with the
    /// queue kept for the next check.
    /// </summary>
    internal async Task<(int Processes, bool Reported)?> CheckAsync(string steamId, string? address, Session session, CancellationToken ct)
    {
        await RefreshAsync(ct).ConfigureAwait(false);
        // Interval is in seconds. The null-forgiving operator relies on RefreshAsync having set a
        // catalog. The time is measured from the stamp written below, before sending, so a failed
        // send still waits a full interval.
        if (LastCheck is { } last && DateTimeOffset.UtcNow - last < TimeSpan.FromSeconds(_catalog!.Settings.Interval)) return null;
        var found = await Task.Run(() => Scan(ct), ct).ConfigureAwait(false);
        // Preflight findings are put first only when both Steam ID and address match exactly; in
        // every other case they are dropped.
        if (_preflightSteam == steamId && _preflightAddress == address) found.InsertRange(0, _preflight);
        _preflight.Clear();
        _preflightSteam = _preflightAddress = null;
        // The count returned is the number of processes running now, not the number scanned. Each
        // object is disposed right away.
        var processes = Process.GetProcesses();
        foreach (var process in processes) process.Dispose();
        Volatile.Write(ref _lastCheck, DateTimeOffset.UtcNow.UtcTicks);

        var file = QueueFile(steamId, session.ServerId);
        var queue = ReadQueue(file);
        foreach (var finding in found)
        {
            // For example, "r1|tool.exe|ab12…" takes the same key every time, so a process that
            // keeps running is queued only once.
            var key = finding.RuleId + "|" + finding.Name + "|" + finding.Sha256;
            if (_reported.ContainsKey(key)) continue;
            // The finding is marked as soon as it is queued; the queue file, not this set, carries
            // it until the panel accepts it.
            _reported[key] = finding.ObservedUtc;
            queue.Add(finding with { ServerId = session.ServerId });
        }
        // The queue is saved before sending, so a thrown connection error leaves it on disk for
        // the next check.
        SaveQueue(file, queue);
        // An empty queue counts as reported without a request.
        if (queue.Count == 0) return (processes.Length, true);
        using var response = await SendAsync(HttpMethod.Post, "findings", session, new { findings = queue }, ct).ConfigureAwait(false);
        // A refused post keeps the file for a later attempt.
        if (!response.IsSuccessStatusCode) return (processes.Length, false);
        SaveQueue(file, []);
        return (processes.Length, true);
    }

    private static string QueueFile(string steamId, string serverId) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FOX GUARD", "Findings", steamId + "-" + serverId + ".json");

    private static List<Finding> ReadQueue(string file)
    {
        try
        {
            // A missing file, or one over 512,000 bytes, reads as an empty queue, which the next
            // save replaces.
            if (!File.Exists(file) || new FileInfo(file).Length > 512_000) return [];
            // Keeps only findings observed in the last 22 hours, and at most the first 128 of
            // them.
            return (JsonSerializer.Deserialize<List<Finding>>(File.ReadAllText(file)) ?? [])
                .Where(item => item.ObservedUtc >= DateTimeOffset.UtcNow.AddHours(-22)).Take(128).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    private static void SaveQueue(string file, List<Finding> queue)
    {
        try
        {
            // Saving an empty queue deletes the file.
            if (queue.Count == 0) { if (File.Exists(file)) File.Delete(file); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writes to a temporary file and then replaces the queue, so an interrupted write
            // cannot leave a truncated queue.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(queue));
            File.Move(file + ".tmp", file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal sealed record Account(string Status, DateTimeOffset ServerUtc, DateTimeOffset? ExpiresUtc, string? Id, string? Reason,
        DateTimeOffset? IssuedUtc, string? Actor, string? ServerId);
    internal sealed record Session(string Token, string ServerId, bool ProcessConsent);
    private sealed record Rule(string Id, string Name, string Kind, string Value, string Level, bool Enabled);
    /// <summary>
    /// CheckAsync reads Interval as seconds.
    /// </summary>
    private sealed record Settings(bool Enabled, bool TestMode, int Interval);
    private sealed record Catalog(Settings Settings, Rule[] Rules, string Version);
    private sealed record Lease(string ServerId);
    /// <summary>
    /// ServerId stays null in scans and is set when a finding is queued.
    /// </summary>
    private sealed record Finding(string EventId, string RuleId, string Name, string? Sha256, string? OriginalFilename,
        string? ProductName, string? CompanyName, string? Signer, DateTimeOffset ObservedUtc, string ClientVersion,
        string RuleVersion, string? ServerId = null);
    /// <summary>
    /// Size and last-write ticks that the cached hash of a file depends on.
    /// </summary>
    private sealed record FileFingerprint(long Bytes, long ModifiedTicks, string Hash);
}
