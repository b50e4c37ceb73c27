/*
 * Runs a Windows Forms installer window: the user picks a folder, the form checks free space, and
 * a background thread downloads a setup program, runs it silently into that folder, syncs the game
 * data for the installed release, and starts the game. The cancelled flag is shared between the UI
 * thread and the worker; Cancel and closing the form both set it, and the worker checks it between
 * steps and inside the download loop. The worker changes controls only through Ui, and on failure
 * it re-enables the inputs through Unlock.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CastleFight.Installer
{
    sealed class InstallerForm : GameWindow
    {
        private readonly Label version;
        private readonly Button browse;
        private readonly Button install;
        private readonly Button cancel;
        /// <summary>
        /// Volatile because the UI thread writes it while the worker thread polls it, so the worker
        /// sees the change without locking.
        /// </summary>
        private volatile bool cancelled;
        private readonly TextBox folderBox = new TextBox();

        public InstallerForm()
        {
            version = MakeLabel("v" + FeedUrl.Version, titleFace, Gold);
            version.TextAlign = ContentAlignment.MiddleCenter;
            version.SetBounds(0, 210, 760, 22);

            Label folderLabel = MakeLabel("Папка для игры", body, Gold);
            folderLabel.SetBounds(70, 262, 300, 24);

            folderBox.SetBounds(70, 290, 500, 26);
            folderBox.Font = body;
            folderBox.BackColor = Iron;
            folderBox.ForeColor = Ink;
            folderBox.BorderStyle = BorderStyle.FixedSingle;
            folderBox.Text = InstallerRules.DefaultFolder();
            folderBox.TextChanged += (sender, args) => ShowRoom();

            browse = MakeButton("Обзор…", body);
            browse.SetBounds(580, 288, 110, 30);
            browse.Click += (sender, args) => PickFolder();

            install = MakeButton("Установить", body);
            install.SetBounds(450, 374, 120, 32);
            install.Click += (sender, args) => Install();

            cancel = MakeButton("Отмена", body);
            cancel.SetBounds(580, 374, 110, 32);
            cancel.Click += (sender, args) =>
            {
                cancelled = true;
                Close();
            };

            Controls.AddRange(new Control[] { version, folderLabel, folderBox, browse, install, cancel });
            // Runs once here so the status line and the Install button match the default folder
            // before the user types anything.
            ShowRoom();

            // Asks the feed for the latest version off the UI thread and replaces the built-in
            // label text if an answer comes. If the window handle does not exist yet, the update
            // is skipped. IsBackground keeps this thread from holding the process open after the
            // form closes.
            new Thread(() =>
            {
                string onFeed = InstallerRules.LatestVersion();
                if (onFeed != null && IsHandleCreated)
                {
                    Ui(new MethodInvoker(() => version.Text = "v" + onFeed));
                }
            }) { IsBackground = true }.Start();
        }

        private void ShowRoom()
        {
            // A negative result means the path cannot be used, so Install stays disabled until the
            // text changes.
            long free = InstallerRules.FreeBytes(folderBox.Text);
            if (free < 0L)
            {
                status.Text = "Такой папки быть не может, выберите другую";
                install.Enabled = false;
                return;
            }
            // The threshold is 6,000,000,000 bytes, in decimal gigabytes to match the free / 1e9
            // display; for example, 4.5e9 free shows "4.5" with the warning and disables Install.
            bool enough = free >= 6000000000L;
            status.Text = string.Format("Нужно {0:0} ГБ, на диске свободно {1:0.0} ГБ{2}", 6d, free / 1e9, enough ? "" : ": не хватит места");
            status.ForeColor = enough ? Ink : Warning;
            install.Enabled = enough;
        }

        private void PickFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Куда поставить Castledraft";
                dialog.SelectedPath = Directory.Exists(folderBox.Text) ? folderBox.Text : "";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    string picked = dialog.SelectedPath;
                    // Keeps the picked folder if its last name contains "Castle" in any case, for
                    // example D:\CastleGames; otherwise it adds a subfolder, so D:\Games becomes
                    // D:\Games\ plus that subfolder. TrimEnd drops a trailing backslash so
                    // GetFileName sees the last name.
                    bool named = Path.GetFileName(picked.TrimEnd('\\')).IndexOf("Castle", StringComparison.OrdinalIgnoreCase) >= 0;
                    folderBox.Text = named ? picked : Path.Combine(picked, "Castledraft");
                }
            }
        }

        private void Install()
        {
            // Reads the text on the UI thread before the worker starts, so the worker never
            // touches the control; the inputs are disabled so a second run cannot start.
            string folder = folderBox.Text.Trim();
            install.Enabled = false;
            browse.Enabled = false;
            folderBox.Enabled = false;
            bar.Visible = true;
            new Thread(() => Run(folder)) { IsBackground = true }.Start();
        }

        private void Run(string folder)
        {
            // The installer is downloaded into a sibling folder, for example D:\Games\X becomes
            // D:\Games\X (download), and that folder is deleted once setup exits, whatever its
            // exit code.
            string downloadFolder = folder.TrimEnd('\\') + " (download)";
            string setupPath = Path.Combine(downloadFolder, "CastleFight-Setup.exe");
            try
            {
                Directory.CreateDirectory(downloadFolder);
                Download(InstallerRules.ReleaseFeed + "/CastleFight-win-Setup.exe", setupPath);
                if (cancelled)
                {
                    return;
                }

                Say("Шаг 2 из 3 · устанавливаем программу…", 0f);
                Ui(new MethodInvoker(() => bar.Busy = true));
                ProcessStartInfo startInfo = new ProcessStartInfo(setupPath, "--silent --installto " + Quote(folder));
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                Process setup = Process.Start(startInfo);
                setup.WaitForExit();
                TryDelete(downloadFolder);
                Ui(new MethodInvoker(() => bar.Busy = false));

                // A nonzero exit code skips data sync and the launch and gives the controls back
                // so the user can retry.
                if (setup.ExitCode != 0)
                {
                    SayError("Установщик закончил с ошибкой " + setup.ExitCode + ". Попробуйте ещё раз или другую папку.");
                    Unlock();
                    return;
                }

                InstallData(folder);
                if (cancelled)
                {
                    return;
                }
                StartGame(folder);
                Ui(new MethodInvoker(Close));
            }
            catch (Exception ex)
            {
                SayError("Не получилось: " + ex.Message);
                Unlock();
            }
        }

        /// <summary>
        /// Quotes one argument so that the standard Windows command-line parser reads it back
        /// unchanged. Backslashes stay literal unless a quote follows them. Before an embedded
        /// quote they are doubled and one more is added, and before the closing quote they are
        /// doubled: C:\Games\ becomes "C:\Games\\".
        /// </summary>
        private static string Quote(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    slashes++;
                    continue;
                }
                if (c == '"')
                {
                    quoted.Append('\\', slashes * 2 + 1);
                }
                else
                {
                    quoted.Append('\\', slashes);
                }
                quoted.Append(c);
                slashes = 0;
            }
            quoted.Append('\\', slashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        private void InstallData(string folder)
        {
            // The release number comes from the version file the setup program wrote, so it
            // matches what was actually installed rather than the feed's latest version.
            string versionFile = Path.Combine(folder, "current", "CastleFight", "BuildVersion.txt");
            string release = DataSyncRules.ReleaseOf(File.ReadAllText(versionFile));
            DataSync sync = new DataSync(folder, InstallerRules.Feed);
            Say("Шаг 3 из 3 · ищем данные игры " + release + "…", 0f);
            DataManifest manifest = sync.Fetch(release);
            if (manifest == null)
            {
                throw new IOException("нет списка данных игры " + release + " на сервере");
            }
            // Progress text is prefixed with the step label, and the lambda lets the sync stop
            // once cancelled is set.
            sync.Sync(manifest, (text, share) => Say("Шаг 3 из 3 · " + text, share), () => cancelled);
        }

        private void Unlock()
        {
            Ui(new MethodInvoker(() =>
            {
                install.Enabled = true;
                browse.Enabled = true;
                folderBox.Enabled = true;
            }));
        }

        private static void StartGame(string folder)
        {
            // Launches the first top-level .exe that is not Update.exe, with the folder as working
            // directory; if none is found, nothing starts and the form still closes.
            foreach (string exe in Directory.GetFiles(folder, "*.exe"))
            {
                if (!string.Equals(Path.GetFileName(exe), "Update.exe", StringComparison.OrdinalIgnoreCase))
                {
                    Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = folder });
                    break;
                }
            }
        }

        private void Download(string url, string path)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "CastleFightInstaller";
            using (WebResponse response = request.GetResponse())
            using (Stream source = response.GetResponseStream())
            using (FileStream target = File.Create(path))
            {
                long total = response.ContentLength;
                // The buffer is 1 MiB. Progress is reported at most every 250 ms, so the first
                // report comes only after about a quarter second.
                byte[] buffer = new byte[1048576];
                long done = 0L;
                Stopwatch clock = Stopwatch.StartNew();
                long lastReport = -1L;
                int read;
                while (!cancelled && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    done += read;
                    if (clock.ElapsedMilliseconds - lastReport >= 250L)
                    {
                        lastReport = clock.ElapsedMilliseconds;
                        // The 0.1 s floor avoids dividing by almost zero at the start. Example:
                        // 300e6 of 600e6 bytes after 10 s shows 300 of 600 MB at 30 MB/s, with
                        // share 0.5.
                        double speed = done / Math.Max(clock.Elapsed.TotalSeconds, 0.1);
                        Say(string.Format("Шаг 1 из 3 · скачиваем программу: {0:0} из {1:0} МБ, {2:0} МБ/с", done / 1e6, total / 1e6, speed / 1e6),
                            total > 0L ? (float)done / total : 0f);
                    }
                }
            }
        }

        /// <summary>
        /// Swallows any error, so a leftover download folder does not turn a finished install into
        /// a failure.
        /// </summary>
        private static void TryDelete(string folder)
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception)
            {
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Set before the base handler so a running worker stops at its next check whether the
            // close came from Cancel, the title bar or the final Close.
            cancelled = true;
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// Constants read by the form; Version fills the label until the feed answers.
    /// </summary>
    static class FeedUrl
    {
        public const string Value = "https://dl.fortress-game.example";
        public const string Version = "0.6.20";
        public const string Channel = "";
    }
}
