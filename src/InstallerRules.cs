/*
 * Gives the install settings and lookups: the feed address, the default folder under local
 * application data, free space on a folder's drive, and the newest version in the feed's release
 * index. The lookups return -1 or null instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace CastleFight.Installer
{
    static class InstallerRules
    {
        public static string Feed
        {
            // Setting CASTLEFIGHT_FEED overrides FeedUrl.Value, and the tests use this to point at
            // an address that doesn't answer.
            get { return Environment.GetEnvironmentVariable("CASTLEFIGHT_FEED") ?? FeedUrl.Value; }
        }

        public static string ReleaseFeed
        {
            get { return Feed + "/releases"; }
        }

        public static string DefaultFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Castledraft");
        }

        /// <summary>
        /// Returns -1 for a relative path or when the drive can't be read, so callers must treat -1
        /// as unknown.
        /// </summary>
        public static long FreeBytes(string folder)
        {
            try
            {
                if (!Path.IsPathRooted(folder))
                {
                    return -1L;
                }
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace;
            }
            catch (Exception)
            {
                return -1L;
            }
        }

        public static string LatestVersion()
        {
            try
            {
                string releases;
                using (WebClient client = new WebClient())
                {
                    releases = client.DownloadString(ReleaseFeed + "/releases.win.json");
                }
                Version latest = null;
                // Picks the highest "Version" value by System.Version order, so 0.6.21 beats
                // 0.6.9. A value Version can't parse, or a failed download, makes the whole call
                // return null.
                foreach (Match match in Regex.Matches(releases, "\"Version\"\\s*:\\s*\"([^\"]*)\""))
                {
                    Version found = new Version(match.Groups[1].Value);
                    if (latest == null || found > latest)
                    {
                        latest = found;
                    }
                }
                return latest == null ? null : latest.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
