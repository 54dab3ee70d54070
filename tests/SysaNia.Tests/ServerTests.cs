/*
 * Drives the launcher form on the UI thread through Harness to check the server side of the
 * launcher: live status labels fed by UDP query servers on loopback, the server catalog fetched
 * from a local web host and cached on disk, the rules for accepting a catalog, address validation,
 * the partner links file, presence posts and the raw query client. Private fields and methods of
 * LauncherForm are named as strings in Get and Call, so renaming them there breaks these tests.
 * Tests that change the shared catalog cache or the links file put them back in finally blocks, so
 * later tests see the same disk state.
 */
using System.Net;
using System.Net.Sockets;

namespace SysaNia.Tests;

public class ServerTests
{
    /// <summary>
    /// Route key in the "METHOD path" form that TestWeb.Map matches; the catalog test maps it a
    /// second time to switch the answer to a 500.
    /// </summary>
    private const string CatalogRoute = "GET /panel/api/public/launcher-servers";
    /// <summary>
    /// Same path the launcher caches its catalog at; the catalog test asserts the file exists after
    /// the form closes and deletes it in finally, so other tests start with no cached catalog.
    /// </summary>
    private static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FOX", "Launcher", "servers.json");

    /// <summary>
    /// Every address ends in ":28015", so replacing that text gives an address with no port, one of
    /// the cases the catalog rules must refuse; profile defaults to "main" and rank to 2.
    /// </summary>
    private static string Server(string name, int queryPort, string profile = "main", int rank = 2) =>
        $"{{\"id\":\"{name}\",\"name\":\"{name}\",\"address\":\"play.{name}.example:28015\",\"queryPort\":{queryPort},\"profile\":\"{profile}\",\"rank\":{rank}}}";

    /// <summary>
    /// The revision decides whether AcceptCatalog rebuilds the cards: a new revision rebuilds them,
    /// the same revision keeps the existing card objects.
    /// </summary>
    private static string Catalog(string revision, params string[] servers) => $"{{\"revision\":\"{revision}\",\"servers\":[{string.Join(",", servers)}]}}";

