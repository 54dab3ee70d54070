using System.Diagnostics;

namespace SysaNia;

internal static class UnelevatedProcessLauncher
{
    // Placeholders until the game issue is done.
    public static DateTime Start(ProcessStartInfo info) => throw new NotImplementedException();
    public static Task<Process?> WaitForProcessAsync(string path, DateTime since, TimeSpan timeout) => Task.FromResult<Process?>(null);
}

internal sealed class StartupSplashForm : Form
{
    public StartupSplashForm(string imagePath) { }
}
