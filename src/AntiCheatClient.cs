using static SysaNia.LauncherPrivacy;

namespace SysaNia;

internal sealed class AntiCheatClient
{
    public AntiCheatClient(Action<string> status, Func<Choice?> consent, Func<int, CancellationToken, Task<bool>> confirmInventory) { }

    public string? ActiveToken { get; private set; }

    // Placeholder until the game issue is done.
    public Task RunAsync(string steam, int pid, string? address, ProcessDetection detector, CancellationToken ct) => Task.CompletedTask;
}
