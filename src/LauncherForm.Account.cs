using System.Diagnostics;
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

    private readonly System.Windows.Forms.Timer accountTimer = new() { Interval = 1000 };
    private string accountFor = "";
    private long accountSampledAt, accountFetchedAt;
    private bool accountChecking;

    /// <summary>
    /// Puts the account status line into the home account card. Each second the line is redrawn
    /// (a temporary block counts down); the panel is asked again every minute or when the Steam
    /// ID changes.
    /// </summary>
    private void BindAccountStatus(Panel card)
    {
        accountStatus.SetBounds(294, 63, 452, 17);
        accountStatus.Font = new Font(GuardFont, 7.5F, FontStyle.Bold);
        accountStatus.ForeColor = Muted;
        card.Controls.Add(accountStatus);
        if (previewMode) return;
        accountTimer.Tick += async (_, _) => await RefreshAccountStatusAsync();
        // The privacy policy is refreshed once after the window shows.
        Shown += async (_, _) =>
        {
            accountTimer.Start();
            await Task.WhenAll(RefreshPrivacyAsync(), RefreshAccountStatusAsync());
        };
        FormClosed += (_, _) => accountTimer.Dispose();
    }

    private async Task RefreshAccountStatusAsync()
    {
        string steam = steamId.Text;
        // Nothing is fetched without a valid Steam ID.
        if (!LauncherPrivacy.ValidSteam(steam)) { currentAccount = null; accountFor = ""; }
        else if (!accountChecking && (steam != accountFor || Stopwatch.GetElapsedTime(accountFetchedAt) >= TimeSpan.FromMinutes(1)))
        {
            accountChecking = true;
            accountFor = steam; accountFetchedAt = Stopwatch.GetTimestamp();
            ProcessDetection.Account? account = null;
            try
            {
                account = await ProcessDetection.CheckAccountAsync(steam, currentGuardAddress ?? ServerAddress,
                    currentGuardClient?.ActiveToken, CancellationToken.None);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException) { }
            finally { accountChecking = false; }
            if (IsDisposed) return;
            // An answer that arrives after the Steam ID changed belongs to the old account.
            if (steamId.Text != steam) accountFor = "";
            else { currentAccount = account; accountSampledAt = Stopwatch.GetTimestamp(); }
        }
        ShowAccountStatus();
        UpdateLiveSections();
    }

    private void ShowAccountStatus()
    {
        var account = currentAccount;
        (string text, Color color) = !LauncherPrivacy.ValidSteam(steamId.Text) ? ("нет Steam ID", Muted)
            : account is null ? (accountFor.Length == 0 ? "" : "панель не ответила", Muted)
            : account.Status switch
            {
                "clear" => ("доступ открыт", Color.FromArgb(103, 220, 151)),
                "review" => ("на проверке", Color.FromArgb(255, 185, 104)),
                "temporary" => ("временная блокировка · осталось " + ProcessDetection.FormatCountdown(
                    (account.ExpiresUtc ?? account.ServerUtc) - ProcessDetection.ServerTime(account.ServerUtc, accountSampledAt)),
                    Color.FromArgb(255, 116, 112)),
                "permanent" => ("постоянная блокировка", Color.FromArgb(255, 116, 112)),
                _ => (account.Status, Muted)
            };
        accountStatus.Text = "● Статус аккаунта · " + text;
        accountStatus.ForeColor = color;
    }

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
