using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SysaNia;

/// <summary>Game folders, the launch checks and the anti-cheat session's state.</summary>
internal sealed partial class LauncherForm
{
    private static readonly string LauncherData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FOX", "Launcher");
    private static readonly string MainClientPathFile = Path.Combine(LauncherData, "main-client.txt");
    private static readonly string AimClientPathFile = Path.Combine(LauncherData, "aim-client.txt");
    private static readonly string Devblog133PathFile = Path.Combine(LauncherData, "devblog133-client.txt");
    private static readonly string Devblog116PathFile = Path.Combine(LauncherData, "devblog116-client.txt");
    private static readonly string Devblog116ExeFile = Path.Combine(LauncherData, "devblog116-exe.txt");

    private Process? rustProcess;
    private int? runningGamePid, antiCheatSessionPid;
    private CancellationTokenSource? antiCheatCancellation;
    private AntiCheatClient? currentGuardClient;
    private string? currentGuardAddress;
    private ProcessDetection? preparedDetector, activeDetector;
    private StartupSplashForm? startupOverlay;
    private DateTime startupOverlayStarted;
    private System.Windows.Forms.Timer? startupOverlayTimer;
    private string? startupReadyMarker;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowText(IntPtr window, string text);

    /// <summary>
    /// The consent (a dismissed dialog stops the launch), the account check (a permanent or
    /// temporary block stops it with its reason; no answer does not), then a detector prepared
    /// for this Steam ID and address, bounded in time, whose failure does not stop the launch.
    /// </summary>
    private async Task<bool> CheckBeforeLaunchAsync(string address)
    {
        var steam = steamId.Text;
        if (!ConfirmPrivacy(steam)) return false;
        try
        {
            if (await ProcessDetection.CheckAccountAsync(steam, address, currentGuardClient?.ActiveToken, CancellationToken.None) is { Status: "permanent" or "temporary" } account)
            {
                MessageBox.Show(this, string.Format("Доступ к серверам закрыт.\nПричина: {0}\nОкончание: {1}", account.Reason ?? "—",
                    account.ExpiresUtc?.LocalDateTime.ToString("g") ?? "—"), "FOX GUARD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException) { }
        var detector = new ProcessDetection();
        try
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await detector.PrepareAsync(steam, address, limit.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException) { }
        preparedDetector = detector;
        return true;
    }

    /// <summary>The consent choice that stands for this Steam ID and the current consent revision, if any.</summary>
    private LauncherPrivacy.Choice? ChoiceFor(string steam) =>
        Volatile.Read(ref privacyChoice) is { } choice && choice.SteamId == steam
        && choice.ConsentRevision == privacyPolicy.ConsentRevision ? choice : null;
}
