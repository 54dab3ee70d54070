/*
 * Builds the launcher's news rows and Steam panel, and manages the game client folders and
 * launches. Telegram post text is cleaned and shown as clickable rows in newsItems. The Steam
 * panel shows the last-used SteamID64, read from Steam's loginusers.vdf file. Each client profile
 * ("main", "aim", "116", anything else as 133) maps to a folder field, a path file, an executable,
 * a label and a play button. SelectGameFolder saves a checked folder and then calls
 * UpdateGameFolderUi, which enables play only when the executable is present. LaunchGame and
 * DetectManuallyStartedGame both end in StartAntiCheatSession, one for a game it started and one
 * for a game already running.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SysaNia
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Turns HTML into plain text with line breaks. For "&lt;p&gt;Hi
        /// &lt;b&gt;there&lt;/b&gt;&lt;br/&gt;next&lt;/p&gt;", the first two replacements turn the
        /// br and the closing p into newlines and the third turns the other tags into spaces, which
        /// gives " Hi  there \nnext\n". The last two collapse the spaces and trim it, so the result
        /// is "Hi there\nnext".
        /// </summary>
        private static string CleanTelegramText(string html)
        {
            html = Regex.Replace(html, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, "</(?:p|div|li)\\s*>", "\n", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, "<[^>]+>", " ");
            // Entities are decoded only after tags are removed, so an encoded "&lt;b&gt;" stays as
            // visible text instead of being stripped as a tag.
            string text = WebUtility.HtmlDecode(html);
            // Newlines are left out of this class on purpose, so the line breaks made above
            // survive and only the spaces around them are removed on the next line.
            text = Regex.Replace(text, "[ \\t\\r\\f\\v]+", " ");
            return Regex.Replace(text, " *\\n *", "\n").Trim();
        }

        /// <summary>
        /// Adds one fixed-height row (29 px plus a 2 px bottom margin) to newsItems. Rows are
        /// appended, so the caller clears the panel beforehand if it wants a fresh list.
        /// </summary>
        private void AddTelegramPostRow(TelegramPost post)
        {
            var row = new Panel
            {
                Size = new Size(FeedWidth(newsItems), 29),
                Margin = new Padding(0, 0, 0, 2),
                BackColor = Surface
            };
            var date = new Label
            {
                Text = post.PublishedAt?.ToLocalTime().ToString("dd.MM HH:mm") ?? "FOX",
                Font = new Font(GuardFont, 8f, FontStyle.Bold),
                ForeColor = FoxOrange,
                Location = new Point(0, 0),
                Size = new Size(75, 28),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // All whitespace, including the newlines kept by CleanTelegramText, becomes single
            // spaces so the post fits on one line.
            string visibleText = Regex.Replace(post.Text, "\\s+", " ").Trim();
            // A text of 200 characters is cut to 135 characters, trailing spaces are trimmed and
            // an ellipsis is added, so the row shows at most 136 characters.
            if (visibleText.Length > 138) visibleText = visibleText.Substring(0, 135).TrimEnd() + "…";
            var link = new LinkLabel
            {
                Text = visibleText,
                Font = new Font(GuardFont, 8f),
                ForeColor = Color.White,
                LinkColor = Color.White,
                ActiveLinkColor = FoxOrange,
                VisitedLinkColor = Color.White,
                LinkBehavior = LinkBehavior.NeverUnderline,
                LinkArea = new LinkArea(0, visibleText.Length),
                Location = new Point(78, 0),
                Size = new Size(Math.Max(1, row.Width - 82), 28),
                AutoEllipsis = true,
                Cursor = Cursors.Hand
            };
            link.LinkClicked += (_, _) => OpenWebLink(post.Url);
            row.Controls.Add(date);
            row.Controls.Add(link);
            // Keeps the link 82 px narrower than the row (4 px less than its 78 px offset) when
            // the feed is resized; Math.Max stops the width from going to zero or below.
            row.SizeChanged += (_, _) => link.Width = Math.Max(1, row.Width - 82);
            newsItems.Controls.Add(row);
        }

        /// <summary>
        /// Replaces every news row with a single muted label, for example for an empty or failed
        /// feed.
        /// </summary>
        private void ShowNewsPlaceholder(string text)
        {
            newsItems.Controls.Clear();
            newsItems.Controls.Add(new Label
            {
                Text = text,
                Font = new Font(GuardFont, 8.5f),
                ForeColor = Muted,
                Location = Point.Empty,
                Size = new Size(680, 42),
                AutoEllipsis = true
            });
        }

        /// <summary>
        /// The process array is disposed right after counting, because only whether Steam is
        /// running matters. The account part works even when Steam is off, since it reads the file
        /// from disk.
        /// </summary>
        private void RefreshSteamDetails()
        {
            var steamProcesses = Process.GetProcessesByName("steam");
            bool running = steamProcesses.Length > 0;
            foreach (var process in steamProcesses) process.Dispose();
            steamState.Text = Tr(running ? "●  STEAM ONLINE" : "●  STEAM OFFLINE");
            steamState.ForeColor = running ? Color.FromArgb(103, 220, 151) : Color.FromArgb(255, 116, 112);

            var (mostRecentId, mostRecentName) = ReadMostRecentSteamAccount();
            displaySteamName = mostRecentName;
            // When no account is found, the text is not a 17-digit number, so CopySteamId refuses
            // to copy it.
            steamId.Text = mostRecentId ?? Tr("Не найден");
            steamId.ForeColor = mostRecentId == null ? Muted : Color.White;
            steamAccount.Text = string.IsNullOrWhiteSpace(mostRecentName) ? Tr("SteamID64 последнего выбранного аккаунта") : string.Format(Tr("Аккаунт: {0}  •  SteamID64"), mostRecentName);
        }

        /// <summary>
        /// Returns the account marked "MostRecent" "1", or else the first account block in the
        /// file. It returns (null, null) when Steam or the file is missing, when no block matches,
        /// or on any read or regex error. The name is null when the block has no PersonaName.
        /// </summary>
        private static (string Id, string Name) ReadMostRecentSteamAccount()
        {
            try
            {
                string steamPath = GetSteamPath();
                if (steamPath == null) return (null, null);
                string loginUsers = Path.Combine(steamPath, "config", "loginusers.vdf");
                if (!File.Exists(loginUsers)) return (null, null);

                // A block is a quoted 17-digit key followed by braces with no '}' inside, so each
                // match holds exactly one account's flat key/value list.
                MatchCollection matches = Regex.Matches(File.ReadAllText(loginUsers), "\\\"(?<id>\\d{17})\\\"\\s*\\{(?<body>[^}]*)\\}", RegexOptions.Singleline);
                Match fallback = null;
                foreach (Match match in matches)
                {
                    // Remembers the first block, so a file with no MostRecent flag still returns
                    // an account.
                    if (fallback == null) fallback = match;
                    string accountBody = match.Groups["body"].Value;
                    if (Regex.IsMatch(accountBody, "\\\"MostRecent\\\"\\s+\\\"1\\\"", RegexOptions.IgnoreCase))
                        return (match.Groups["id"].Value, ReadPersonaName(accountBody));
                }
                return fallback == null ? (null, null) : (fallback.Groups["id"].Value, ReadPersonaName(fallback.Groups["body"].Value));
            }
            catch
            {
                return (null, null);
            }
        }

        private static string ReadPersonaName(string body)
        {
            Match name = Regex.Match(body, "\\\"PersonaName\\\"\\s+\\\"(?<name>[^\\\"]*)\\\"", RegexOptions.IgnoreCase);
            return name.Success ? name.Groups["name"].Value : null;
        }

        /// <summary>
        /// All five candidates are worked out before any is tested: the registry key under the
        /// current user, the two machine keys, then the Steam folders under both Program Files
        /// variables. Each registry key is read through the overload that takes a key. The first
        /// candidate that holds config\loginusers.vdf wins; null means none of them has it.
        /// </summary>
        private static string GetSteamPath()
        {
            string[] candidates =
            {
                GetSteamPath(Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam")),
                GetSteamPath(Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Valve\\Steam")),
                GetSteamPath(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Valve\\Steam")),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)") == null ? null : Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)"), "Steam"),
                Environment.GetEnvironmentVariable("ProgramFiles") == null ? null : Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Steam")
            };
            return candidates.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(Path.Combine(path, "config", "loginusers.vdf")));
        }

        private void CopySteamId()
        {
            // Only a bare 17-digit SteamID64 is copied; the "not found" text or an empty label
            // shows a warning in the footer.
            if (!Regex.IsMatch(this.steamId.Text, "^\\d{17}$"))
            {
                this.footer.Text = Tr("SteamID64 пока не найден — запустите Steam и подождите несколько секунд.");
                this.footer.ForeColor = Color.FromArgb(255, 185, 104);
                return;
            }
            Clipboard.SetText(this.steamId.Text);
            this.footer.Text = Tr("SteamID64 скопирован в буфер обмена.");
            this.footer.ForeColor = Color.FromArgb(103, 220, 151);
        }

        /// <summary>
        /// The address is copied exactly as given, without any check.
        /// </summary>
        private void CopyServerAddress(string address)
        {
            Clipboard.SetText(address);
            footer.Text = string.Format(Tr("IP сервера {0} скопирован в буфер обмена."), address);
            footer.ForeColor = Color.FromArgb(103, 220, 151);
        }

        private void OpenTelegram()
        {
            OpenWebLink("https://t.me/example_news_channel");
        }

        /// <summary>
        /// Failures to start the shell (for example no registered handler) are shown in the footer
        /// and not thrown.
        /// </summary>
        private void OpenWebLink(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                footer.Text = "Не удалось открыть Telegram: " + ex.Message;
                footer.ForeColor = Color.FromArgb(255, 185, 104);
            }
        }

        /// <summary>
        /// Uses the Windows Script Host COM object late-bound through dynamic, so there is no
        /// compile-time reference to it. The shortcut points at the running executable and uses its
        /// first icon (",0").
        /// </summary>
        private void CreateDesktopShortcut()
        {
            object shell = null;
            object shortcut = null;
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host недоступен.");
                shell = Activator.CreateInstance(shellType) ?? throw new InvalidOperationException("Не удалось создать COM-объект ярлыка.");
                string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FOX GUARD.lnk");
                shortcut = ((dynamic)shell).CreateShortcut(shortcutPath);
                dynamic native = shortcut;
                native.TargetPath = Application.ExecutablePath;
                native.WorkingDirectory = AppContext.BaseDirectory;
                native.IconLocation = Application.ExecutablePath + ",0";
                native.Description = "Запуск FOX GUARD";
                native.Save();

                footer.Text = "Ярлык FOX GUARD создан на рабочем столе.";
                footer.ForeColor = Color.FromArgb(103, 220, 151);
            }
            catch (Exception ex)
            {
                footer.Text = "Не удалось создать ярлык: " + ex.Message;
                footer.ForeColor = Color.FromArgb(255, 185, 104);
            }
            finally
            {
                // Runs on success and failure alike. The shortcut is released before the shell
                // that created it, and each is released only if it was created.
                if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
                if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Returns the trimmed path stored in pathFile, but only when that folder contains
        /// executableName. A missing file, an I/O error or an invalid path all give null.
        /// </summary>
        private static string ReadClientDirectory(string pathFile, string executableName)
        {
            try
            {
                if (!File.Exists(pathFile)) return null;
                string path = File.ReadAllText(pathFile).Trim();
                return File.Exists(Path.Combine(path, executableName)) ? path : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every profile other than "main", "aim" and "116" is treated as the 133 client, here and
        /// in the lookups below.
        /// </summary>
        private string GetClientDirectory(string profile)
        {
            if (profile == "main") return mainClientDirectory;
            if (profile == "aim") return aimClientDirectory;
            return profile == "116" ? devblog116ClientDirectory : devblog133ClientDirectory;
        }

        private string GetClientPathFile(string profile)
        {
            if (profile == "main") return MainClientPathFile;
            if (profile == "aim") return AimClientPathFile;
            return profile == "116" ? Devblog116PathFile : Devblog133PathFile;
        }

        private string GetClientDisplayName(string profile)
        {
            if (profile == "main") return "FOX RUST MAIN";
            if (profile == "aim") return "FOX #2 AIM Training";
            return profile == "116" ? "FOX RUST 116 Devblog" : "FOX RUST 133 Devblog";
        }

        /// <summary>
        /// Only "133" uses the DirectX11 executable and only "116" uses the stored per-folder name;
        /// "main", "aim" and any other profile use RustClient.exe.
        /// </summary>
        private string GetClientExecutableName(string profile)
        {
            if (profile == "133") return "Rust DirectX11.exe";
            if (profile == "116") return devblog116ExecutableName;
            return "RustClient.exe";
        }

        private Label GetClientFolderLabel(string profile)
        {
            if (profile == "main") return mainClientFolderLabel;
            if (profile == "aim") return aimClientFolderLabel;
            return profile == "116" ? devblog116FolderLabel : devblog133FolderLabel;
        }

        private Button GetClientPlayButton(string profile)
        {
            if (profile == "main") return mainPlayButton;
            if (profile == "aim") return aimPlayButton;
            return profile == "116" ? devblog116PlayButton : devblog133PlayButton;
        }

        private void SelectGameFolder(string profile)
        {
            string current = GetClientDirectory(profile);
            // The 116 profile accepts either executable, so the prompt names both.
            string requiredFile = profile == "116" ? "RustClient.exe или Rust DirectX11.exe" : GetClientExecutableName(profile);
            using (var dialog = new FolderBrowserDialog
            {
                Description = string.Format(Tr("Выберите папку игры для {0} (файл: {1})"), GetClientDisplayName(profile), requiredFile),
                ShowNewFolderButton = false,
                SelectedPath = Directory.Exists(current) ? current : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                string selectedExecutable = GetClientExecutableName(profile);
                if (profile == "116")
                {
                    // RustClient.exe wins when both exist. When neither exists the name is empty,
                    // so Path.Combine returns the folder itself, File.Exists is false for a
                    // folder, and the warning below is shown.
                    selectedExecutable = File.Exists(Path.Combine(dialog.SelectedPath, "RustClient.exe"))
                        ? "RustClient.exe"
                        : File.Exists(Path.Combine(dialog.SelectedPath, "Rust DirectX11.exe")) ? "Rust DirectX11.exe" : "";
                }
                if (!File.Exists(Path.Combine(dialog.SelectedPath, selectedExecutable)))
                {
                    MessageBox.Show(string.Format(Tr("В выбранной папке не найден файл {0}. Выбери корневую папку игры."), requiredFile), GetClientDisplayName(profile), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string selectedPath = Path.GetFullPath(dialog.SelectedPath);
                if (profile == "main") mainClientDirectory = selectedPath;
                else if (profile == "aim") aimClientDirectory = selectedPath;
                else if (profile == "116")
                {
                    devblog116ClientDirectory = selectedPath;
                    devblog116ExecutableName = selectedExecutable;
                    // For 116, the chosen executable name is saved as well, so a later start can
                    // find the same file.
                    File.WriteAllText(Devblog116ExeFile, selectedExecutable);
                }
                else devblog133ClientDirectory = selectedPath;

                string pathFile = GetClientPathFile(profile);
                // Creates the settings folder if needed before writing, so the first save does not
                // fail for a missing directory.
                Directory.CreateDirectory(Path.GetDirectoryName(pathFile));
                File.WriteAllText(pathFile, selectedPath);
                UpdateGameFolderUi(profile);
                footer.Text = string.Format(Tr("Папка игры для {0} сохранена."), GetClientDisplayName(profile));
                footer.ForeColor = Color.FromArgb(103, 220, 151);
            }
        }

        /// <summary>
        /// A folder counts as ready only when the profile's executable exists in it. The label
        /// shows the folder's last name, the Tag holds the full path or null, and the play button
        /// follows the same state.
        /// </summary>
        private void UpdateGameFolderUi(string profile)
        {
            string directory = GetClientDirectory(profile);
            bool ready = !string.IsNullOrWhiteSpace(directory) && File.Exists(Path.Combine(directory, GetClientExecutableName(profile)));
            var label = GetClientFolderLabel(profile);
            // Trailing separators are trimmed first, so "C:\Games\Rust\" shows "Rust" and not an
            // empty name.
            label.Text = ready ? string.Format(Tr("Игра: {0}"), Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))) : Tr("Нужна папка");
            label.ForeColor = ready ? Color.FromArgb(103, 220, 151) : Color.FromArgb(255, 185, 104);
            label.Tag = ready ? directory : null;
            GetClientPlayButton(profile).Enabled = ready;

            // The 116 folder state is also shown on a second label, rustVibeFolderLabel.
            if (profile == "116")
            {
                rustVibeFolderLabel.Text = label.Text;
                rustVibeFolderLabel.ForeColor = label.ForeColor;
                rustVibeFolderLabel.Tag = label.Tag;
            }
        }

        /// <summary>
        /// With no clientDirectory, the launcher uses the clientPath field and ignores
        /// executableName for the path. Because the method is async void, every failure after the
        /// file check is caught here, closes the overlay and is reported to the user.
        /// </summary>
        private async void LaunchGame(string address, string serverName, string clientDirectory = null, string executableName = "RustClient.exe")
        {
            string gamePath = clientDirectory == null ? clientPath : Path.Combine(clientDirectory, executableName);
            if (!File.Exists(gamePath))
            {
                string message = clientDirectory == null
                    ? "В папке лаунчера не найден RustClient.exe.\n\nПоложите SysaNia.exe рядом с RustClient.exe."
                    : "В выбранной папке не найден " + executableName + ".\n\nВыберите корневую папку нужного клиента.";
                MessageBox.Show(message, "FOX GUARD — клиент не найден", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // When the pre-launch check returns false, nothing has started yet, so the method
                // returns without showing the overlay.
                if (!await CheckBeforeLaunchAsync(address)) return;

                ShowStartupOverlay(gamePath);
                // The returned time is passed to WaitForProcessAsync below, which also gets the
                // executable path and a 20-second timeout.
                DateTime launchRequestedAt = UnelevatedProcessLauncher.Start(BuildGameStartInfo(gamePath, address));
                footer.Text = Tr("Запускаем игру через оболочку Windows…");
                footer.ForeColor = Color.FromArgb(103, 220, 151);

                // When the DirectX11 executable was started, RustClient.exe in the same folder is
                // watched instead if it exists; otherwise the started file itself is watched.
                string monitoredPath = string.Equals(executableName, "Rust DirectX11.exe", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(Path.GetDirectoryName(gamePath), "RustClient.exe")
                    : gamePath;
                if (!File.Exists(monitoredPath)) monitoredPath = gamePath;
                Process started = await UnelevatedProcessLauncher.WaitForProcessAsync(monitoredPath, launchRequestedAt, TimeSpan.FromSeconds(20));
                // This throw is caught by the general handler below, which closes the overlay and
                // shows a message box with the error.
                if (started == null) throw new InvalidOperationException("Процесс игры не появился после передачи запуска оболочке Windows.");
                StartAntiCheatSession(started, false, address);

                if (startupOverlay != null)
                {
                    startupOverlayTimer = new System.Windows.Forms.Timer { Interval = 250 };
                    // Every 250 ms the overlay is closed once the ready marker file exists, the
                    // game process is gone or null, or two minutes have passed since
                    // startupOverlayStarted.
                    startupOverlayTimer.Tick += delegate
                    {
                        bool bootstrapReady = startupReadyMarker != null && File.Exists(startupReadyMarker);
                        bool gameExited = rustProcess == null || rustProcess.HasExited;
                        bool timedOut = DateTime.UtcNow - startupOverlayStarted > TimeSpan.FromMinutes(2);
                        if (bootstrapReady || gameExited || timedOut) CloseStartupOverlay();
                    };
                    startupOverlayTimer.Start();
                }
                footer.Text = $"Подключаемся к {serverName} • {address}…";
                footer.ForeColor = Color.FromArgb(103, 220, 151);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                CloseStartupOverlay();
                footer.Text = "Запуск отменён в окне контроля учётных записей Windows.";
                footer.ForeColor = Color.FromArgb(255, 185, 104);
            }
            catch (Exception ex)
            {
                CloseStartupOverlay();
                Exception baseException = ex.GetBaseException();
                // GetBaseException unwraps nested exceptions, and the HResult is shown as eight
                // hex digits, such as 0x80004005.
                MessageBox.Show($"Не удалось запустить {executableName}:\n{baseException.Message}\n\nКод: 0x{baseException.HResult:X8}", "FOX RUST", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Skips the scan when the form is disposed or the tracked session process is still alive,
        /// so a running session is not replaced.
        /// </summary>
        private void DetectManuallyStartedGame()
        {
            if (IsDisposed || (antiCheatSessionPid.HasValue && IsProcessAlive(antiCheatSessionPid.Value))) return;

            // Folders are made absolute, stripped of trailing separators and de-duplicated without
            // regard to case, so two profiles that share a folder are scanned only once.
            var knownClients = new[] { mainClientDirectory, aimClientDirectory, devblog133ClientDirectory, devblog116ClientDirectory }
                .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                .Select(path => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (string directory in knownClients)
            {
                foreach (string executableName in new[] { "RustClient.exe", "Rust DirectX11.exe" })
                {
                    string expectedPath = Path.Combine(directory, executableName);
                    // Process names carry no extension, so each executable name is searched
                    // without ".exe".
                    Process[] running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executableName));
                    foreach (Process process in running)
                    {
                        try
                        {
                            // When MainModule is null the path is empty, and Path.GetFullPath then
                            // throws, which the catch below treats as no match.
                            string actualPath = process.MainModule?.FileName ?? string.Empty;
                            if (string.Equals(Path.GetFullPath(actualPath), expectedPath, StringComparison.OrdinalIgnoreCase))
                            {
                                // The first matching process wins. It is passed with true and no
                                // address, unlike a launcher-started game, which passes false and
                                // the server address. The other processes of this name are released.
                                foreach (Process other in running) if (other != process) other.Dispose();
                                StartAntiCheatSession(process, true, null);
                                return;
                            }
                        }
                        catch
                        {
                            // Игра могла закрыться во время проверки; просто ищем следующий клиент.
                        }
                        // Each process that does not match, or that failed the check, is disposed
                        // here before the next one is checked.
                        process.Dispose();
                    }
                }
            }
        }
    }
}
