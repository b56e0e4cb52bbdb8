/*
 * Static helpers for an add-in: they find, detect and start a companion executable under the
 * user's local application data, compare a remote version file with this assembly's version, and
 * turn view names into usable file names. The helpers share no mutable state, only the constant
 * paths and URLs. CheckForUpdate uses GetVersion for the local side of its comparison.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CyviVex
{
    public static class Utility
    {
        const string website_url = "https://www.brilato.example/download";
        const string update_url = "https://update.brilato.example/revit-addin/version.json";

        static readonly string brilaToPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BrilaTo", "BrilaTo.exe");

        public static string GetVersion()
        {
            return typeof(Utility).Assembly.GetName().Version.ToString(3);
        }

        public static bool IsBrilaToInstalled()
        {
            // This only looks at the one per-user install path, so a copy installed anywhere else
            // counts as missing.
            return File.Exists(brilaToPath);
        }

        public static bool IsBrilaToRunning()
        {
            // Matching is by process name alone, without path or extension, so any process with
            // that name counts, wherever it was started from.
            return Process.GetProcessesByName("BrilaTo").Length > 0;
        }

        public static void LaunchBrilaTo(string arguments)
        {
            Process.Start(brilaToPath, arguments);
        }

        public static void OpenWebsite()
        {
            Process.Start(website_url);
        }

        /// <summary>
        /// Any failure (no network, timeout, bad JSON) gives the default VersionData.
        /// </summary>
        public static VersionData CheckForUpdate()
        {
            try
            {
                // The three-second timeout limits how long the blocking .Result below can hold the
                // calling thread.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                {
                    // .Result waits synchronously. A network or HTTP failure comes out as an
                    // exception that the catch-all below turns into the default result.
                    var json = JObject.Parse(client.GetStringAsync(update_url).Result);
                    var version = (string)json["version"];
                    return new VersionData
                    {
                        UpdateAvailable = new Version(version) > new Version(GetVersion()),
                        Version = version,
                        Url = (string)json["url"]
                    };
                }
            }
            catch (Exception)
            {
                return default(VersionData);
            }
        }

        /// <summary>
        /// Drops the braces of Revit's default view names ("{3D}" -> "3D") and turns white space
        /// into '_'.
        /// </summary>
        public static string ViewnameToFilename(string name)
        {
            // For example, "{3D} View 1" becomes "3D_View_1". \s also matches tabs and line
            // breaks.
            return Regex.Replace(name.Replace("{", "").Replace("}", ""), @"\s", "_");
        }

        /// <summary>
        /// Replaces the characters Windows forbids in a file name with '_', on every OS.
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            // Characters below 32 are replaced too, so "a:b\tc" gives "a_b_c". The length never
            // changes.
            return new string(name.Select(c => c < 32 || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c).ToArray());
        }

        /// <summary>
        /// Creates the folder when missing, then writes and deletes a file there.
        /// </summary>
        public static bool IsDirectoryWritable(string path, bool throwIfFails)
        {
            try
            {
                Directory.CreateDirectory(path);
                // A random name avoids clashing with existing files. DeleteOnClose removes the
                // probe when the using block disposes the stream, so no file is left behind.
                using (File.Create(Path.Combine(path, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception)
            {
                // The bare throw rethrows the original exception with its stack, so the caller can
                // see why the folder is not writable.
                if (throwIfFails)
                {
                    throw;
                }
                return false;
            }
        }
    }
}
