/*
 * Runs the anti-cheat session for one game process. RunAsync loops while the process lives: it
 * opens a session through OpenAsync until one exists, then calls KeepAsync once per Tick.
 * KeepAsync runs the process check when the panel granted it and answers the panel's queued
 * requests for a process list or a window snapshot. Every message goes out through the status
 * callback. The consent callback is read again at each open and at each snapshot request.
 * ActiveToken holds the token only while a session is open. It is cleared on a 401 and when the
 * loop ends, and the finally block then sends a DELETE for the last session.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using static SysaNia.LauncherPrivacy;

namespace SysaNia;

/// <summary>
/// The anti-cheat session with the panel (ProcessDetection.Root) for one game process: opened
/// once a Steam ID and a consent choice stand, kept while the game runs, closed when it ends.
/// </summary>
internal sealed class AntiCheatClient
{
    /// <summary>How often the session checks the game, the checks' interval and the panel's requests.</summary>
    internal static TimeSpan Tick = TimeSpan.FromSeconds(2);
    private readonly Action<string> status;
    private readonly Func<Choice?> consent;
    /// <summary>
    /// Asked with the game's pid before each process-list request is answered; false skips that
    /// request and sends no reply at all.
    /// </summary>
    private readonly Func<int, CancellationToken, Task<bool>> confirmInventory;
    /// <summary>
    /// The steady status text that transient messages fall back to; set in OpenAsync from the
    /// consents and replaced by the process count after each accepted report.
    /// </summary>
    private string active = "● АНТИЧИТ АКТИВЕН";

    public AntiCheatClient(Action<string> status, Func<Choice?> consent, Func<int, CancellationToken, Task<bool>> confirmInventory)
    {
        this.status = status;
        this.consent = consent;
        this.confirmInventory = confirmInventory;
    }

    public string? ActiveToken { get; private set; }

    public async Task RunAsync(string steam, int pid, string? address, ProcessDetection detector, CancellationToken ct)
    {
        ProcessDetection.Session? session = null;
        try
        {
            while (LauncherForm.IsProcessAlive(pid))
            {
                try
                {
                    // ??= tries the open again on every tick until it gives a session; a null
                    // result leaves session null, so the next pass retries.
                    session ??= await OpenAsync(steam, address, ct).ConfigureAwait(false);
                    // KeepAsync returns null on a 401, which drops the session here and makes the
                    // next tick open a new one.
                    if (session is not null) session = await KeepAsync(session, steam, pid, address, detector, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is TaskCanceledException && !ct.IsCancellationRequested)
                {
                    // Network, JSON and timeout failures only change the status; whatever session
                    // was held is kept and the loop goes on. A timeout counts here only while ct
                    // is not cancelled.
                    status("● АНТИЧИТ: НЕТ СВЯЗИ С ПАНЕЛЬЮ");
                }
                // On cancellation Task.Delay throws, and the outer filter swallows it, so a
                // cancelled run ends without the game-closed status.
                await Task.Delay(Tick, ct).ConfigureAwait(false);
            }
            status("● АНТИЧИТ: ИГРА ЗАКРЫТА");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            // Cleared on every exit, cancellation included; other exceptions still propagate after
            // the close below.
            ActiveToken = null;
            // The close is a courtesy: a panel that is gone ends the session itself.
            if (session is not null)
                try { (await ProcessDetection.SendAsync(HttpMethod.Delete, "session", session, null, CancellationToken.None).ConfigureAwait(false)).Dispose(); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        }
    }

    /// <summary>
    /// Gives null, after a status, when ValidSteam rejects the ID, when consent() has no choice yet
    /// or when the panel opens no session. choice.Accepted goes to the panel with the open request.
    /// </summary>
    private async Task<ProcessDetection.Session?> OpenAsync(string steam, string? address, CancellationToken ct)
    {
        if (!ValidSteam(steam)) { status("● АНТИЧИТ: STEAMID НЕ НАЙДЕН"); return null; }
        var choice = consent();
        var session = choice is null ? null : await ProcessDetection.OpenAsync(steam, address, choice.Accepted, ct).ConfigureAwait(false);
        if (choice is null || session is null) { status("● АНТИЧИТ: ЖДЁТ ВХОДА И СОГЛАСИЯ"); return null; }
        ActiveToken = session.Token;
        // The panel's ProcessConsent answer outranks the local screenshot consent. For example,
        // ProcessConsent false with Screenshot true gives the snapshot label.
        active = session.ProcessConsent ? "● АНТИЧИТ АКТИВЕН • ПРОВЕРКА ПРОЦЕССОВ"
            : choice.Screenshot ? "● АНТИЧИТ АКТИВЕН • СНИМКИ ПО ЗАПРОСУ" : "● АНТИЧИТ АКТИВЕН";
        status(active);
        // If the hardware send throws, OpenAsync throws too, RunAsync keeps session null and the
        // next tick opens a new session.
        if (choice.HardwareId) await SendHardwareIdAsync(session, ct).ConfigureAwait(false);
        return session;
    }

    /// <summary>The hash goes only with its consent; where the firmware table can't be read (Mono) none goes.</summary>
    private async Task SendHardwareIdAsync(ProcessDetection.Session session, CancellationToken ct)
    {
        string? hash;
        try { hash = HardwareIdentity.ReadHash(); }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) { return; }
        if (hash is null) return;
        using var response = await ProcessDetection.SendAsync(HttpMethod.Post, "hardware", session, new { hash }, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<HardwareReply>(ct).ConfigureAwait(false);
        // Blocked only when the reply parses and says true; a null body gives the transmitted
        // text.
        status(reply?.Blocked == true ? "● FOX ID В СПИСКЕ БЛОКИРОВКИ • ПРОВЕРКА СЕРВЕРОМ" : "● FOX ID УСТАНОВКИ ПЕРЕДАН ПО СОГЛАСИЮ");
    }

    /// <summary>One tick of an open session: the check when due, then the admins' requests. Null when the panel ended the session.</summary>
    private async Task<ProcessDetection.Session?> KeepAsync(ProcessDetection.Session session, string steam, int pid, string? address, ProcessDetection detector, CancellationToken ct)
    {
        // A null check result means nothing was checked this tick. A reported check also rewrites
        // active, so later messages fall back to the new count.
        if (session.ProcessConsent && await detector.CheckAsync(steam, address, session, ct).ConfigureAwait(false) is { } check)
            status(check.Reported ? active = string.Format("● АНТИЧИТ АКТИВЕН • ПРОЦЕССОВ: {0}", check.Processes) : "● АНТИЧИТ: ОТЧЁТ НЕ ПРИНЯТ, ПОВТОР");
        AdminRequest[] requests;
        using (var response = await ProcessDetection.SendAsync(HttpMethod.Get, "session/requests", session, null, ct).ConfigureAwait(false))
        {
            // 401 means the panel ended the session. Other error codes throw from
            // EnsureSuccessStatusCode into RunAsync's catch.
            if (response.StatusCode == HttpStatusCode.Unauthorized) { ActiveToken = null; return null; }
            response.EnsureSuccessStatusCode();
            // A JSON null body is treated as no requests.
            requests = await response.Content.ReadFromJsonAsync<AdminRequest[]>(ct).ConfigureAwait(false) ?? [];
        }
        foreach (var request in requests)
        {
            // Request kinds other than processes and snapshot are ignored.
            if (request.Kind == "processes" && await confirmInventory(pid, ct).ConfigureAwait(false))
            {
                var list = new List<object>();
                // A process that ends or can't be read while the list is built is left out, as in ProcessDetection.Scan.
                foreach (var process in Process.GetProcesses())
                    using (process)
                        try { list.Add(new { name = process.ProcessName, pid = process.Id }); }
                        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
                (await ProcessDetection.SendAsync(HttpMethod.Post, "processes", session, new { requestId = request.Id, processes = list }, ct).ConfigureAwait(false)).Dispose();
            }
            else if (request.Kind == "snapshot")
                await AnswerSnapshotAsync(session, request, pid, ct).ConfigureAwait(false);
        }
        return session;
    }

    /// <summary>Sends a picture of the game window, only with the screenshot consent; without a window the request fails.</summary>
    private async Task AnswerSnapshotAsync(ProcessDetection.Session session, AdminRequest request, int pid, CancellationToken ct)
    {
        // Consent is read again here, so a screenshot consent withdrawn after the open refuses
        // later requests.
        if (consent()?.Screenshot != true) { status("● АНТИЧИТ: ЗАПРОС СНИМКА ОТКЛОНЁН"); return; }
        status("● АНТИЧИТ: ОТПРАВЛЯЮ СОГЛАСОВАННЫЙ СНИМОК…");
        if (CaptureGameWindow(pid) is not { } picture) { status(active); return; }
        using var response = await ProcessDetection.SendAsync(HttpMethod.Post, "snapshot", session, new { requestId = request.Id, png = Convert.ToBase64String(picture) }, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        status("● АНТИЧИТ: СНИМОК ОТПРАВЛЕН НА ПАНЕЛЬ");
    }

    private static byte[]? CaptureGameWindow(int pid)
    {
        using var process = Process.GetProcessById(pid);
        var window = process.MainWindowHandle;
        // GetWindowRect gives screen coordinates; a zero or negative width or height gives null.
        if (window == IntPtr.Zero || !GetWindowRect(window, out var bounds) || bounds.Right <= bounds.Left || bounds.Bottom <= bounds.Top) return null;
        using var picture = new Bitmap(bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
        // CopyFromScreen takes whatever is on screen in that rectangle, so a window lying over the
        // game is captured too.
        using (var graphics = Graphics.FromImage(picture)) graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, picture.Size);
        using var stream = new MemoryStream();
        picture.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out WindowBounds bounds);

    /// <summary>
    /// Field order matches the Win32 RECT layout that GetWindowRect fills; structs are laid out
    /// sequentially by default.
    /// </summary>
    private struct WindowBounds { public int Left, Top, Right, Bottom; }
    private sealed record AdminRequest(string Id, string Kind);
    private sealed record HardwareReply(bool Blocked);
}
