/*
 * Works out the folders the game reads from and writes to, and provides small file utilities.
 * Output goes under the working directory, or under a per-user local application data folder when
 * a test file cannot be created there. Each subfolder getter repeats that choice and creates its
 * own folder on demand. Content folders come from GetContentFolderPath, which points into a
 * Resources folder beside the base directory on macOS. GetContentFileStream and GetFileChecksum
 * open content through TitleContainer instead.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Undrium.Components
{
    public static class FileHelper
    {
        /// <summary>
        /// The write probe runs on every call, so each folder getter and ConfigHelper.Initialise
        /// create and delete a temporary file again.
        /// </summary>
        public static string GetOutputFolder()
        {
            // Get current folder (actual executable location)
            String outputFolder = Environment.CurrentDirectory;

            // If we don't have write permission to that folder, we must use alternative output folder
            if (!DirectoryHasWritePermission(outputFolder))
            {
                // Use local application folder as base
                outputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Undrium");
            }

            // The fallback folder is not created here. The subfolder getters create their own
            // folders, and SaveSettings creates the settings file's.
            return outputFolder;
        }
        public static string GetLogFolder()
        {
            String outputFolder = GetOutputFolder();
            outputFolder = Path.Combine(outputFolder, "Log");
            if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);
            return outputFolder;
        }
        public static string GetDiagnosticsFolder()
        {
            String outputFolder = GetOutputFolder();
            outputFolder = Path.Combine(outputFolder, "Diagnostics");
            if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);
            return outputFolder;
        }

        public static string GetScreenshotFolder()
        {
            String outputFolder = GetOutputFolder();
            outputFolder = Path.Combine(outputFolder, "Screenshot");
            if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);
            return outputFolder;
        }

        public static string GetScoreFolder()
        {
            String outputFolder = GetOutputFolder();
            outputFolder = Path.Combine(outputFolder, "Score");
            if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);
            return outputFolder;
        }

        public static string GetMapsFolder()
        {
            return Path.Combine(GetContentFolderPath(), "Maps");
        }

        /// <summary>
        /// Returns the same value as GetContentFolderPath: a relative "Content" on platforms other
        /// than macOS, resolved against the current directory.
        /// </summary>
        public static string GetContentFolder()
        {
            return GetContentFolderPath();
        }

        /// <summary>
        /// Only the file name is kept, so any directory in baseFilename is dropped. For example,
        /// "Log/run.txt" becomes "run_YYYYMMDD.txt", with month and day padded to two digits.
        /// </summary>
        public static string GetDateStampedFilename(string baseFilename)
        {
            DateTime now = DateTime.Now;
            string filename = Path.GetFileNameWithoutExtension(baseFilename);
            return filename + String.Format("_{0}{1}{2}", now.Year, now.Month.ToString("00"), now.Day.ToString("00")) + Path.GetExtension(baseFilename);
        }

        /// <summary>
        /// Adds a zero-padded 24-hour _HHmmss part after the date, so "shot.png" becomes
        /// "shot_YYYYMMDD_HHmmss.png". Two calls in the same second give the same name.
        /// </summary>
        public static string GetDateTimeStampedFilename(string baseFilename)
        {
            DateTime now = DateTime.Now;
            string filename = Path.GetFileNameWithoutExtension(baseFilename);
            return filename + String.Format("_{0}{1}{2}_{3}{4}{5}", now.Year, now.Month.ToString("00"), now.Day.ToString("00"), now.Hour.ToString("00"), now.Minute.ToString("00"), now.Second.ToString("00")) + Path.GetExtension(baseFilename);
        }

        /// <summary>
        /// Probes by creating a randomly named file with a 1-byte buffer and DeleteOnClose, so the
        /// file is removed when the stream closes. Any exception, including one for a missing
        /// directory, returns false.
        /// </summary>
        public static bool DirectoryHasWritePermission(String directoryPath)
        {
            try
            {
                using (FileStream fs = File.Create(Path.Combine(directoryPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static Stream GetContentFileStream(string path)
        {
            // The path is taken relative to a fixed "Content" folder and opened through
            // TitleContainer, not through GetContentFolderPath.
            return Microsoft.Xna.Framework.TitleContainer.OpenStream(Path.Combine("Content", path));
        }

        public static List<String> GetContentSubFolders(String path)
        {
            List<String> directories = new List<String>();

            // Searches the top level only, and each full path is cut to its last segment, so
            // callers get bare folder names.
            string[] files = Directory.GetDirectories(Path.Combine(GetContentFolderPath(), path), "*.*", SearchOption.TopDirectoryOnly);
            foreach (string file in files) directories.Add(Path.GetFileName(file));

            return directories;
        }

        public static List<String> GetContentFolderFiles(String path, String pattern)
        {
            // Return list of files matching pattern in given folder (non-recursive)
            // path = relative path from current folder
            // pattern = i.e. "*.jpg"
            // returns just the filenames, not the full absolute path

            List<String> files = new List<String>();

            string[] f = Directory.GetFiles(Path.Combine(GetContentFolderPath(), path), pattern, SearchOption.TopDirectoryOnly);
            foreach (string file in f) files.Add(Path.GetFileName(file));

            return files;
        }

        public static string GetFileChecksum(String contentFile)
        {
            String checksum = String.Empty;

            using (MD5 md5 = MD5.Create())
            {
                using (Stream stream = GetContentFileStream(contentFile))
                {
                    // The 16-byte MD5 hash becomes 32 lowercase hex characters once the dashes
                    // from BitConverter are removed.
                    checksum = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }

            return checksum;
        }

        private static string GetContentFolderPath()
        {
            string contentFolder = string.Empty;

            // Relative paths such as "Content" resolve against the working directory, so on other
            // platforms content lookups depend on it.
            if (PlatformHelper.OSType == PlatformHelper.OS.MacOSX)
            {
                // On macOS content is in a different directory that Environment.CurrentDirectory, for some reason
                // Using this: https://gamedev.stackexchange.com/a/208757/103547
                contentFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..");
                contentFolder = Path.Combine(contentFolder, "Resources");
                contentFolder = Path.Combine(contentFolder, "Content");
            }
            else
            {
                contentFolder = "Content";
            }

            return contentFolder;
        }

    }
}
