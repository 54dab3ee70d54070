/*
 * Exercises the launcher form and ProcessDetection end to end: a small C program built once with
 * gcc is copied under game names and run as real processes, while the local TestWeb panel answers
 * the anti-cheat routes and records each request. Folder lays out a games directory, Panel saves a
 * privacy choice for the test account and maps the routes, and the tests run on Harness.Ui,
 * polling with Until and clicking dialogs through Answer. The requests queue is shared between a
 * test and the panel: each poll of session/requests takes at most one queued kind. Client must be
 * built before Panel saves its choice, so Panel touches it first.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace SysaNia.Tests;

public class GameTests
{
    /// <summary>
    /// Steam is the account written to loginusers.vdf and part of the findings queue file name;
    /// Main is both the server button's Tag and the expected "+connect" argument; Api prefixes
    /// every route key.
    /// </summary>
    const string Steam = "76561198000000042", Main = "play.foxrust.example:28015", Api = "/panel/api/anticheat/";
    /// <summary>
    /// Built once per run: compiles the client, writes a Steam login file under ProgramFiles(x86),
    /// which Harness points into Home, creates the launcher data folder, and shortens
    /// AntiCheatClient.Tick to 200 ms so session polling fits inside Until's 15-second limit.
    /// </summary>
    static readonly Lazy<string> Client = new(() =>
    {
        string exe = Path.Combine(Harness.Home, "client-build", "client"), source = Path.Combine(Repo(), "stubs", "game", "client.c");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // Waiting for gcc matters because Folder copies the executable right after; the exit code
        // is not checked.
        using var gcc = Process.Start("gcc", $"-O2 -o \"{exe}\" \"{source}\"")!;
        gcc.WaitForExit();
        var steam = Path.Combine(Harness.Home, "programs", "Steam", "config");
        Directory.CreateDirectory(steam);
        Directory.CreateDirectory(Path.Combine(Harness.Home, ".local", "share", "FOX", "Launcher"));
        File.WriteAllText(Path.Combine(steam, "loginusers.vdf"), $"\"users\" {{ \"{Steam}\" {{ \"PersonaName\" \"Fox\" \"MostRecent\" \"1\" }} }}");
        AntiCheatClient.Tick = TimeSpan.FromMilliseconds(200);
        return exe;
    });
    /// <summary>
    /// Each queued kind is handed out by one session/requests poll, so a test that waits for the
    /// queue to empty knows the launcher has polled.
    /// </summary>
    readonly ConcurrentQueue<string> requests = new();

    /// <summary>
    /// CallerFilePath supplies this file's compile-time path; two levels up from
    /// tests/SysaNia.Tests is the repository root.
    /// </summary>
    static string Repo([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    static string Folder(string name, params string[] exes)
    {
        var folder = Path.Combine(Harness.Home, "games", name);
        Directory.CreateDirectory(folder);
        foreach (var exe in exes)
        {
            File.Copy(Client.Value, Path.Combine(folder, exe), true);
            // Appending the file name gives every copy different bytes and so a different SHA-256,
            // which the sha256 and hash-exception rules depend on.
            File.AppendAllText(Path.Combine(folder, exe), exe);
            Process.Start("chmod", $"+x \"{Path.Combine(folder, exe)}\"")!.WaitForExit();
        }
        return folder;
    }

    /// <summary>
    /// Starts a game without the launcher, with its own connect argument.
    /// </summary>
    static Process Run(string exe) => Process.Start(new ProcessStartInfo(exe, "+connect by-hand:1") { UseShellExecute = true })!;

    /// <summary>
    /// Lowercase hex without dashes, e.g. bytes AB 01 become "ab01", the form used as a sha256 rule
    /// value.
    /// </summary>
    static string Sha(string file) { using var stream = File.OpenRead(file); using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Version "t1" is what the rules test expects to survive a failed refresh.
    /// </summary>
    static string Catalog(string rules, int interval = 0) =>
        $"{{\"version\":\"t1\",\"settings\":{{\"enabled\":true,\"testMode\":false,\"interval\":{interval}}},\"rules\":[{rules}]}}";

    static string Rule(string id, string kind, string value) => $"{{\"id\":\"{id}\",\"name\":\"{id}\",\"kind\":\"{kind}\",\"value\":\"{value}\",\"level\":\"high\",\"enabled\":true}}";

    /// <summary>
    /// The privacy choice uses the policy's current revision and version so the launcher accepts
    /// it; the screenshot flag decides whether snapshot requests are allowed. The session/requests
    /// route returns "[]" unless a kind is queued.
    /// </summary>
    TestWeb Panel(bool screenshot = false)
    {
        _ = Client.Value;
        var policy = LauncherPrivacy.Cached();
        LauncherPrivacy.Save(new LauncherPrivacy.Choice(Steam, policy.ConsentRevision, policy.Version, true, screenshot, false, DateTimeOffset.UtcNow));
        return new TestWeb().Map("GET " + Api + "signatures", Catalog(Rule("n", "name", "aimhelper.exe")))
            .Map("POST " + Api + "session", "{\"token\":\"tk\",\"serverId\":\"main\",\"processConsent\":true}")
            .Map("GET " + Api + "session/requests", (_, _) => (200, requests.TryDequeue(out var kind) ? $"[{{\"id\":\"r\",\"kind\":\"{kind}\"}}]" : "[]"))
            .Map("POST " + Api + "processes", "{}").Map("DELETE " + Api + "session", "{}");
    }

    /// <summary>
    /// The condition is checked before each pump, so a condition already true returns at once;
    /// otherwise UI messages keep running while it waits.
    /// </summary>
    static async Task Until(Func<bool> done, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Harness.Pump(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
    }

    /// <summary>
    /// Arms a 100 ms timer that, inside any modal loop, clicks the named button on each new dialog
    /// other than the launcher form; it must be called before the action that opens the dialog.
    /// Each form is answered once, and the timer stops after the given count. The returned list
    /// fills later, so callers poll it.
    /// </summary>
    static List<string> Answer(string button, int forms = 1)
    {
        var texts = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        var answered = new HashSet<Form>();
        timer.Tick += (_, _) =>
        {
            foreach (Form form in Application.OpenForms)
                if (form is not LauncherForm && !answered.Contains(form) && form.All().OfType<Button>().FirstOrDefault(item => item.Text.Trim('&') == button) is { } found)
                {
                    answered.Add(form);
                    // Keeps the dialog's message from the private msgbox_text field when present,
                    // else the window title.
                    texts.Add(form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) as string ?? form.Text);
                    if (answered.Count == forms) timer.Dispose();
                    found.PerformClick();
                    return;
                }
        };
        timer.Start();
        return texts;
    }

    /// <summary>
    /// Writing main-client.txt makes the folder the launcher's main client; the game is then
    /// started by hand, and the wait ends once the launcher has tied its session to that pid and
    /// shows the active status.
    /// </summary>
    static async Task<(LauncherForm Form, Process Game)> Detected(string folder)
    {
        File.WriteAllText(Path.Combine(Harness.Home, ".local", "share", "FOX", "Launcher", "main-client.txt"), folder);
        var form = new LauncherForm().Closes();
        form.Show();
        var game = Run(Path.Combine(folder, "RustClient.exe"));
        await Until(() => form.Get<int?>("antiCheatSessionPid") == game.Id);
        await Until(() => form.Get<Label>("antiCheatStatus").Text.StartsWith("● АНТИЧИТ АКТИВЕН • ПРОЦЕССОВ"));
        return (form, game);
    }

    [Fact]
    public void FolderButtonsRefuseAWrongFolderAndKeepARightOne()
    {
        Harness.Ui(async () =>
        {
            // An empty folder and one holding only the DirectX11 executable: the first should be
            // refused with two OK dialogs, the second accepted with one.
            string empty = Folder("empty"), dx11 = Folder("only-dx11", "Rust DirectX11.exe");
            using (var form = new LauncherForm(preview: true))
            {
                form.Show();
                form.Get<Dictionary<string, Button>>("sectionButtons")["settings"].PerformClick();
                var button = form.All().OfType<Button>().First(item => item.Text == "Devblog 116");
                foreach (var folder in new[] { empty, dx11 })
                {
                    // Sets the private folder field before each click so the Devblog 116 button
                    // checks that folder.
                    typeof(LauncherForm).GetField("devblog116ClientDirectory", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, folder);
                    Answer("OK", folder == empty ? 2 : 1);
                    button.PerformClick();
                    await Harness.Pump(300);
                    Assert.Equal(folder == dx11, form.Get<Button>("devblog116PlayButton").Enabled);
                }
            }
            // A new form must read back the accepted folder and executable, so the choice was
            // saved.
            using var next = new LauncherForm(preview: true);
            Assert.Equal("Игра: only-dx11", next.Get<Label>("devblog116FolderLabel").Text);
            Assert.Equal("Rust DirectX11.exe", next.Get<string>("devblog116ExecutableName"));
            Assert.True(next.Get<Button>("devblog116PlayButton").Enabled);
        });
    }

    [Fact]
    public void PlayStartsTheGameWithSplashAndSession()
    {
        var folder = Folder("play", "RustClient.exe");
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins"));
        // A splash image in BepInEx/plugins is what brings up the startup overlay waited for
        // below.
        using (var picture = new Bitmap(64, 36)) picture.Save(Path.Combine(folder, "BepInEx", "plugins", "FOX_Startup.png"));
        File.WriteAllText(Path.Combine(Harness.Home, ".local", "share", "FOX", "Launcher", "main-client.txt"), folder);
        using var web = Panel();
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm().Closes();
            form.Show();
            form.All().OfType<Button>().First(item => Equals(item.Tag, Main)).PerformClick();
            // The overlay must first appear and then go away; only after that are the ready flag
            // and footer checked.
            await Until(() => form.Get<Form?>("startupOverlay") is { Visible: true });
            await Until(() => form.Get<Form?>("startupOverlay") is null);
            Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "config", "fox-startup-ready.flag")));
            Assert.StartsWith("Подключаемся к FOX RUST MAIN", form.Get<Label>("footer").Text);
            await Until(() => form.Get<Label>("antiCheatStatus").Text.StartsWith("● АНТИЧИТ АКТИВЕН • ПРОЦЕССОВ: "));
            // The compiled client writes its arguments to launch-args.txt, so this proves the
            // launcher passed the Main address.
            Assert.Equal("+connect " + Main, File.ReadAllText(Path.Combine(folder, "launch-args.txt")).Trim());
            Assert.Contains(web.Requests, line => line.StartsWith("POST " + Api + "session ") && line.Contains(Main));
            using var game = Process.GetProcessById(form.Get<int?>("runningGamePid")!.Value);
            game.Kill();
        });
    }

    [Fact]
    public void BlockedAccountSeesReasonNothingStarts()
    {
        var folder = Folder("blocked", "RustClient.exe");
        File.WriteAllText(Path.Combine(Harness.Home, ".local", "share", "FOX", "Launcher", "main-client.txt"), folder);
        // A temporary block from the account route must show its reason and stop the launch.
        using var web = Panel().Map("POST " + Api + "account", "{\"status\":\"temporary\",\"serverUtc\":\"2030-01-01T00:00:00Z\",\"reason\":\"macro\"}");
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm().Closes();
            form.Show();
            var shown = Answer("OK");
            form.All().OfType<Button>().First(item => Equals(item.Tag, Main)).PerformClick();
            await Until(() => shown.Any(text => text.Contains("Причина: macro")));
            // Extra time lets a launch that wrongly went ahead write launch-args.txt before the
            // check.
            await Harness.Pump(500);
            Assert.False(File.Exists(Path.Combine(folder, "launch-args.txt")));
            Assert.Null(form.Get<int?>("runningGamePid"));
        });
    }

    [Fact]
    public void GameStartedByHandGetsSessionEndClosesIt()
    {
        using var web = Panel();
        Harness.Ui(async () =>
        {
            var (form, game) = await Detected(Folder("by-hand", "RustClient.exe"));
            using (form)
            {
                // A game started by hand gets a session with a null address, and the token from
                // the panel becomes the client's active one.
                Assert.Contains(web.Requests, line => line.StartsWith("POST " + Api + "session ") && line.Contains("\"address\":null"));
                Assert.Equal("tk", form.Get<AntiCheatClient>("currentGuardClient").ActiveToken);
                game.Kill();
                // Killing the game must update the status, send DELETE session and clear the
                // stored pid.
                await Until(() => form.Get<Label>("antiCheatStatus").Text == "● АНТИЧИТ: ИГРА ЗАКРЫТА");
                await Until(() => web.Requests.Any(line => line.StartsWith("DELETE " + Api + "session")));
                Assert.Null(form.Get<int?>("antiCheatSessionPid"));
            }
        });
    }

    [Fact]
    public void ProcessListOnlyOnAllowSnapshotNeedsConsent()
    {
        using var web = Panel(screenshot: false);
        Harness.Ui(async () =>
        {
            var (form, game) = await Detected(Folder("inventory", "RustClient.exe"));
            using (form)
            {
                // The first processes request is refused by the user; the queue emptying proves it
                // was polled, and the extra second gives a wrongly sent list time to arrive.
                Answer("Отказаться");
                requests.Enqueue("processes");
                await Until(() => requests.IsEmpty);
                await Harness.Pump(1000);
                Assert.DoesNotContain(web.Requests, line => line.StartsWith("POST " + Api + "processes"));
                Answer("Передать");
                // Short-lived processes end while the list is read; the list goes without them.
                using var churn = Process.Start("sh", "-c \"while :; do /bin/true; done\"")!;
                try
                {
                    requests.Enqueue("processes");
                    await Until(() => web.Requests.Any(line => line.StartsWith("POST " + Api + "processes")));
                }
                finally { churn.Kill(); }
                // The posted list must name the running client with its exact pid.
                Assert.Contains($"{{\"name\":\"RustClient\",\"pid\":{game.Id}}}", web.Requests.Last(line => line.StartsWith("POST " + Api + "processes")));
                requests.Enqueue("snapshot");
                // With screenshot consent off, a snapshot request is refused in the status line,
                // with no snapshot sent and the session kept.
                await Until(() => form.Get<Label>("antiCheatStatus").Text == "● АНТИЧИТ: ЗАПРОС СНИМКА ОТКЛОНЁН");
                Assert.DoesNotContain(web.Requests, line => line.StartsWith("POST " + Api + "snapshot") || line.StartsWith("DELETE " + Api + "session"));
                game.Kill();
            }
        });
    }

    [Fact]
    public void ClosingWithGameAsksYesEndsIt()
    {
        using var web = Panel();
        Harness.Ui(async () =>
        {
            var (form, game) = await Detected(Folder("closing", "RustClient.exe"));
            // Answering No must cancel the close, leaving the form undisposed; Yes closes it and
            // ends the game.
            Answer("No");
            form.Close();
            Assert.False(form.IsDisposed);
            Answer("Yes");
            form.Close();
            Assert.True(form.IsDisposed);
            await Until(() => game.HasExited);
        });
    }

    [Fact]
    public void FindingsGoOnceAndQueueWhileRefused()
    {
        var folder = Folder("findings", "aimhelper.exe");
        var refuse = true;
        // While refuse is set the findings route answers 503, so findings must be queued on disk.
        using var web = Panel().Map("POST " + Api + "findings", (_, _) => refuse ? (503, "") : (200, "{}"));
        var session = new ProcessDetection.Session("tk", "main", true);
        var queue = Path.Combine(Harness.Home, ".local", "share", "FOX GUARD", "Findings", Steam + "-main.json");
        using var cheat = Run(Path.Combine(folder, "aimhelper.exe"));
        Harness.Ui(async () =>
        {
            var detector = new ProcessDetection();
            await detector.PrepareAsync(Steam, Main, CancellationToken.None);
            // The first check cannot report, and the finding lands in the per-account, per-server
            // queue file.
            Assert.False((await detector.CheckAsync(Steam, Main, session, CancellationToken.None))!.Value.Reported);
            Assert.Contains("aimhelper.exe", File.ReadAllText(queue));
            refuse = false;
            // Once the panel accepts, the queue is sent and its file deleted.
            Assert.True((await detector.CheckAsync(Steam, Main, session, CancellationToken.None))!.Value.Reported);
            Assert.False(File.Exists(queue));
            Assert.True((await detector.CheckAsync(Steam, Main, session, CancellationToken.None))!.Value.Reported);
            var sent = web.Requests.Where(line => line.StartsWith("POST " + Api + "findings")).ToList();
            Assert.Equal(2, sent.Count);
            // Only two POSTs for three checks, and the second names aimhelper.exe once: the queued
            // entry and the fresh detection of the same process go as one, and a third check sends
            // nothing new.
            Assert.Single(sent[1].Split(new[] { "\"name\":\"aimhelper.exe\"" }, StringSplitOptions.None).Skip(1));
        });
        cheat.Kill();
    }

    [Fact]
    public void RulesMatchExceptionsWinCatalogIsCached()
    {
        var names = new[] { "aimhelper.exe", "injectdocs.exe", "plain.exe", "injectx.exe" };
        var folder = Folder("rules", names);
        // The name rule is upper case to test case-insensitive matching; the keyword "inject" hits
        // two files, each saved by a different exception, one by name and one by hash.
        string rules = string.Join(",", Rule("name", "name", "AIMHELPER.EXE"), Rule("keyword", "keyword", "inject"), Rule("except-name", "exception", "injectdocs.exe"),
            Rule("hash", "sha256", Sha(Path.Combine(folder, "plain.exe"))), Rule("except-hash", "exception", Sha(Path.Combine(folder, "injectx.exe"))));
        var catalog = Catalog(rules);
        using var web = new TestWeb().Map("GET " + Api + "signatures", (_, _) => (200, catalog));
        var games = names.Select(exe => Run(Path.Combine(folder, exe))).ToList();
        Harness.Ui(async () =>
        {
            var detector = new ProcessDetection();
            await detector.Call("RefreshAsync", CancellationToken.None);
            var found = ((System.Collections.IEnumerable)(await detector.Call("Scan", CancellationToken.None))!).Cast<object>()
                .Select(item => item.Get<string>("Name") + ":" + item.Get<string>("RuleId")).Where(item => names.Contains(item.Split(':')[0])).OrderBy(item => item);
            Assert.Equal(new[] { "aimhelper.exe:name", "plain.exe:hash" }, found);
            catalog = "{\"settings\":{\"enabled\":true,\"interval\":1},\"rules\":[]}";
            await detector.Call("RefreshAsync", CancellationToken.None);
            // A second refresh right away must use the cached catalog, so only one GET was made.
            Assert.Single(web.Requests, request => request.StartsWith("GET " + Api + "signatures"));
            // Clearing the last-check value forces a fetch; the new catalog makes the refresh
            // throw, and the version from the earlier catalog stays.
            typeof(ProcessDetection).GetField("_catalogChecked", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(detector, 0L);
            await Assert.ThrowsAsync<System.Text.Json.JsonException>(() => detector.Call("RefreshAsync", CancellationToken.None));
            Assert.Equal("t1", detector.DatabaseVersion);
        });
        games.ForEach(game => game.Kill());
    }

    [Fact]
    public void QueueDropsOldKeeps128EmptyRemovesFile()
    {
        var file = Path.Combine(Harness.Home, "queue.json");
        string Entry(int hours) => $"{{\"EventId\":\"e\",\"RuleId\":\"r\",\"Name\":\"n\",\"ObservedUtc\":\"{DateTimeOffset.UtcNow.AddHours(-hours):O}\",\"ClientVersion\":\"3.1.7\",\"RuleVersion\":\"t1\"}}";
        // 140 entries: five 23 hours old and 135 one hour old.
        File.WriteAllText(file, "[" + string.Join(",", Enumerable.Range(0, 140).Select(index => Entry(index < 5 ? 23 : 1))) + "]");
        var queue = (System.Collections.IList)typeof(ProcessDetection).GetMethod("ReadQueue", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { file })!;
        // The old entries are dropped, leaving 135, and the list is cut to 128.
        Assert.Equal(128, queue.Count);
        Assert.All(queue.Cast<object>(), item => Assert.True(item.Get<DateTimeOffset>("ObservedUtc") > DateTimeOffset.UtcNow.AddHours(-22)));
        queue.Clear();
        // Saving an empty queue removes the file rather than writing an empty list.
        typeof(ProcessDetection).GetMethod("SaveQueue", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { file, queue });
        Assert.False(File.Exists(file));
    }
}
