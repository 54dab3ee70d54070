using static SysaNia.LauncherPrivacy;

namespace SysaNia;

/// <summary>Steam account, account status, privacy consent and the security page.</summary>
internal sealed partial class LauncherForm
{
    private readonly Label accountStatus = new();
    private ProcessDetection.Account? currentAccount;
    private Policy privacyPolicy = LauncherPrivacy.Cached();
    private bool privacyOnline;
    private Choice? privacyChoice;
    private Label? securityInfo, accountSteamName, accountSteamOnline, accountSteamId, accountGateStatus, accountInfo, privacyInfo;
    private Button? accountCopy;
    private PictureBox? steamAvatar;
    private Panel? privacyPage;
    private RichTextBox? privacyText;
    private string? displaySteamName;
    private string avatarFor = "";
    private DateTimeOffset nextAvatarRefresh;

    // Placeholder until the account issue is done.
    private void BindAccountStatus(Panel card) { }

    private async Task RefreshPrivacyAsync()
    {
        (privacyPolicy, privacyOnline) = await LauncherPrivacy.RefreshAsync();
        if (activeSection == "privacy") FillPrivacyPage();
    }

    /// <summary>
    /// Returns false only when the consent dialog was dismissed, so the caller stops; a saved
    /// choice for the current consent revision stands unless the choice is forced.
    /// </summary>
    private bool ConfirmPrivacy(string steam, bool forceChoice = false)
    {
        Choice? saved = LauncherPrivacy.Load(steam);
        if (saved?.ConsentRevision != privacyPolicy.ConsentRevision) saved = null;
        if (saved is not null && !forceChoice)
        {
            Volatile.Write(ref privacyChoice, saved);
            return true;
        }
        DialogResult result;
        bool proofChecked, deviceChecked;
        using (Form dialog = CreateConsentDialog(saved, out CheckBox proof, out CheckBox device))
        {
            result = dialog.ShowDialog(this);
            proofChecked = proof.Checked; deviceChecked = device.Checked;
        }
        if (result is not (DialogResult.OK or DialogResult.No)) return false;
        bool accepted = result == DialogResult.OK;
        Choice choice = new(steam, privacyPolicy.ConsentRevision, privacyPolicy.Version, accepted,
            accepted && proofChecked, accepted && deviceChecked, DateTimeOffset.UtcNow);
        LauncherPrivacy.Save(choice);
        Volatile.Write(ref privacyChoice, choice);
        // A failed send keeps the local choice.
        _ = Task.Run(async () =>
        {
            try { await LauncherPrivacy.SyncAsync(choice, CancellationToken.None); }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException) { }
        });
        return true;
    }
}
