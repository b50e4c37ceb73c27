/*
 * Tests the installer window and the data sync against the live feed. WindowTests starts each
 * test's InstallerForm on its own STA thread and drives it through Invoke. It reads private fields
 * such as folderBox and install by reflection. FeedTests calls InstallerRules and DataSync
 * directly. Parallel runs are off because the tests change CASTLEFIGHT_FEED, share the feed and
 * run message loops.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CastleFight.Installer.Tests
{
    public class WindowTests : IDisposable
    {
        private readonly Thread ui;
        private InstallerForm form;

        public WindowTests()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                form = new InstallerForm();
                form.Shown += (sender, args) => shown.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Fails the test if the window isn't shown within 30 seconds.
            Assert.True(shown.WaitOne(30000));
        }

        public void Dispose()
        {
            if (ui.IsAlive)
            {
                // The click must run on the UI thread. Join then requires the message loop to end
                // within 30 seconds.
                form.Invoke(new MethodInvoker(Get<Button>("cancel").PerformClick));
            }
            Assert.True(ui.Join(30000));
        }

        /// <summary>
        /// Renaming one of these private fields makes GetField return null, and the test then fails
        /// with a null reference.
        /// </summary>
        private T Get<T>(string name)
        {
            return (T)typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private void Install(string folder)
        {
            form.Invoke(new MethodInvoker(() =>
            {
                Get<TextBox>("folderBox").Text = folder;
                Get<Button>("install").PerformClick();
            }));
        }

        [Fact]
        public void ShowsTheFeedsLatestVersion()
        {
            FeedTests.WaitUntil(() => Get<Label>("version").Text == "v0.6.21");
        }

        [Fact]
        public void TurnsInstallOffForAFolderThatCannotBe()
        {
            // Empty and relative text must show the refusal message and disable Install. The
            // absolute temp path must be accepted.
            foreach (string text in new string[] { "", "games", Path.GetTempPath() })
            {
                form.Invoke(new MethodInvoker(() => Get<TextBox>("folderBox").Text = text));
                bool refused = Get<Label>("status").Text.StartsWith("Такой папки быть не может");
                Assert.Equal(text != Path.GetTempPath(), refused);
                Assert.Equal(!refused, Get<Button>("install").Enabled);
            }
        }

        [Fact]
        public void InstallsSyncsTheDataAndStartsTheGame()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Install(folder);
            // A successful install must end the UI thread within 60 seconds. Both data files must
            // then match the feed byte for byte, and no "(download)" folder may remain beside the
            // install.
            Assert.True(ui.Join(60000));
            foreach (string file in new string[] { "Data/units.pak", "Data/maps/castle.map" })
            {
                Assert.Equal(FeedTests.FromFeed(file), File.ReadAllBytes(Path.Combine(folder, file)));
            }
            Assert.False(Directory.Exists(folder + " (download)"));
            string log = Path.Combine(folder, "game.log");
            FeedTests.WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Trim() == "started");
        }

        [Fact]
        public void ReportsAFailedSetupAndUnlocks()
        {
            // The folder box gets the path of an existing temporary file, so the setup fails. The
            // error must be shown and the controls enabled again.
            Install(Path.GetTempFileName());
            FeedTests.WaitUntil(() => Get<Label>("status").Text.StartsWith("Установщик закончил с ошибкой")
                && Get<Button>("install").Enabled && Get<Button>("browse").Enabled && Get<TextBox>("folderBox").Enabled);
        }
    }

    public class FeedTests
    {
        internal static void WaitUntil(Func<bool> done)
        {
            // Polls every 100 ms for up to 300 tries, about 30 seconds. It then asserts once more,
            // so a late success still passes.
            for (int i = 0; i < 300 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done());
        }

        internal static byte[] FromFeed(string file)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadData(InstallerRules.Feed + "/data/0.6.21/" + file);
            }
        }

        [Fact]
        public void LatestVersionIsNullWhenTheFeedIsDown()
        {
            string feed = InstallerRules.Feed;
            // Points the feed at port 9 on the loopback address, where nothing is expected to
            // answer, so LatestVersion must return null.
            Environment.SetEnvironmentVariable("CASTLEFIGHT_FEED", "http://127.0.0.1:9");
            try
            {
                Assert.Null(InstallerRules.LatestVersion());
            }
            finally
            {
                Environment.SetEnvironmentVariable("CASTLEFIGHT_FEED", feed);
            }
        }

        [Fact]
        public void FetchGivesNullForAReleaseTheFeedLacks()
        {
            // The feed has no manifest for 0.0.1, so the 404 path returns null.
            Assert.Null(new DataSync(Path.GetTempPath(), InstallerRules.Feed).Fetch("0.0.1"));
        }

        [Fact]
        public void SyncStopsOnCancelKeepsWholeFilesReplacesWrongOnesAndRefusesBadOnes()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            DataSync sync = new DataSync(folder, InstallerRules.Feed);
            Action<string, float> quiet = (text, share) => { };
            DataManifest manifest = sync.Fetch("0.6.21");
            string kept = Path.Combine(folder, "Data", "units.pak");
            string wrong = Path.Combine(folder, "Data", "maps", "castle.map");
            // A cancel callback that is always true stops before the first file, so nothing is
            // written.
            sync.Sync(manifest, quiet, () => true);
            Assert.False(File.Exists(kept));

            sync.Sync(manifest, quiet, () => false);
            DateTime stamp = new DateTime(2020, 1, 1);
            // An unchanged write time shows that the next Sync skipped the whole file. The
            // overwritten map must be downloaded again.
            File.SetLastWriteTimeUtc(kept, stamp);
            File.WriteAllText(wrong, "wrong");
            sync.Sync(manifest, quiet, () => false);
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(kept));
            Assert.Equal(FromFeed("Data/maps/castle.map"), File.ReadAllBytes(wrong));

            // With the first file's expected hash changed, its downloaded copy fails the final
            // IsWhole check and Sync throws IOException.
            manifest.Files[0].Sha256 = new string('0', 64);
            Assert.Throws<IOException>(() => sync.Sync(manifest, quiet, () => false));
        }
    }
}
