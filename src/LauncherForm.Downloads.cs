/*
 * Checks a JSON manifest for a newer launcher build, downloads and verifies it, and hands
 * installation to a generated PowerShell script that swaps the executable after this process
 * exits. A separate checker executable is fetched the same way, and recent posts are read from a
 * Telegram channel preview page. The shared flags updateCheckInProgress and fileDownloadInProgress
 * keep a check and a download from overlapping, and they decide which buttons are enabled. Each
 * download streams into a uniquely named staging file, is capped at the manifest size and compared
 * with it, then checked against the manifest SHA-256 before anything is moved or started. Failures
 * are caught and reported in the UI rather than rethrown, and a leftover staging file is deleted.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace SysaNia;

internal sealed partial class LauncherForm : Form
{
    /// <summary>
    /// Reads the launcher manifest, validates it and compares its version with
    /// LocalLauncherVersion. availableUpdate is set to the release when it is newer, and to null
    /// when the installed version is current or on any failure. showNoUpdate decides only whether
    /// footer text is written for the checking, up-to-date and failed outcomes; the
    /// update-available footer is written either way.
    /// </summary>
    private async Task CheckLauncherUpdatesAsync(bool showNoUpdate)
    {
        // Returning here keeps a second click from starting a parallel request while a check or
        // download runs, and stops work on a disposed form.
        if (updateCheckInProgress || fileDownloadInProgress || IsDisposed) return;
        // Set before the first await. The finally block clears it on every path, including the
        // early return when the version is current.
        updateCheckInProgress = true;
        guardVersion.Enabled = false;
        launcherUpdateButton.Enabled = false;
        launcherUpdateButton.Text = Tr("ПРОВЕРКА…");
        SetVersionBanner("Проверяем версию…", Color.White, SurfaceRaised);
        updateCaption.Text = string.Format(Tr("Установлена: v{0}\nПроверяем обновления…"), LocalVersionText);
        AppendUpdateLog("Проверяем версию…");
        if (showNoUpdate)
        {
            footer.Text = Tr("Проверяем обновления лаунчера…");
            footer.ForeColor = Muted;
        }
        // GetAsync without ResponseHeadersRead buffers the whole body, so the 20-second limit
        // covers the full manifest transfer; parsing afterwards reads from memory.
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
            using HttpResponseMessage response = await UpdateClient.GetAsync(LauncherManifestUrl, timeout.Token);
            response.EnsureSuccessStatusCode();
            using Stream stream = await response.Content.ReadAsStreamAsync();
            using JsonDocument document = await JsonDocument.ParseAsync(stream);
            // A missing property makes GetProperty throw, and a wrong JSON type makes GetString or
            // GetInt64 throw; both land in the catch below like an invalid manifest. A JSON null
            // string then fails the TryParse or IsNullOrWhiteSpace test.
            string launcherVersion = document.RootElement.GetProperty("version").GetString()!;
            string sha256 = document.RootElement.GetProperty("sha256").GetString()!;
            long size = document.RootElement.GetProperty("sizeBytes").GetInt64();
            // The version must parse, the hash must be exactly 64 hex characters (32 bytes, the
            // SHA-256 length), and the size must be from 1 byte to 500 MiB (524,288,000 bytes).
            if (!Version.TryParse(launcherVersion, out Version? latestVersion) ||
                string.IsNullOrWhiteSpace(sha256) ||
                !Regex.IsMatch(sha256, "^[A-Fa-f0-9]{64}$") ||
                size is < 1 or > 500 * 1024 * 1024)
            {
                throw new InvalidDataException("Файл latest.json заполнен неверно.");
            }
            // A two-part version such as "1.3" is read as 1.3.0, so it can be shown with three parts.
            if (latestVersion.Build < 0) latestVersion = new Version(latestVersion.Major, latestVersion.Minor, 0);

            // Version treats a missing build part as lower than 0, so without the step above a
            // manifest "1.3" would rank below a local 1.3.0 and would never count as equal to it.
            if (latestVersion <= LocalLauncherVersion)
            {
                availableUpdate = null;
                launcherUpdateButton.Text = Tr("АКТУАЛЬНАЯ ВЕРСИЯ");
                ShowVersionPreview(false);
                updateCaption.Text = string.Format(Tr("Установлена: v{0}\nУ вас актуальная версия"), LocalVersionText);
                AppendUpdateLog("Установлена v" + LocalVersionText + "; обновлений нет", Color.FromArgb(103, 220, 151));
                if (showNoUpdate)
                {
                    footer.Text = Tr("Установлена последняя версия лаунчера.");
                    footer.ForeColor = Color.FromArgb(103, 220, 151);
                }
                return;
            }
            // The hash is stored upper-case, which matches the hex that BitConverter.ToString
            // produces in the install script; Convert.FromHexString accepts either case.
            availableUpdate = new LauncherRelease(latestVersion, sha256.ToUpperInvariant(), size);
            launcherUpdateButton.Text = Tr("СКАЧАТЬ ОБНОВЛЕНИЕ");
            SetVersionBanner("↓ " + Tr("СКАЧАТЬ ОБНОВЛЕНИЕ") + " · v" + latestVersion.ToString(3), Color.White, FoxOrange);
            updateCaption.Text = string.Format(Tr("Установлена: v{0}\nНужно обновить до v{1}"), LocalVersionText, latestVersion.ToString(3));
            AppendUpdateLog("Доступно обновление " + latestVersion, Color.FromArgb(255, 185, 104));
            footer.Text = $"Доступно обновление лаунчера {latestVersion}. Нажмите «Скачать обновление».";
            footer.ForeColor = Color.FromArgb(255, 185, 104);
            // promptedUpdate holds the last version offered, so repeated checks for the same
            // release do not prompt again. No is the default button.
            if (promptedUpdate != latestVersion && !IsDisposed)
            {
                promptedUpdate = latestVersion;
                if (MessageBox.Show(
                    this,
                    "Доступен FOX GUARD " + latestVersion.ToString(3) + ".\nСкачать и установить обновление?",
                    "Обновление FOX GUARD",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    // Passing confirmed as true skips the second question. updateCheckInProgress
                    // stays true for the whole download, because this method's finally block runs
                    // only after this await returns.
                    await DownloadAndInstallUpdateAsync(availableUpdate, true);
                }
            }
        }
        catch (Exception exception)
        {
            // Network errors, the timeout's cancellation, bad JSON and invalid fields all end here
            // and clear availableUpdate, so an unverified release is never offered.
            availableUpdate = null;
            launcherUpdateButton.Text = Tr("ПОВТОРИТЬ ПРОВЕРКУ");
            SetVersionBanner("ПОВТОРИТЬ ПРОВЕРКУ", Color.White, SurfaceRaised);
            updateCaption.Text = string.Format(Tr("Установлена: v{0}\nНе удалось проверить обновления"), LocalVersionText);
            AppendUpdateLog("ОШИБКА проверки: " + exception.Message, Color.FromArgb(255, 116, 112));
            if (showNoUpdate)
            {
                footer.Text = "Не удалось проверить обновление: " + exception.Message;
                footer.ForeColor = Color.FromArgb(255, 185, 104);
            }
        }
        finally
        {
            updateCheckInProgress = false;
            if (!IsDisposed)
            {
                // After the installer has started, fileDownloadInProgress stays true, so both
                // controls stay disabled while the application exits.
                launcherUpdateButton.Enabled = !fileDownloadInProgress;
                guardVersion.Enabled = !fileDownloadInProgress;
            }
        }
    }

    /// <summary>
    /// Streams the release into a temp staging file, checks its size and SHA-256, writes and starts
    /// the install script, then exits so the script can replace the running executable. It does not
    /// test updateCheckInProgress because the check itself calls it. On success
    /// fileDownloadInProgress is never cleared.
    /// </summary>
    private async Task DownloadAndInstallUpdateAsync(LauncherRelease release, bool confirmed = false)
    {
        // Without confirmed the user is asked first. A No returns before any flag or control is
        // changed.
        if (fileDownloadInProgress ||
            (!confirmed && MessageBox.Show(
                this,
                "Скачать и установить FOX GUARD " + release.Version.ToString(3) + "?\n\n" +
                "После загрузки лаунчер перезапустится.",
                "Обновление FOX GUARD",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information) != DialogResult.Yes)) return;

        fileDownloadInProgress = true;
        guardVersion.Enabled = false;
        launcherUpdateButton.Enabled = false;
        downloadCheckerButton.Enabled = false;
        // A GUID name together with FileMode.CreateNew below means an existing file is never
        // overwritten; CreateNew throws an IOException if the name already exists.
        string stagePath = Path.Combine(Path.GetTempPath(), "SysaNia_" + Guid.NewGuid().ToString("N") + ".download");
        try
        {
            AppendUpdateLog($"Начинаем загрузку {release.Version}", Color.FromArgb(255, 185, 104));
            footer.Text = Tr("Скачиваем обновление лаунчера…");
            footer.ForeColor = Muted;
            updateProgress.Value = 0;
            updateProgress.Visible = true;
            SetVersionBanner("Скачивание… 0%", Color.White, Color.FromArgb(103, 72, 203));

            using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(30));
            using HttpResponseMessage response = await UpdateClient.GetAsync(LauncherDownloadUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token);
            // FileShare.None keeps other processes from opening the staging file while it is
            // written. The block closes the stream before the length check and the hash read it
            // back.
            using (FileStream output = new(stagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true))
            {
                byte[] buffer = new byte[256 * 1024];
                long received = 0;
                // Starting at -10 makes the first chunk log its percent. Example: percents 0, 3,
                // 10, 17, 20 are logged at 0, 10 and 20.
                int lastLoggedPercent = -10;
                int read;
                while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    received += read;
                    // The cap is tested before writing, so no more than SizeBytes bytes reach
                    // disk, and a server that sends extra data aborts the update.
                    if (received > release.SizeBytes) throw new InvalidDataException("Размер файла превышает манифест.");
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                    // Multiplying by 100 in long arithmetic before dividing avoids truncation to
                    // 0. Example: 52,428,800 of 104,857,600 bytes gives 50. Because received never
                    // exceeds SizeBytes, the result stays within 0 to 100.
                    int percent = (int)(received * 100 / release.SizeBytes);
                    // Updating only when the whole percent changes limits UI updates to about 101
                    // per download instead of one per 256 KB chunk.
                    if (percent != updateProgress.Value)
                    {
                        updateProgress.Value = percent;
                        updateCaption.Text = string.Format(Tr("Скачивание: {0}%"), percent);
                        SetVersionBanner(updateCaption.Text, Color.White, Color.FromArgb(103, 72, 203));
                    }
                    if (percent >= lastLoggedPercent + 10 || percent == 100)
                    {
                        AppendUpdateLog("Загрузка: " + percent + "%");
                        lastLoggedPercent = percent;
                    }
                }
            }
            // Catches a body that ended early, which the cap in the loop cannot detect.
            if (new FileInfo(stagePath).Length != release.SizeBytes) throw new InvalidDataException("Размер загруженного файла не совпадает с манифестом.");
            using (FileStream verifyStream = File.OpenRead(stagePath))
            {
                updateCaption.Text = Tr("Проверка SHA-256…");
                SetVersionBanner(updateCaption.Text, Color.White, Color.FromArgb(103, 72, 203));
                AppendUpdateLog("Проверяем SHA-256…");
                // The same 30-minute token also bounds the hashing.
                byte[] actualHash = await SHA256.HashDataAsync(verifyStream, timeout.Token);
                // FixedTimeEquals returns false when the lengths differ; here both arrays are 32
                // bytes because the manifest hash was validated.
                if (!CryptographicOperations.FixedTimeEquals(actualHash, Convert.FromHexString(release.Sha256)))
                {
                    throw new InvalidDataException("Проверка SHA-256 не пройдена. Обновление отменено.");
                }
            }
            AppendUpdateLog("Размер и SHA-256 совпали", Color.FromArgb(103, 220, 151));
            // The script gets its own unique temp name, and on success it deletes itself through
            // $PSCommandPath.
            string scriptPath = Path.Combine(Path.GetTempPath(), "SysaNia_Update_" + Guid.NewGuid().ToString("N") + ".ps1");
            Directory.CreateDirectory(Path.GetDirectoryName(UpdateResultPath)!);
            // An old result file is removed first, so the file the script writes reports only this
            // run. A failed delete is ignored.
            try { File.Delete(UpdateResultPath); } catch { }
            // Saved with a byte order mark, so Windows PowerShell reads the script as UTF-8 and a
            // path with non-ASCII letters, such as a Cyrillic user name, stays intact.
            await File.WriteAllTextAsync(scriptPath, BuildUpdateScript(Environment.ProcessId, stagePath, Application.ExecutablePath, release.Sha256, UpdateResultPath, release.Version.ToString()), new UTF8Encoding(true));
            using Process startedUpdater = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File " + QuoteArgument(scriptPath),
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            }) ?? throw new InvalidOperationException("Не удалось запустить установщик обновления.");
            AppendUpdateLog("Файл проверен. Перезапускаем для установки…", Color.FromArgb(255, 185, 104));
            footer.Text = Tr("Обновление проверено. Перезапускаем лаунчер…");
            // Exiting lets this process end. The script waits up to 120 seconds for that before it
            // replaces the executable.
            Application.Exit();
        }
        catch (Exception exception)
        {
            // Deleting the staging file is attempted on any failure, and an error during the
            // delete is swallowed so the message below is still shown.
            try { if (File.Exists(stagePath)) File.Delete(stagePath); } catch { }
            AppendUpdateLog("ОШИБКА обновления: " + exception.Message, Color.FromArgb(255, 116, 112));
            footer.Text = "Не удалось установить обновление: " + exception.Message;
            footer.ForeColor = Color.FromArgb(255, 116, 112);
            updateCaption.Text = Tr("Обновление не установлено");
            SetVersionBanner("↓ " + Tr("СКАЧАТЬ ОБНОВЛЕНИЕ"), Color.White, FoxOrange);
            updateProgress.Visible = false;
            // Only this path clears the flag and re-enables the controls, so a later retry is
            // possible.
            fileDownloadInProgress = false;
            launcherUpdateButton.Enabled = true;
            guardVersion.Enabled = true;
            downloadCheckerButton.Enabled = true;
        }
    }

    /// <summary>
    /// Reads the checker manifest under the same validation rules, asks for confirmation, downloads
    /// into a staging file in the user's Downloads subfolder, verifies it, and moves it to a fixed
    /// name. The confirmation comes after the manifest so the version can be shown. One 20-minute
    /// token covers the manifest, the download and the hashing.
    /// </summary>
    private async Task DownloadCheckerAsync()
    {
        // Refuses while either a launcher check or any download is running.
        if (fileDownloadInProgress || updateCheckInProgress || IsDisposed) return;
        fileDownloadInProgress = true;
        downloadCheckerButton.Enabled = false;
        launcherUpdateButton.Enabled = false;
        string downloadDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads",
            "FOX Rust Checker");
        // Staging in the same folder as the destination keeps the final File.Move a rename within
        // one volume.
        string stagePath = Path.Combine(downloadDirectory, "DorneRenChecker_" + Guid.NewGuid().ToString("N") + ".download");
        string destination = Path.Combine(downloadDirectory, "DorneRenChecker.exe");
        try
        {
            Directory.CreateDirectory(downloadDirectory);
            AppendUpdateLog("Проверяем версию FOX Rust Checker…");
            updateCaption.Text = Tr("Загрузка чекера…");
            updateProgress.Value = 0;
            updateProgress.Visible = true;

            using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(20));
            using HttpResponseMessage manifestResponse = await UpdateClient.GetAsync(CheckerManifestUrl, timeout.Token);
            manifestResponse.EnsureSuccessStatusCode();
            using Stream manifestStream = await manifestResponse.Content.ReadAsStreamAsync(timeout.Token);
            using JsonDocument manifest = await JsonDocument.ParseAsync(manifestStream, cancellationToken: timeout.Token);
            JsonElement root = manifest.RootElement;
            string checkerVersionText = root.GetProperty("version").GetString()!;
            string sha256 = root.GetProperty("sha256").GetString()!;
            long sizeBytes = root.GetProperty("sizeBytes").GetInt64();
            if (!Version.TryParse(checkerVersionText, out Version? checkerVersion) ||
                string.IsNullOrWhiteSpace(sha256) ||
                !Regex.IsMatch(sha256, "^[A-Fa-f0-9]{64}$") ||
                sizeBytes is < 1 or > 500 * 1024 * 1024)
            {
                throw new InvalidDataException("Манифест чекера заполнен неверно.");
            }

            // Answering No returns from inside the try block, and the finally block still hides
            // the progress bar and clears the flag.
            if (MessageBox.Show(
                    $"Скачать FOX Rust Checker {checkerVersion}?\n\nФайл будет сохранён в:\n{destination}",
                    "FOX Rust Checker",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) != DialogResult.Yes)
            {
                updateCaption.Text = Tr("Скачивание отменено");
                AppendUpdateLog("Скачивание чекера отменено.");
                return;
            }

            AppendUpdateLog($"Скачиваем чекер v{checkerVersion}…", Color.FromArgb(255, 185, 104));
            using HttpResponseMessage response = await UpdateClient.GetAsync(CheckerDownloadUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token);
            using (FileStream output = new(stagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 256 * 1024, true))
            {
                byte[] buffer = new byte[128 * 1024];
                long received = 0;
                // With a step of 20, a first chunk at 0% is logged, and the next log comes at 20%
                // or more.
                int lastLoggedPercent = -10;
                int read;
                while ((read = await input.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    received += read;
                    if (received > sizeBytes) throw new InvalidDataException("Размер чекера больше значения в манифесте.");
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                    int percent = (int)(received * 100 / sizeBytes);
                    if (percent != updateProgress.Value)
                    {
                        updateProgress.Value = percent;
                        updateCaption.Text = string.Format(Tr("Чекер: {0}%"), percent);
                    }
                    if (percent >= lastLoggedPercent + 20 || percent == 100)
                    {
                        AppendUpdateLog("Скачивание чекера: " + percent + "%");
                        lastLoggedPercent = percent;
                    }
                }
            }

            if (new FileInfo(stagePath).Length != sizeBytes) throw new InvalidDataException("Размер загруженного чекера не совпал с манифестом.");
            using (FileStream verifyStream = File.OpenRead(stagePath))
            {
                updateCaption.Text = Tr("Проверка чекера…");
                AppendUpdateLog("Проверяем SHA-256 чекера…");
                byte[] actualHash = await SHA256.HashDataAsync(verifyStream, timeout.Token);
                if (!CryptographicOperations.FixedTimeEquals(
                        actualHash,
                        Convert.FromHexString(sha256)))
                {
                    throw new InvalidDataException("SHA-256 чекера не совпал. Скачанный файл удалён.");
                }
            }

            string finalPath = destination;
            try
            {
                // overwrite replaces an older checker of the same name when that file can be
                // replaced.
                File.Move(stagePath, destination, overwrite: true);
            }
            catch (IOException) when (File.Exists(destination))
            {
                // Reached when the destination exists but cannot be replaced. Build below 0
                // selects two parts, because ToString(3) would throw on a two-part version; for
                // example 2.1 gives DorneRenChecker_v2.1_ followed by a local yyyyMMdd_HHmmss
                // stamp and .exe.
                finalPath = Path.Combine(downloadDirectory,
                    $"DorneRenChecker_v{checkerVersion.ToString(checkerVersion.Build < 0 ? 2 : 3)}_{DateTime.Now:yyyyMMdd_HHmmss}.exe");
                // overwrite false makes a name collision throw. That goes to the outer catch,
                // which deletes the staging file.
                File.Move(stagePath, finalPath, overwrite: false);
                AppendUpdateLog("Старый чекер открыт; новая версия сохранена отдельным файлом.", Color.FromArgb(255, 185, 104));
            }

            updateCaption.Text = $"Чекер v{checkerVersion} готов";
            AppendUpdateLog($"FOX Rust Checker v{checkerVersion} скачан и проверен.", Color.FromArgb(103, 220, 151));
            footer.Text = "Чекер скачан: " + finalPath;
            footer.ForeColor = Color.FromArgb(103, 220, 151);
            MessageBox.Show(
                $"FOX Rust Checker v{checkerVersion} скачан и проверен.\n\n{finalPath}",
                "FOX Rust Checker",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            // A failure after the move leaves no staging file, so this only removes partial or
            // unverified downloads.
            try { if (File.Exists(stagePath)) File.Delete(stagePath); } catch { }
            AppendUpdateLog("ОШИБКА скачивания чекера: " + exception.Message, Color.FromArgb(255, 116, 112));
            updateCaption.Text = "Не удалось скачать чекер";
            footer.Text = "Ошибка скачивания чекера: " + exception.Message;
            footer.ForeColor = Color.FromArgb(255, 116, 112);
            MessageBox.Show(
                "Не удалось скачать FOX Rust Checker:\n" + exception.Message,
                "FOX Rust Checker",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on the cancel path too. Only the button updates are skipped for a disposed
            // form.
            updateProgress.Visible = false;
            fileDownloadInProgress = false;
            if (!IsDisposed)
            {
                downloadCheckerButton.Enabled = true;
                launcherUpdateButton.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Builds the install script. It waits up to 120000 ms for the parent process, copies the
    /// staged file to target.new and hashes it again, moves the current target to target.previous,
    /// and moves .new into place, restoring the backup if that move fails. It then writes SUCCESS
    /// and the version to the result file, starts the new executable, and deletes the staged file
    /// and itself. On error it writes ERROR with the message, appends to a log in TEMP, removes
    /// .new, restores the backup if the target is missing, and restarts whatever target exists.
    /// </summary>
    private static string BuildUpdateScript(int parentPid, string stagePath, string targetPath, string sha256, string resultPath, string releaseVersion)
    {
        // Makes a PowerShell single-quoted literal, so $ is not expanded, and doubles embedded
        // quotes. Example: C:\a'b becomes 'C:\a''b'. parentPid is an int and is inserted without
        // quoting.
        string Ps(string value) => "'" + value.Replace("'", "''") + "'";
        return string.Join(Environment.NewLine,
            "$ErrorActionPreference = 'Stop'",
            "$foxParentProcessId = " + parentPid,
            "$source = " + Ps(stagePath),
            "$target = " + Ps(targetPath),
            "$expectedHash = " + Ps(sha256),
            "$resultPath = " + Ps(resultPath),
            "$releaseVersion = " + Ps(releaseVersion),
            "$next = $target + '.new'",
            "$backup = $target + '.previous'",
            "try {",
            "    $foxProcess = Get-Process -Id $foxParentProcessId -ErrorAction SilentlyContinue",
            "    if ($null -ne $foxProcess) { if (-not $foxProcess.WaitForExit(120000)) { throw 'Application did not close in time.' }; $foxProcess.Dispose() }",
            "    Copy-Item -LiteralPath $source -Destination $next -Force",
            "    $sha = [Security.Cryptography.SHA256]::Create(); $stream = [IO.File]::OpenRead($next)",
            "    try { $actualHash = [BitConverter]::ToString($sha.ComputeHash($stream)).Replace('-', '') } finally { $stream.Dispose(); $sha.Dispose() }",
            "    if ($actualHash -ne $expectedHash) { throw 'SHA-256 verification failed after staging.' }",
            "    if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Force }",
            "    if (Test-Path -LiteralPath $target) { Move-Item -LiteralPath $target -Destination $backup -Force }",
            "    try { Move-Item -LiteralPath $next -Destination $target -Force }",
            "    catch { if (Test-Path -LiteralPath $backup) { Move-Item -LiteralPath $backup -Destination $target -Force }; throw }",
            "    New-Item -ItemType Directory -Path (Split-Path -Parent $resultPath) -Force | Out-Null",
            "    Set-Content -LiteralPath $resultPath -Value @('SUCCESS', $releaseVersion) -Encoding UTF8",
            "    Start-Process -FilePath $target -WorkingDirectory (Split-Path -Parent $target)",
            "    Remove-Item -LiteralPath $source -Force -ErrorAction SilentlyContinue",
            "    Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue",
            "} catch {",
            "    try { New-Item -ItemType Directory -Path (Split-Path -Parent $resultPath) -Force | Out-Null; Set-Content -LiteralPath $resultPath -Value @('ERROR', $_.Exception.Message) -Encoding UTF8 } catch { }",
            "    Add-Content -LiteralPath (Join-Path $env:TEMP 'SysaNia_update.log') -Value ([DateTime]::UtcNow.ToString('o') + ' ' + $_.Exception.Message)",
            "    if (Test-Path -LiteralPath $next) { Remove-Item -LiteralPath $next -Force -ErrorAction SilentlyContinue }",
            "    if ((Test-Path -LiteralPath $backup) -and -not (Test-Path -LiteralPath $target)) { Move-Item -LiteralPath $backup -Destination $target -Force }",
            "    if (Test-Path -LiteralPath $target) { Start-Process -FilePath $target -WorkingDirectory (Split-Path -Parent $target) }",
            "}");
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes any inner double quote with a backslash.
    /// Example: C:\Temp\x.ps1 becomes "C:\Temp\x.ps1".
    /// </summary>
    private static string QuoteArgument(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// newsLoading blocks overlapping refreshes. Only the first three parsed posts, in page order,
    /// are shown, and any failure shows a placeholder message instead.
    /// </summary>
    private async Task RefreshTelegramNewsAsync()
    {
        if (newsLoading || IsDisposed) return;
        newsLoading = true;
        try
        {
            using HttpResponseMessage response = await TelegramClient.GetAsync(TelegramPreviewUrl);
            response.EnsureSuccessStatusCode();
            List<TelegramPost> posts = ParseTelegramPosts(await response.Content.ReadAsStringAsync())
                .Take(3)
                .ToList();

            // Suspending layout batches the clear and all row additions into a single layout pass.
            newsItems.SuspendLayout();
            newsItems.Controls.Clear();
            if (posts.Count == 0)
            {
                ShowNewsPlaceholder("Пока не удалось прочитать публикации. Нажмите @allalia, чтобы открыть канал.");
            }
            else
            {
                foreach (TelegramPost post in posts) AddTelegramPostRow(post);
            }
            newsItems.ResumeLayout();
        }
        catch
        {
            ShowNewsPlaceholder("Не удалось загрузить новости. Проверьте интернет или откройте канал по ссылке выше.");
        }
        finally
        {
            newsLoading = false;
        }
    }

    /// <summary>
    /// Splits the page into chunks, each starting at a message-wrap div and ending just before the
    /// next one or before &lt;/section&gt;; the lazy match with lookahead keeps each chunk to one
    /// message. Page order is kept.
    /// </summary>
    private static List<TelegramPost> ParseTelegramPosts(string html)
    {
        var posts = new List<TelegramPost>();
        foreach (Match wrap in Regex.Matches(
            html,
            "<div class=\"tgme_widget_message_wrap\\b[\\s\\S]*?(?=<div class=\"tgme_widget_message_wrap\\b|</section>)",
            RegexOptions.IgnoreCase))
        {
            // Only data-post values of the form allalia/<digits> count; other posts are skipped.
            Match messageId = Regex.Match(wrap.Value, "data-post=\"allalia/(?<id>\\d+)\"", RegexOptions.IgnoreCase);
            // The lazy text group ends at the first closing div after the text element starts.
            Match text = Regex.Match(
                wrap.Value,
                "<div class=\"tgme_widget_message_text[^\"]*\"[^>]*>(?<text>[\\s\\S]*?)</div>",
                RegexOptions.IgnoreCase);
            // A chunk with no matching id or no text element is skipped, and so is one whose text
            // is blank after cleaning.
            if (!messageId.Success || !text.Success) continue;
            string cleanText = CleanTelegramText(text.Groups["text"].Value);
            if (string.IsNullOrWhiteSpace(cleanText)) continue;
            Match time = Regex.Match(wrap.Value, "<time datetime=\"(?<date>[^\"]+)\"", RegexOptions.IgnoreCase);
            // With no time element the date group is empty, TryParse fails, and publishedAt is
            // null.
            DateTimeOffset? publishedAt = DateTimeOffset.TryParse(time.Groups["date"].Value, out DateTimeOffset exact)
                ? exact
                : null;
            // The post link is built from the numeric id captured above.
            posts.Add(new TelegramPost(
                "https://t.me/allalia/" + messageId.Groups["id"].Value,
                publishedAt,
                cleanText));
        }
        return posts;
    }
}
