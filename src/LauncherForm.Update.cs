namespace SysaNia;

/// <summary>Launcher update and checker download.</summary>
internal sealed partial class LauncherForm
{
    private static readonly string LauncherManifestUrl = LauncherEndpoint.Url("https://updates.foxrust.example/launcher/latest.json");
    private static readonly string LauncherDownloadUrl = LauncherEndpoint.Url("https://updates.foxrust.example/launcher/SysaNia.exe");
    private static readonly string CheckerManifestUrl = LauncherEndpoint.Url("https://updates.foxrust.example/checker/latest.json");
    private static readonly string CheckerDownloadUrl = LauncherEndpoint.Url("https://updates.foxrust.example/checker/DorneRenChecker.exe");
    private static readonly string UpdateResultPath = Path.Combine(LauncherData, "update-result.txt");
    private static readonly HttpClient UpdateClient = CreateUpdateClient();
    private LauncherRelease? availableUpdate;
    private Version? promptedUpdate;
    private bool updateCheckInProgress, fileDownloadInProgress;

    // Placeholders until the update issue is done.
    private Task OnUpdateClicked() => CheckLauncherUpdatesAsync(true);
    private void ShowVersionPreview(bool available) { }
}
