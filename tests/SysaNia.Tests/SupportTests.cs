/*
 * Checks the launcher's support features: buttons that open the support page and the project
 * channel, the inbox of support replies fetched with a credential tied to a SteamID, and how that
 * credential is stored on disk. Opened links are caught by executable scripts placed on PATH at
 * paths built from the URLs; each script appends the path it was started by to a log. Web answers
 * come from TestWeb routes, a loginusers.vdf file under Harness.Home supplies the SteamID where
 * the form must find it itself, and private static helpers of LauncherForm are reached through
 * reflection.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SysaNia.Tests;

public class SupportTests
{
    /// <summary>
    /// Base address of the harness site; the support page and the cabinet page are opened under it.
    /// </summary>
    private static readonly string Site = $"http://127.0.0.1:{Harness.Port}";

    /// <summary>
    /// Mono first tries the address given to Process.Start (UseShellExecute) as a program on PATH,
    /// so a script at the address's own path under a new PATH folder records that it was opened.
    /// </summary>
    private static Func<int, Task<string[]>> Browser(params string[] urls)
    {
        // Each call gets a fresh folder and a log beside it, so launches recorded by earlier calls
        // never count.
        string folder = Path.Combine(Harness.Home, "browser-" + Guid.NewGuid().ToString("N")), log = folder + ".log";
        foreach (string url in urls)
        {
            // Collapsing "//" turns each URL into a relative path, so each URL gets its own nested
            // script under the folder.
            string file = Path.Combine(folder, url.Replace("//", "/"));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // $0 is the path the script was started by; the reader later drops the folder and its
            // separator, which the assertions expect to leave the URL as it was opened.
            File.WriteAllText(file, $"#!/bin/sh\necho \"$0\" >> '{log}'\n");
            // Without the execute bit the script could not be started in place of a browser.
            Process.Start("chmod", $"+x \"{file}\"")!.WaitForExit();
        }
        // The folder goes in front so its scripts are found before anything else on PATH; the
        // change stays for the rest of the process.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        return async count =>
        {
            // Waits up to 100 × 50 ms for at least count lines, then returns whatever was logged,
            // so a missing launch shows up as a mismatch in the caller's assertion.
            for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < count); i++) await Harness.Pump(50);
            return File.Exists(log) ? File.ReadAllLines(log).Select(line => line.Substring(folder.Length + 1)).ToArray() : new string[0];
        };
    }

    private static async Task Until(Func<bool> condition)
    {
        // Unlike a poll that gives up silently, this one asserts the condition after up to 200 ×
        // 50 ms, so a timeout fails the test here.
        for (int i = 0; i < 200 && !condition(); i++) await Harness.Pump(50);
        Assert.True(condition());
    }

    private static object? Static(string name, params object[] args) =>
        typeof(LauncherForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>
    /// Two GUIDs in "N" format give 64 hex characters; values of this shape are read back by
    /// ReadSupportCredential, while "not-a-credential" is not.
    /// </summary>
    private static string Credential() => Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");

    [Fact]
    public void SupportButtonsOpenTheSupportPageAndTheChannel()
    {
        string page = Site + "/support.html", channel = "https://t.me/example_channel";
        var opened = Browser(page, channel);
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm(preview: true);
            form.Show();
            var sections = form.Get<Dictionary<string, Button>>("sectionButtons");
            Button Find(string text) => form.All().OfType<Button>().Single(button => button.Text == text);
            // The account section has its own support button that opens the same page, so the log
            // ends page, channel, page.
            sections["support"].PerformClick();
            Find("Открыть службу поддержки").PerformClick();
            Assert.Equal(new[] { page }, await opened(1));
            Find("Telegram проекта").PerformClick();
            Assert.Equal(new[] { page, channel }, await opened(2));
            sections["account"].PerformClick();
            Find("Служба поддержки ↗").PerformClick();
            Assert.Equal(new[] { page, channel, page }, await opened(3));
        });
    }

    [Fact]
    public void InboxShowsUnreadRepliesOpensTheirPagesMarksThemReadAndKeepsTheCredential()
    {
        // This SteamID is written into loginusers.vdf below, and the credential route answers 200
        // only when the posted body contains it.
        const string steam = "76561198000000077";
        string config = Path.Combine(Harness.Home, "programs", "Steam", "config"), credential = Credential(), report = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "loginusers.vdf"), $"\"users\"\n{{\n\t\"{steam}\"\n\t{{\n\t\t\"PersonaName\"\t\t\"Fox\"\n\t\t\"MostRecent\"\t\t\"1\"\n\t}}\n}}\n");
        // read holds the highest reply id marked read; Reply marks a reply unread only when its id
        // is above it, so after marking through 9 both replies come back read.
        long read = 0;
        string Reply(long id, string reportId, string message, bool image) =>
            $"{{\"id\":{id},\"reportId\":\"{reportId}\",\"message\":\"{message}\",\"createdUtc\":\"2026-12-1{id % 10}T10:00:00Z\",\"hasImage\":{(image ? "true" : "false")},\"unread\":{(id > read ? "true" : "false")}}}";
        // The replies and read routes answer 401 unless the bearer token is the issued credential,
        // so the inbox can fill only after the credential exchange worked.
        using var web = new TestWeb()
            .Map("POST /api/support/launcher/credential", (_, body) => body.Contains(steam) ? (200, $"{{\"credential\":\"{credential}\"}}") : (400, ""))
            .Map("GET /api/support/launcher/replies", (request, _) => request.Headers["Authorization"] != "Bearer " + credential ? (401, "")
                : (200, "[" + Reply(9, report, "Игрок заблокирован", false) + "," + Reply(4, "FOX-4", "", true) + "]"))
            .Map("POST /api/support/launcher/read", (request, body) =>
            {
                if (request.Headers["Authorization"] != "Bearer " + credential) return (401, "");
                // Stores the "through" number from the posted JSON, which turns the next reply
                // lists to read.
                read = long.Parse(Regex.Match(body, "\"through\":(\\d+)").Groups[1].Value);
                return (200, "{}");
            });
        // The first reply's link is expected to carry its report anchor; the second is expected to
        // open the plain cabinet page.
        var opened = Browser(Site + "/cabinet.html#report-" + report, Site + "/cabinet.html");
        try
        {
            Harness.Ui(async () =>
            {
                using (var form = new LauncherForm().Closes())
                {
                    form.Show();
                    var unread = form.Get<Label>("supportUnread");
                    // Both reply ids, 9 and 4, are above read = 0, so two are unread.
                    await Until(() => unread.Text == "Непрочитанных ответов: 2");
                    string[] rows = { }, details = { };
                    string[] links = { };
                    // The click that opens the replies dialog below does not return until the
                    // dialog closes, so the dialog is inspected and driven from this timer's tick.
                    var timer = new System.Windows.Forms.Timer { Interval = 200 };
                    timer.Tick += async (_, _) =>
                    {
                        // Ticks do nothing until the dialog with this title is open; stopping the
                        // timer first keeps the body from running twice.
                        if (Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == "Ответы поддержки FOX GUARD") is not { } dialog) return;
                        timer.Stop();
                        var list = dialog.All().OfType<ListBox>().Single();
                        var detail = dialog.All().OfType<TextBox>().Single();
                        Button Find(string text) => dialog.All().OfType<Button>().Single(button => button.Text == text);
                        // Rows come in id order 9 then 4; the unread row starts with a bullet, and
                        // the reply with an image and no message ends with a screenshot note.
                        rows = list.Items.Cast<object>().Select(item => item.ToString()!).ToArray();
                        details = new[] { detail.Text };
                        Find("Открыть переписку на сайте").PerformClick();
                        links = await opened(1);
                        // Selecting the second row switches the detail box to the screenshot note.
                        list.SelectedIndex = 1;
                        details = details.Append(detail.Text).ToArray();
                        Find("Открыть переписку на сайте").PerformClick();
                        links = await opened(2);
                        // Marking all read must post through = 9, the highest id, which the route
                        // stores in read.
                        Find("Отметить все прочитанными").PerformClick();
                    };
                    timer.Start();
                    form.Get<Dictionary<string, Button>>("sectionButtons")["support"].PerformClick();
                    form.All().OfType<Button>().Single(button => button.Text == "Ответы поддержки").PerformClick();
                    timer.Dispose();
                    Assert.Equal(2, rows.Length);
                    Assert.StartsWith("● ", rows[0]);
                    Assert.EndsWith("Игрок заблокирован", rows[0]);
                    Assert.EndsWith("Скриншот от поддержки", rows[1]);
                    Assert.Equal(new[] { "Игрок заблокирован", Environment.NewLine + Environment.NewLine + "Скриншот доступен в переписке на сайте." }, details);
                    Assert.Equal(new[] { Site + "/cabinet.html#report-" + report, Site + "/cabinet.html" }, links);
                    await Until(() => unread.Text == "Новых ответов нет");
                    Assert.Equal(9, read);
                }
                // After the form closes, the credential can be read back from disk for this
                // SteamID.
                Assert.Equal(credential, Static("ReadSupportCredential", steam));
                // The second form reuses the stored credential: across both forms there is exactly
                // one credential request.
                using (var next = new LauncherForm().Closes())
                {
                    next.Show();
                    await Until(() => next.Get<Label>("supportUnread").Text == "Новых ответов нет");
                }
                Assert.Single(web.Requests, request => request.StartsWith("POST /api/support/launcher/credential"));
            });
        }
        finally { File.Delete(Path.Combine(config, "loginusers.vdf")); }
    }

    [Fact]
    public void InboxFollowsTheSteamIdAndAsksAgainOnlyWhenDueOrForced()
    {
        // The refused SteamID makes the credential route fail with 500, and only credential one
        // gets a non-empty reply list.
        const string first = "76561198000000011", second = "76561198000000012", refused = "76561198000000013";
        string one = Credential(), two = Credential();
        using var web = new TestWeb()
            .Map("POST /api/support/launcher/credential", (_, body) => body.Contains(refused) ? (500, "")
                : (200, $"{{\"credential\":\"{(body.Contains(first) ? one : two)}\"}}"))
            .Map("GET /api/support/launcher/replies", (request, _) => (200, request.Headers["Authorization"] == "Bearer " + one
                ? "[{\"id\":3,\"reportId\":\"\",\"message\":\"Ответ\",\"createdUtc\":\"2026-12-01T10:00:00Z\",\"hasImage\":false,\"unread\":true}]" : "[]"));
        // Counts by route prefix because the recorded request also carries its body.
        int Asked(string route) => web.Requests.Count(request => request.StartsWith(route));
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm(preview: true);
            var steam = form.Get<Label>("steamId");
            var unread = form.Get<Label>("supportUnread");
            // The form takes the current SteamID from this label's text.
            steam.Text = first;
            await form.Call("RefreshSupportInboxAsync", false);
            Assert.Equal("Непрочитанных ответов: 1", unread.Text);
            // A non-forced refresh right after the last one sends no new replies request; a forced
            // one sends it anyway.
            await form.Call("RefreshSupportInboxAsync", false);
            Assert.Equal(1, Asked("GET /api/support/launcher/replies"));
            await form.Call("RefreshSupportInboxAsync", true);
            Assert.Equal(2, Asked("GET /api/support/launcher/replies"));
            steam.Text = second;
            // A new SteamID gets its own credential, stored under that id, and its empty reply
            // list leaves the unread label blank.
            await form.Call("RefreshSupportInboxAsync", false);
            Assert.Equal("", unread.Text);
            Assert.Equal(two, Static("ReadSupportCredential", second));
            steam.Text = refused;
            // A failed exchange stores nothing for that SteamID.
            await form.Call("RefreshSupportInboxAsync", false);
            Assert.Null(Static("ReadSupportCredential", refused));
            // With no SteamID in the label, even a forced refresh sends nothing: the counts stay
            // at three credential posts (first, second, refused) and three reply requests.
            steam.Text = "Не найден";
            await form.Call("RefreshSupportInboxAsync", true);
            Assert.Equal(3, Asked("POST /api/support/launcher/credential"));
            Assert.Equal(3, Asked("GET /api/support/launcher/replies"));
        });
    }

    [Fact]
    public void OnlyAWellFormedCredentialIsReadBackForItsOwnSteamId()
    {
        string credential = Credential();
        // A malformed credential can be saved but is never read back; an id with nothing saved
        // also gives null.
        Static("SaveSupportCredential", "76561198000000001", credential);
        Static("SaveSupportCredential", "76561198000000002", "not-a-credential");
        Assert.Equal(credential, Static("ReadSupportCredential", "76561198000000001"));
        Assert.Null(Static("ReadSupportCredential", "76561198000000002"));
        Assert.Null(Static("ReadSupportCredential", "76561198000000003"));
        // Credentials live in the support folder as one .bin file per SteamID; five arbitrary
        // bytes there must read back as null instead of throwing.
        string damaged = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FOX", "Launcher", "support", "76561198000000004.bin");
        File.WriteAllBytes(damaged, new byte[] { 1, 2, 3, 4, 5 });
        Assert.Null(Static("ReadSupportCredential", "76561198000000004"));
    }
}