    /// <summary>
    /// Polls every 100 ms while pumping UI messages and gives up silently after the given seconds;
    /// callers assert the real value afterwards, so a timeout shows up as a failed assertion on
    /// that value.
    /// </summary>
    private static async Task Until(Func<bool> done, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < end;) await Harness.Pump(100);
    }

    /// <summary>
    /// The deck's direct children are the catalog cards in display order, which is what the order
    /// assertions index into.
    /// </summary>
    private static List<Control> DeckCards(LauncherForm form) => form.Get<Control>("managedServerDeck").Controls.Cast<Control>().ToList();

    [Fact]
    public void StatusesShowTheQueryAnswersAndRefreshAfterALanguageSwitch()
    {
        using var web = new TestWeb();
        // Bound to fixed port 28055, which the rustVibeServerStatus label is expected to query; it
        // has no using because it is disposed mid-test so the status turns into no answer.
        var partner = new TestQueryServer("RUSTVIBE", "Devblog 116", 4, 20, 28055);
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm().Closes();
            form.Show();
            var status = form.Get<Label>("rustVibeServerStatus");
            // The online text shows players and the player limit, here 4 and 20 from the query
            // server's reply.
            await Until(() => status.Text == "● В сети 4/20");
            Assert.Equal("● В сети 4/20", status.Text);
            // Server name and map are joined with a bullet in the accessible description.
            Assert.Equal("RUSTVIBE • Devblog 116", status.AccessibleDescription);
            partner.Dispose();
            // The language switch must refresh the status; with the partner gone, the next result
            // is the translated no-answer text, not the old 4/20.
            await form.Call("SelectLanguage", LauncherLanguage.English);
            string noAnswer = LauncherLocalization.Translate("● Нет ответа", LauncherLanguage.English);
            await Until(() => status.Text == noAnswer);
            Assert.Equal(noAnswer, status.Text);
            // Later tests assert Russian texts, so the language is set back before the form
            // closes.
            await form.Call("SelectLanguage", LauncherLanguage.Russian);
            form.Close();
        });
    }

    [Fact]
    public void TheAddressButtonCopiesTheAddressAndSaysSo()
    {
        Harness.Ui(() =>
        {
            using var form = new LauncherForm(preview: true);
            form.Show();
            // The preview form carries a card for play.foxrust.example:28035, found by its
            // accessible name; clicking must put the bare address on the clipboard and confirm it
            // in the footer.
            form.All().OfType<Button>().Single(button => button.AccessibleName == "Копировать адрес play.foxrust.example:28035").PerformClick();
            Assert.Equal("play.foxrust.example:28035", Clipboard.GetText());
            Assert.Equal("IP сервера play.foxrust.example:28035 скопирован в буфер обмена.", form.Get<Label>("footer").Text);
        });
    }

    [Fact]
    public void APublishedCatalogReplacesTheCardsWithLiveStatusesAndIsShownFromTheCacheAtTheNextStart()
    {
        using var web = new TestWeb();
        using var answering = new TestQueryServer("X5", "Barren", 9, 50);
        // A bound socket that never replies makes its server come out as no answer; port 0 lets
        // the OS pick a free port.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int silentPort = ((IPEndPoint)silent.Client.LocalEndPoint!).Port;
        // quiet has rank 3 and x5 rank 1, and the deck orders cards by rank ascending, so x5 is
        // cards[0] even though it is listed second.
        web.Map(CatalogRoute, Catalog("r1", Server("quiet", silentPort, "133", 3), Server("x5", answering.Port, "main", 1)));
        try
        {
            Harness.Ui(async () =>
            {
                using (var form = new LauncherForm().Closes())
                {
                    form.Show();
                    // The no-answer label appears only after the query to the silent port gives
                    // up, so the wait covers both the card count and that label.
                    await Until(() => DeckCards(form).Count == 2 && DeckCards(form)[1].All().Any(label => label.Text == "● Нет ответа"));
                    var cards = DeckCards(form);
                    Assert.Contains(cards[0].Controls.Cast<Control>(), label => label.Text == "● В сети 9/50");
                    Assert.Contains(cards[1].Controls.Cast<Control>(), label => label.Text == "● Нет ответа");
                    Assert.True(form.Get<Control>("managedServerDeck").Visible);
                    // While the catalog deck is visible, every panel in serverCards stays hidden.
                    Assert.All(form.Get<System.Collections.IList>("serverCards").Cast<object>(), card => Assert.False(card.Get<Panel>("Panel").Visible));
                    form.Get<Dictionary<string, Button>>("sectionButtons")["servers"].PerformClick();
                    Assert.True(form.Get<Control>("managedServerDeck").Visible);
                    form.Close();
                }
                Assert.True(File.Exists(Cache));
                // With the catalog route now failing, the next form can only show cards read from
                // the cache, and it must have them right after construction, before Show.
                web.Map(CatalogRoute, (_, _) => (500, ""));
                using var next = new LauncherForm().Closes();
                // Controls[1] is the card's name label; x5 then quiet follows rank 1 before rank
                // 3.
                Assert.Equal(new[] { "x5", "quiet" }, DeckCards(next).Select(card => card.Controls[1].Text));
                next.Show();
                next.Close();
            });
        }
        finally { File.Delete(Cache); }
    }

    [Fact]
    public void TheCatalogRulesRefuseABadCatalogKeepThePreviousAndRebuildOnlyForANewRevision()
    {
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm(preview: true);
            form.Show();
            // b has rank 1 and a keeps the default rank 2, so b comes first and only its
            // Controls[0] gets the TopRankGold color.
            string first = Catalog("r1", Server("a", 1), Server("b", 2, "116", 1));
            Assert.True((bool)(await form.Call("AcceptCatalog", first))!);
            var cards = DeckCards(form);
            Assert.Equal(new[] { "b", "a" }, cards.Select(card => card.Controls[1].Text));
            Assert.Equal(form.Get<Color>("TopRankGold"), cards[0].Controls[0].ForeColor);
            Assert.NotEqual(form.Get<Color>("TopRankGold"), cards[1].Controls[0].ForeColor);
            // Each refused catalog breaks one rule: 41 servers, profile "legacy", an empty
            // revision, rank 4, an address without a port. The refused JSON is passed as the
            // assertion message so a failing case names itself.
            foreach (string refused in new[]
            {
                Catalog("r2", Enumerable.Range(1, 41).Select(port => Server("s" + port, port)).ToArray()),
                Catalog("r2", Server("a", 1, "legacy")),
                Catalog("", Server("a", 1)),
                Catalog("r2", Server("a", 1, rank: 4)),
                Catalog("r2", Server("a", 1).Replace(":28015", "")),
            })
                Assert.False((bool)(await form.Call("AcceptCatalog", refused))!, refused);
            // Sending the already accepted r1 again returns false and leaves the same card
            // instances in the deck.
            Assert.False((bool)(await form.Call("AcceptCatalog", first))!);
            Assert.Equal(cards, DeckCards(form));
            // Same revision r1 with b moved to rank 2 is accepted, but the deck keeps the same
            // card objects, because cards are rebuilt only for a new revision.
            Assert.True((bool)(await form.Call("AcceptCatalog", Catalog("r1", Server("a", 1), Server("b", 2, "116", 2))))!);
            Assert.Equal(cards, DeckCards(form));
            // Revision r3 replaces the deck with one card, and every card from r1 is disposed.
            Assert.True((bool)(await form.Call("AcceptCatalog", Catalog("r3", Server("c", 3))))!);
            Assert.Equal("c", Assert.Single(DeckCards(form)).Controls[1].Text);
            Assert.All(cards, card => Assert.True(card.IsDisposed));
        });
    }

    /// <summary>
    /// IsServerAddress is private and static, so it is invoked through reflection; the cases cover
    /// ports 1 and 65535 at the edges, 0 and 65536 outside them, a missing port, a leading hyphen,
    /// an empty label, a trailing path and null.
    /// </summary>
    [Theory]
    [InlineData("play.foxrust.example:28015", true)]
    [InlineData("127.0.0.1:65535", true)]
    [InlineData("localhost:1", true)]
    [InlineData("play.foxrust.example:0", false)]
    [InlineData("play.foxrust.example:65536", false)]
    [InlineData("play.foxrust.example", false)]
    [InlineData("-play.example:28015", false)]
    [InlineData("play..example:28015", false)]
    [InlineData("play.example:28015/x", false)]
    [InlineData(null, false)]
    public void AServerAddressIsAHostAndAPortFrom1To65535(string? address, bool valid) =>
        Assert.Equal(valid, (bool)typeof(LauncherForm).GetMethod("IsServerAddress", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.Invoke(null, new object?[] { address })!);

    [Fact]
    public void ThePartnerInTheLinksFileGetsACardAndABrokenOrMissingFileGivesNoLinks()
    {
        // The shipped links file is read first so finally can write it back after the test
        // corrupts and deletes it.
        string links = Path.Combine(AppContext.BaseDirectory, "server-links.json"), shipped = File.ReadAllText(links);
        try
        {
            Harness.Ui(async () =>
            {
                using var form = new LauncherForm(preview: true);
                form.Show();
                // The servers section is shown without network, and the links file yields exactly
                // one partner card with a name label and an address label.
                form.ShowSectionPreview("servers");
                var partners = form.Get<Panel>("legacyPartnerCards");
                Assert.True(partners.Visible);
                var card = Assert.Single(partners.All().OfType<FlowLayoutPanel>().Single().Controls.Cast<Control>());
                Assert.Equal(new[] { "NORTHWIND 133", "play.northwind.example:28075" }, card.Controls.OfType<Label>().Select(label => label.Text));
                // Truncated JSON must give an empty list from ReadServerLinks rather than an
                // exception; a deleted file must give the same.
                File.WriteAllText(links, "[{\"id\":");
                Assert.Empty((System.Collections.IList)(await form.Call("ReadServerLinks"))!);
                File.Delete(links);
                Assert.Empty((System.Collections.IList)(await form.Call("ReadServerLinks"))!);
            });
        }
        finally { File.WriteAllText(links, shipped); }
    }

    [Fact]
    public void ThePresenceIdIsPostedAtTheStartAndOnTheTimer()
    {
        using var web = new TestWeb();
        web.Map("POST /panel/api/client/launcher-presence", "{}");
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm().Closes();
            // The expected record is the route followed by the body, which carries this form's
            // presenceId; one is posted when the form is shown.
            string post = "POST /panel/api/client/launcher-presence {\"sessionId\":\"" + form.Get<string>("presenceId") + "\"}";
            form.Show();
            await Until(() => web.Requests.Contains(post));
            // Shortening the timer makes the second, timer-driven post arrive within the wait.
            form.Get<System.Windows.Forms.Timer>("presenceTimer").Interval = 100;
            await Until(() => web.Requests.Count(request => request == post) >= 2);
            Assert.True(web.Requests.Count(request => request == post) >= 2);
            form.Close();
        });
    }

    [Fact]
    public void TheServerQueryAnswersTheChallengeAndGivesNullForSilenceOrABrokenReply()
    {
        using var server = new TestQueryServer("FOX RUST", "Procedural Map", 57, 150);
        Assert.Equal(new RustServerInfo("FOX RUST", "Procedural Map", 57, 150), RustServerQuery.QueryAsync("play.foxrust.example", server.Port).Result);
        // Two datagrams reach the server, because the client answers its challenge before
        // receiving the info.
        Assert.Equal(2, server.Queries);
        using var broken = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Answers the first datagram with a short reply that QueryAsync must turn into null rather
        // than an exception.
        _ = Task.Run(async () =>
        {
            var request = await broken.ReceiveAsync();
            await broken.SendAsync(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17, (byte)'F', 0 }, 8, request.RemoteEndPoint);
        });
        Assert.Null(RustServerQuery.QueryAsync("play.foxrust.example", ((IPEndPoint)broken.Client.LocalEndPoint!).Port).Result);
        // Once the server is disposed its port is silent, and the query must end in null.
        server.Dispose();
        Assert.Null(RustServerQuery.QueryAsync("play.foxrust.example", server.Port).Result);
    }
}
