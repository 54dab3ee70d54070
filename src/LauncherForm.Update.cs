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

    /// <summary>
    /// The header banner and the settings button: a verified pending release is downloaded and
    /// installed, otherwise the server is asked again and "no update" is reported too.
    /// </summary>
    private Task OnUpdateClicked() =>
        availableUpdate is { } release ? DownloadAndInstallUpdateAsync(release) : CheckLauncherUpdatesAsync(showNoUpdate: true);

    /// <summary>Puts the banner back from "checking" to the installed version, or to "update needed".</summary>
    private void ShowVersionPreview(bool available) =>
        SetVersionBanner(available ? "НУЖНО ОБНОВИТЬ" : $"ЛАУНЧЕР  v{LocalVersionText}", Color.White, available ? FoxOrange : SurfaceRaised);
}
