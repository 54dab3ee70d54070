/*
 * Tests the launcher's self-update and the separate checker download against a local test web
 * server, driving a real LauncherForm on the UI thread and reading its private state by
 * reflection. Manifests are built from the same body the server later serves, so size and SHA-256
 * match unless a test changes the body, the hash or the size on purpose. Message boxes are
 * answered by a polling timer in Dialogs, and PowerShell is replaced by a script on PATH that only
 * logs its arguments. Each test cleans up the temp downloads, logs and Downloads folders it
 * creates.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SysaNia.Tests;

public sealed class UpdateTests : IDisposable
{
    // Mono reads the user profile folder before the harness moves HOME, so the checker goes to the
    // real Downloads folder: each test removes the folders it made there.
    private static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    /// <summary>
    /// Holds the outermost folder this instance will create: the whole Downloads folder if it is
    /// absent, otherwise the checker folder if that is absent, otherwise null, so a folder that
    /// already existed is never deleted.
    /// </summary>
    private readonly string? made = !Directory.Exists(Downloads) ? Downloads : !Directory.Exists(CheckerFolder) ? CheckerFolder : null;

    public void Dispose() { if (made is not null && Directory.Exists(made)) Directory.Delete(made, true); }

    private const string Release = "Новая сборка лаунчера для теста.";

    /// <summary>
    /// Builds the JSON the launcher fetches, for example {"version":"1.2.9","sha256":"&lt;hex of
    /// body&gt;","sizeBytes":N}, where N is the UTF-8 byte count (two bytes per Cyrillic letter);
    /// passing sha or size overrides the value derived from the body.
    /// </summary>
    private static string Manifest(string version, string body, string? sha = null, long? size = null) =>
        $"{{\"version\":\"{version}\",\"sha256\":\"{sha ?? Sha(body)}\",\"sizeBytes\":{size ?? Encoding.UTF8.GetByteCount(body)}}}";

    /// <summary>
    /// Gives the 64-character lowercase hex of the body's UTF-8 bytes, with the dashes BitConverter
    /// inserts removed.
    /// </summary>
    private static string Sha(string body) => BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Pumps UI messages in 50 ms steps for at most 200 rounds (about ten seconds), then asserts
    /// the condition so a timeout fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Harness.Pump(50);
        Assert.True(done());
    }

    /// <summary>
    /// Lists the launcher's staged downloads in the temp folder, so a test can compare the set
    /// before and after and spot a file left behind.
    /// </summary>
    private static string[] Staged() => Directory.GetFiles(Path.GetTempPath(), "SysaNia_*.download");

    /// <summary>Answers each message box in turn and keeps the texts it showed.</summary>
    private sealed class Dialogs : IDisposable
    {
        public readonly List<string> Seen = new();
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so it can find and answer a modal box while the
        /// code under test waits inside ShowDialog.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new() { Interval = 100 };
        /// <summary>
        /// Remembers boxes already answered, because a box can still be open on the next tick while
        /// it closes and must not consume a second answer.
        /// </summary>
        private readonly HashSet<Form> answered = new();

        public Dialogs(params DialogResult[] answers)
        {
            timer.Tick += (_, _) =>
            {
                // Message boxes are matched by a type name containing "MessageBox", since they are
                // not a public form type that can be compared directly.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name.Contains("MessageBox") && !answered.Contains(form));
                // Once every answer is used, later boxes are left open and not recorded.
                if (box is null || Seen.Count >= answers.Length) return;
                answered.Add(box);
                // Records the caption plus every private string field of the box, which is where
                // the message text sits, so tests can search the whole text.
                Seen.Add(box.Text + "\n" + string.Join("\n", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(field => field.FieldType == typeof(string)).Select(field => field.GetValue(box))));
                // Answers with the entry matching this box's position, so the first box gets
                // answers[0], the second answers[1], and so on.
                box.DialogResult = answers[Seen.Count - 1];
            };
            timer.Start();
        }

        public void Dispose() => timer.Dispose();
    }

    [Fact]
    public void CheckAtStartAndFromTheBannerReportsUpToDateOrOffersTheNewVersionOnce()
    {
        string manifest = Manifest("1.2.9", Release);
        // The handler reads the captured manifest variable on each request, so reassigning it
        // later changes what the server returns to following checks.
        using var web = new TestWeb().Map("GET /launcher/latest.json", (_, _) => (200, manifest));
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm().Closes();
            var button = form.Get<Button>("launcherUpdateButton");
            var banner = form.Get<Button>("guardVersion");
            form.Show();
            // The check started by Show runs asynchronously; waiting on the button text shows that
            // it finished and found the served 1.2.9 to be current.
            await Until(() => button.Text == "АКТУАЛЬНАЯ ВЕРСИЯ");
            Assert.Equal("ЛАУНЧЕР  v1.2.9", banner.Text);
            Assert.Contains("У вас актуальная версия", form.Get<Label>("updateCaption").Text);

            manifest = Manifest("9.1.0", Release);
            using (var dialogs = new Dialogs(DialogResult.No))
            {
                banner.PerformClick();
                // The banner click starts a new check; waiting for both the flag to clear and the
                // one answered box keeps the next explicit check from overlapping it.
                await Until(() => !form.Get<bool>("updateCheckInProgress") && dialogs.Seen.Count == 1);
                // A second check of the same release must not ask again, which Assert.Single
                // confirms below.
                await form.Call("CheckLauncherUpdatesAsync", true);
                await Harness.Pump(300);
                Assert.Single(dialogs.Seen);
                Assert.Contains("9.1.0", dialogs.Seen[0]);
            }
            Assert.Equal("↓ СКАЧАТЬ ОБНОВЛЕНИЕ · v9.1.0", banner.Text);
            Assert.Equal("СКАЧАТЬ ОБНОВЛЕНИЕ", button.Text);
            Assert.Contains("9.1.0", form.Get<Label>("footer").Text);
            form.Close();
        });
        // Three fetches are counted: the check at Show, the banner click and the explicit call.
        Assert.Equal(3, web.Requests.Count(request => request.StartsWith("GET /launcher/latest.json")));
    }

    /// <summary>
    /// Each case breaks one field: a malformed hash, a zero size, an oversized size, and a version
    /// that is not a number.
    /// </summary>
    [Theory]
    [InlineData("1.3.0", "abc", 10)]
    [InlineData("1.3.0", null, 0)]
    [InlineData("1.3.0", null, 524288001)]
    [InlineData("next", null, 10)]
    public void ABrokenManifestAsksToRetryAndDropsThePendingRelease(string version, string? sha, long size)
    {
        using var web = new TestWeb().Map("GET /launcher/latest.json", Manifest(version, Release, sha, size));
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm(preview: true);
            await form.Call("CheckLauncherUpdatesAsync", true);
            Assert.Equal("ПОВТОРИТЬ ПРОВЕРКУ", form.Get<Button>("launcherUpdateButton").Text);
            Assert.Equal("ПОВТОРИТЬ ПРОВЕРКУ", form.Get<Button>("guardVersion").Text);
            Assert.Null(form.Get<object?>("availableUpdate"));
            Assert.Contains("ОШИБКА проверки: Файл latest.json заполнен неверно.", form.Get<RichTextBox>("updateConsole").Text);
        });
    }

    /// <summary>A powershell.exe on PATH that only records its command line, so no script runs.</summary>
    private static string FakePowerShell()
    {
        string folder = Path.Combine(Harness.Home, "fake-bin"), log = Path.Combine(folder, "calls.log");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "powershell.exe"), $"#!/bin/sh\necho \"$*\" >> '{log}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{folder}/powershell.exe\"")!.WaitForExit();
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(folder))
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The old log is removed so a missing log later proves PowerShell was never started.
        File.Delete(log);
        return log;
    }

    [Fact]
    public void AcceptedUpdateIsCheckedWrittenToTheScriptHandedToPowerShellAndTheLauncherExits()
    {
        string log = FakePowerShell();
        using var web = new TestWeb()
            .Map("GET /launcher/latest.json", Manifest("9.2.0", Release))
            .Map("GET /launcher/SysaNia.exe", Release);
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm().Closes();
            bool exitAsked = false;
            // The launcher ends by asking the application to exit; cancelling that close keeps the
            // form and the test process alive for the checks below.
            form.FormClosing += (_, e) => { if (e.CloseReason == CloseReason.ApplicationExitCall) { exitAsked = true; e.Cancel = true; } };
            using (new Dialogs(DialogResult.Yes))
            {
                form.Show();
                await Until(() => exitAsked);
            }
            string console = form.Get<RichTextBox>("updateConsole").Text;
            Assert.Contains("Загрузка: 100%", console);
            Assert.Contains("Размер и SHA-256 совпали", console);
            Assert.Equal("Обновление проверено. Перезапускаем лаунчер…", form.Get<Label>("footer").Text);
            form.Close();
        });
        string call = File.ReadAllText(log).Trim();
        Assert.StartsWith("-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File ", call);
        // Adding 6 skips the length of "-File ", and the trim removes the quotes around the script
        // path.
        string scriptPath = call.Substring(call.IndexOf("-File ") + 6).Trim('"'), script = File.ReadAllText(scriptPath);
        // The script must start with the UTF-8 byte order mark EF BB BF.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(scriptPath).Take(3));
        // The script compares hashes in uppercase, while Sha returns lowercase.
        Assert.Contains($"$expectedHash = '{Sha(Release).ToUpperInvariant()}'", script);
        Assert.Contains("$releaseVersion = '9.2.0'", script);
        // Substring(11) skips "$source = '", and the trim drops the closing quote and any carriage
        // return, leaving the path of the staged download.
        string staged = script.Split('\n').First(line => line.StartsWith("$source = ")).Substring(11).TrimEnd('\r', '\'');
        Assert.Equal(Release, File.ReadAllText(staged));
        File.Delete(staged);
        File.Delete(scriptPath);
    }

    /// <summary>
    /// The first body keeps the byte length (only letter case changes) so only the hash fails; the
    /// second is one byte longer and the third is shorter than the manifest size.
    /// </summary>
    [Theory]
    [InlineData("Новая сборка лаунчера для ТЕСТА.", "SHA-256")]
    [InlineData(Release + "!", "превышает манифест")]
    [InlineData("Новая сборка", "не совпадает с манифестом")]
    public void ADownloadThatDiffersFromTheManifestIsRefusedAndDeleted(string served, string error)
    {
        string log = FakePowerShell();
        var before = Staged();
        using var web = new TestWeb()
            .Map("GET /launcher/latest.json", Manifest("9.3.0", Release))
            .Map("GET /launcher/SysaNia.exe", served);
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm(preview: true);
            // The first box is declined and the second, the confirmation raised by the click, is
            // accepted, so the download really starts.
            using (new Dialogs(DialogResult.No, DialogResult.Yes))
            {
                await form.Call("CheckLauncherUpdatesAsync", false);
                await form.Call("OnUpdateClicked");
            }
            Assert.Contains(error, form.Get<Label>("footer").Text);
            Assert.Equal("Обновление не установлено", form.Get<Label>("updateCaption").Text);
        });
        // A refused download must leave no new staged file in temp and must never reach
        // PowerShell.
        Assert.Empty(Staged().Except(before));
        Assert.False(File.Exists(log));
    }

    [Fact]
    public void APreviousResultIsShownOnceAtTheNextStartAndDeleted()
    {
        // The result file path is a private static field, read by reflection so the test writes
        // exactly where the launcher looks.
        string path = typeof(LauncherForm).GetField("UpdateResultPath", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!.ToString();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string[] Start(params string[] result)
        {
            // The file holds a status line (SUCCESS or ERROR) followed by the version or the error
            // message.
            File.WriteAllLines(path, result);
            string[] shown = { };
            Harness.Ui(() =>
            {
                using var form = new LauncherForm().Closes();
                // The texts are read before Show, so the result must already be applied while the
                // form is built.
                shown = new[] { form.Get<Label>("updateCaption").Text, form.Get<Label>("footer").Text, form.Get<RichTextBox>("updateConsole").Text };
                form.Show(); form.Close();
            });
            // Deleting the file after one start means the result is shown only once.
            Assert.False(File.Exists(path));
            return shown;
        }
        var success = Start("SUCCESS", "9.4.0");
        Assert.Equal("Обновлено: 9.4.0", success[0]);
        Assert.Equal("Лаунчер успешно обновлён до версии 9.4.0.", success[1]);
        var error = Start("ERROR", "Application did not close in time.");
        Assert.Equal("Ошибка установки обновления", error[0]);
        Assert.Contains("ОШИБКА установки: Application did not close in time.", error[2]);
    }

    private const string Checker = "FOX Rust Checker, сборка для теста.";

    private static string CheckerFolder => Path.Combine(Downloads, "FOX Rust Checker");
    private static string CheckerFile => Path.Combine(CheckerFolder, "DorneRenChecker.exe");

    /// <summary>
    /// Serves a checker manifest and body, opens the settings section, presses the download button
    /// and waits for it to finish; it returns the recorded box texts with the final update caption
    /// as the last entry.
    /// </summary>
    private static List<string> DownloadChecker(string served, params DialogResult[] answers)
    {
        using var web = new TestWeb()
            .Map("GET /checker/latest.json", Manifest("2.4.1", Checker))
            .Map("GET /checker/DorneRenChecker.exe", served);
        var seen = new List<string>();
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm(preview: true);
            form.Show();
            form.Get<Dictionary<string, Button>>("sectionButtons")["settings"].PerformClick();
            // Dialogs starts only after the settings click, so only the boxes raised by the
            // download are answered.
            using var dialogs = new Dialogs(answers);
            form.Get<Button>("downloadCheckerButton").PerformClick();
            await Until(() => !form.Get<bool>("fileDownloadInProgress"));
            seen.AddRange(dialogs.Seen);
            seen.Add(form.Get<Label>("updateCaption").Text);
        });
        return seen;
    }

    [Fact]
    public void CheckerIsConfirmedDownloadedCheckedAndSaved()
    {
        // The first answer confirms the download and the second closes the result box.
        var seen = DownloadChecker(Checker, DialogResult.Yes, DialogResult.OK);
        Assert.Contains("Скачать FOX Rust Checker 2.4.1?", seen[0]);
        Assert.Contains(CheckerFile, seen[0]);
        Assert.Contains("FOX Rust Checker v2.4.1 скачан и проверен.", seen[1]);
        Assert.Equal("Чекер v2.4.1 готов", seen[2]);
        Assert.Equal(Checker, File.ReadAllText(CheckerFile));
    }

    [Fact]
    public void CheckerDeclinedOrMismatchedLeavesNothingNew()
    {
        // A missing folder counts as having no files, so before and after can be compared even
        // when the folder never existed.
        string[] Files() => Directory.Exists(CheckerFolder) ? Directory.GetFiles(CheckerFolder) : new string[0];
        var before = Files();
        Assert.Equal("Скачивание отменено", DownloadChecker(Checker, DialogResult.No).Last());
        Assert.Equal(before, Files());
        // Only letter case differs, so the byte length matches and only the SHA-256 check can
        // reject the file.
        var seen = DownloadChecker("FOX Rust Checker, СБОРКА для теста.", DialogResult.Yes, DialogResult.OK);
        Assert.Contains("SHA-256 чекера не совпал. Скачанный файл удалён.", seen[1]);
        Assert.Equal(before, Files());
    }
}
