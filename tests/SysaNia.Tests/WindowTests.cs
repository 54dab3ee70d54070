/*
 * Tests the launcher window: building and disposing it, sidebar navigation, language switching and
 * its persistence, the command-line preview switches, proportional resizing, and text translation.
 * Most tests create the form on the UI thread through Harness and inspect private fields by name,
 * and the switches are run through the assembly's entry point.
 */
using System.Reflection;

namespace SysaNia.Tests;

public class WindowTests
{
    /// <summary>
    /// Calls the program's entry point by reflection with the given arguments and returns its exit
    /// code, so a test needs no separate process.
    /// </summary>
    private static int RunProgram(params string[] args) =>
        (int)typeof(LauncherForm).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;

    [Fact]
    public void StartBuildsTheWindowAndClosingDisposesIt()
    {
        Harness.Ui(async () =>
        {
            // No using here: closing a shown form must dispose it, which the final assertion
            // checks.
            var form = new LauncherForm().Closes();
            form.Show();
            await Harness.Pump();
            var texts = form.All().Select(control => control.Text).ToList();
            Assert.Contains("FOX GUARD", texts);
            Assert.Contains("Главная", texts);
            Assert.Contains("FOX RUST • MAIN", texts);
            Assert.Contains("АКТУАЛЬНАЯ ИНФОРМАЦИЯ", texts);
            Assert.Equal(5, form.Get<System.Collections.IList>("serverCards").Count);
            Assert.True(form.Get<Label>("steamState").Visible);
            // The desktop shortcut needs Windows COM: here it ends in its footer message.
            await form.Call("CreateDesktopShortcut");
            Assert.StartsWith("Не удалось создать ярлык", form.Get<Label>("footer").Text);
            form.Close();
            Assert.True(form.IsDisposed);
        });
    }

    [Fact]
    public void EachSidebarButtonShowsItsSectionAndHighlightsIt()
    {
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm(preview: true);
            form.Show();
            var buttons = form.Get<Dictionary<string, Button>>("sectionButtons");
            var sections = form.Get<Dictionary<string, Control[]>>("sectionContent");
            Assert.Equal(new[] { "home", "servers", "security", "account", "news", "settings", "privacy", "support" }, buttons.Keys);
            // Clicking in reverse order starts from a section other than the current one, so each
            // click really changes the active section.
            foreach (var pair in buttons.Reverse())
            {
                var (key, button) = (pair.Key, pair.Value);
                button.PerformClick();
                await Harness.Pump(50);
                Assert.Equal(key, form.Get<string>("activeSection"));
                // managedServerDeck is left out of the visibility check, so the other controls of
                // each section must be visible.
                Assert.All(sections[key].Except(new[] { form.Get<Control>("managedServerDeck") }), control => Assert.True(control.Visible, key));
                Assert.Equal(Color.FromArgb(74, 40, 29), button.BackColor);
                Assert.All(buttons.Where(other => other.Key != key), other => Assert.Equal(form.Get<Color>("Surface"), other.Value.BackColor));
            }
            form.Get<Button>("supportHeaderButton").PerformClick();
            Assert.Equal("support", form.Get<string>("activeSection"));
        });
    }

    [Fact]
    public void FlagButtonsRetranslateAndTheChoiceOpensTheNextStart()
    {
        Harness.Ui(async () =>
        {
            using (var form = new LauncherForm(preview: true))
            {
                form.Show();
                var flags = form.Get<System.Collections.IList>("languageButtons").Cast<Control>().ToList();
                Assert.Equal(4, flags.Count);
                await form.Call("SelectLanguage", LauncherLanguage.English);
                Assert.Contains("Game servers", form.All().Select(control => control.Text));
                Assert.Equal("● ANTICHEAT: WAITING FOR GAME", form.Get<Label>("antiCheatStatus").Text);
                // Index 3 is the flag for English, the language just chosen, and index 0 must no
                // longer be marked.
                Assert.True(flags[3].Get<bool>("Selected"));
                Assert.False(flags[0].Get<bool>("Selected"));
            }
            // The choice is saved, so Load returns English after the form is disposed.
            Assert.Equal(LauncherLanguage.English, LauncherLocalization.Load());
            // The static current language is set from the saved value by hand, so the next form is
            // built in English the way a new start would build it.
            typeof(LauncherForm).GetProperty("CurrentLanguage", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, LauncherLocalization.Load());
            using (var next = new LauncherForm(preview: true))
            {
                Assert.Contains("Game servers", next.All().Select(control => control.Text));
                await next.Call("SelectLanguage", LauncherLanguage.Russian);
                Assert.Contains("Игровые серверы", next.All().Select(control => control.Text));
            }
        });
    }

    [Fact]
    public void PreviewSwitchesVerifyTheDesignAndWritePictures()
    {
        string section = Path.Combine(Harness.Home, "servers.png"), consent = Path.Combine(Harness.Home, "consent.png");
        Harness.Ui(() =>
        {
            Assert.Equal(0, RunProgram("--verify-design"));
            Assert.Equal(0, RunProgram("--preview", "servers", section));
            Assert.Equal(0, RunProgram("--consent-preview", consent));
            // Without an output path the preview switch fails with exit code 1.
            Assert.Equal(1, RunProgram("--preview", "servers"));
        });
        using (var picture = Image.FromFile(section)) Assert.True(picture.Width > 1000);
        using (var picture = Image.FromFile(consent)) Assert.Equal(628, picture.Width);
    }

    [Fact]
    public void ResizingRescalesTheLayoutFromItsBaseline()
    {
        Harness.Ui(async () =>
        {
            using var form = new LauncherForm(preview: true);
            form.Show();
            var hero = form.Get<Control>("navHero");
            form.ClientSize = new Size(1372, 680);
            await Harness.Pump(50);
            // Going from 1372×680 to 1715×850 is a factor of 1.25, so 212, 72, 764, 104 become
            // 265, 90, 955, 130; returning to the smaller size must give the first bounds back
            // exactly, with no rounding drift.
            Assert.Equal(new Rectangle(212, 72, 764, 104), hero.Bounds);
            form.ClientSize = new Size(1715, 850);
            await Harness.Pump(50);
            Assert.Equal(new Rectangle(265, 90, 955, 130), hero.Bounds);
            form.ClientSize = new Size(1372, 680);
            await Harness.Pump(50);
            Assert.Equal(new Rectangle(212, 72, 764, 104), hero.Bounds);
        });
    }

    [Fact]
    public void TranslateFillsTemplatesAndMapsAnyLanguageBackToRussian()
    {
        // The number 12/50 is carried into the translated template, and the reverse call shows a
        // translated text can be turned back into Russian.
        Assert.Equal("● Online 12/50", LauncherLocalization.Translate("● В сети 12/50", LauncherLanguage.English));
        Assert.Equal("● В сети 12/50", LauncherLocalization.Translate("● Online 12/50", LauncherLanguage.Russian));
        Assert.Equal("Гра: Rust", LauncherLocalization.Translate("Game: Rust", LauncherLanguage.Ukrainian));
        Assert.Equal("Галоўная", LauncherLocalization.Translate("Home", LauncherLanguage.Belarusian));
        // A text in any supported language can be turned back into Russian.
        Assert.Equal("Главная", LauncherLocalization.Translate("Головна", LauncherLanguage.Russian));
        // Text with no translation, such as a server address, comes back unchanged.
        Assert.Equal("play.foxrust.example:28015", LauncherLocalization.Translate("play.foxrust.example:28015", LauncherLanguage.English));
    }
}
