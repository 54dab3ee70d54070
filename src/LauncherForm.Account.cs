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

    // Placeholders until the account issue is done.
    private void BindAccountStatus(Panel card) { }
    private Task RefreshPrivacyAsync() => Task.CompletedTask;
    private bool ConfirmPrivacy(string steam, bool forceChoice = false) => false;
}
