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

    // Placeholders until the game issue is done.
    private Task<bool> CheckBeforeLaunchAsync(string address) => Task.FromResult(false);
    private LauncherPrivacy.Choice? ChoiceFor(string steam) => Volatile.Read(ref privacyChoice);
}
