/*
 * Brings a local data folder in line with one release's manifest on the feed. Fetch downloads the
 * manifest, and ReadManifest turns it into DataFile entries. Sync then goes through those entries
 * in order, skipping files already whole on disk and downloading the rest. Each download is
 * checked with IsWhole. The cancelled callback is polled between files and between buffer reads,
 * so a cancelled run can leave a partial file, which the next Sync replaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace CastleFight.Installer
{
    static class DataSyncRules
    {
        /// <summary>
        /// Keeps the text before the first '+' and trims it, so "0.6.21+7" gives "0.6.21", and so
        /// does "0.6.21" followed by a newline.
        /// </summary>
        public static string ReleaseOf(string buildVersion)
        {
            return buildVersion.Split('+')[0].Trim();
        }

        /// <summary>
        /// Each non-empty line is "hash size path". Splitting into at most three parts keeps any
        /// spaces inside the path. A line with fewer than three fields or a non-numeric size
        /// throws.
        /// </summary>
        public static DataManifest ReadManifest(string release, string text)
        {
            DataManifest manifest = new DataManifest { Release = release };
            foreach (string line in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split(new char[] { ' ' }, 3);
                manifest.Files.Add(new DataFile { Sha256 = parts[0], Size = long.Parse(parts[1]), Path = parts[2] });
            }
            return manifest;
        }
    }

    sealed class DataManifest
    {
        public string Release;
        public readonly List<DataFile> Files = new List<DataFile>();
    }

    sealed class DataFile
    {
        public string Path;
        public long Size;
        public string Sha256;
    }

    sealed class DataSync
    {
        private readonly string folder;
        private readonly string feed;

        public DataSync(string folder, string feed)
        {
            this.folder = folder;
            this.feed = feed;
        }

        /// <summary>
        /// Returns null only when the feed answers 404 for the manifest, and rethrows any other web
        /// failure.
        /// </summary>
        public DataManifest Fetch(string release)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    return DataSyncRules.ReadManifest(release, client.DownloadString(feed + "/data/" + release + "/manifest.txt"));
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                throw;
            }
        }

        public void Sync(DataManifest manifest, Action<string, float> report, Func<bool> cancelled)
        {
            // The sum of all manifest sizes is the progress denominator, so skipped whole files
            // still count toward done.
            long total = 0L;
            foreach (DataFile file in manifest.Files)
            {
                total += file.Size;
            }
            byte[] buffer = new byte[1048576];
            long done = 0L;
            Stopwatch clock = Stopwatch.StartNew();
            long lastReport = -1L;
            foreach (DataFile file in manifest.Files)
            {
                // Cancelling here returns before the next file's folder is created or its download
                // starts.
                if (cancelled())
                {
                    return;
                }
                string target = Path.Combine(folder, file.Path);
                if (IsWhole(target, file))
                {
                    done += file.Size;
                    continue;
                }
                // File.Create fails if the file's folder, such as Data/maps, doesn't exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                WebRequest request = WebRequest.Create(feed + "/data/" + manifest.Release + "/" + file.Path);
                // File.Create truncates an earlier partial or wrong copy, so the file is rewritten
                // from the start.
                using (WebResponse response = request.GetResponse())
                using (Stream source = response.GetResponseStream())
                using (FileStream output = File.Create(target))
                {
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (cancelled())
                        {
                            return;
                        }
                        output.Write(buffer, 0, read);
                        done += read;
                        // Reports at most every 250 ms. With 52,000,000 of 208,000,000 bytes done,
                        // the text shows 52 of 208 MB and the share is 0.25.
                        if (clock.ElapsedMilliseconds - lastReport >= 250L)
                        {
                            lastReport = clock.ElapsedMilliseconds;
                            report(string.Format("скачиваем данные: {0:0} из {1:0} МБ", done / 1e6, total / 1e6), (float)done / total);
                        }
                    }
                }
                // A short or altered response fails this check and throws instead of being counted
                // as done.
                if (!IsWhole(target, file))
                {
                    throw new IOException("файл данных " + file.Path + " пришёл с ошибкой");
                }
            }
        }

        /// <summary>
        /// Checks the length first, so a wrong-sized file is rejected without hashing. BitConverter
        /// gives upper-case hex with dashes, which are removed before a case-insensitive comparison
        /// with the manifest hash.
        /// </summary>
        private static bool IsWhole(string path, DataFile file)
        {
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
            {
                return false;
            }
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), file.Sha256, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
