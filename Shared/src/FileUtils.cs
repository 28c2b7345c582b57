/*
 * File helpers for a folder watcher. One waits until a file's size stops changing; the others
 * choose a free destination name by adding "(1)", "(2)" and so on, then either return that path or
 * move a file to it. None of them overwrites an existing file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Shared
{
    public static class FileUtils
    {
        /// <summary>
        /// Returns true once two successful opens, pollMs apart, see the same length. With the
        /// defaults, lengths 0, 4096, 4096 give true on the third open, about one second in.
        /// Returns false after maxWaitMs, or at once if maxWaitMs is 0 or less.
        /// </summary>
        public static bool WaitForFileReady(string path, int maxWaitMs = 30000, int pollMs = 500)
        {
            var sw = Stopwatch.StartNew();
            long last = -1;
            while (sw.ElapsedMilliseconds < maxWaitMs)
            {
                try
                {
                    // FileShare.Read makes the open fail while another process holds write access,
                    // which counts as still writing; a failed open leaves last unchanged.
                    using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var len = fs.Length;
                    if (len == last) return true; // size stable
                    last = len;
                }
                catch { /* still writing */ }
                Thread.Sleep(pollMs);
            }
            return false;
        }

        /// <summary>
        /// Always builds a .pdf name with the fiscalised_ prefix, whatever the input extension. For
        /// example, "inv.xml" with fiscalised_inv.pdf and fiscalised_inv(1).pdf present gives
        /// fiscalised_inv(2).pdf. Does not create the folder.
        /// </summary>
        public static string SafeOutputPath(string outputFolder, string inputFileName)
        {
            var name = Path.GetFileNameWithoutExtension(inputFileName);
            var outPath = Path.Combine(outputFolder, $"fiscalised_{name}.pdf");
            int i = 1;
            while (File.Exists(outPath))
            {
                outPath = Path.Combine(outputFolder, $"fiscalised_{name}({i}).pdf");
                i++;
            }
            return outPath;
        }

        /// <summary>
        /// Moves without overwrite and returns the final path; a.pdf becomes a(1).pdf if a.pdf
        /// already exists in destDir.
        /// </summary>
        public static string SafeMovePreserveName(string destDir, string sourcePath)
        {
            Directory.CreateDirectory(destDir);

            var fileName = Path.GetFileName(sourcePath);
            var dest = Path.Combine(destDir, fileName);

            int i = 1;
            while (File.Exists(dest))
            {
                var nameNoExt = Path.GetFileNameWithoutExtension(fileName);
                var ext = Path.GetExtension(fileName);
                dest = Path.Combine(destDir, $"{nameNoExt}({i}){ext}");
                i++;
            }
            File.Move(sourcePath, dest);
            return dest;
        }
        /// <summary>
        /// Only returns a free path and creates no file; the counter goes after the prefix and name
        /// and before the extension.
        /// </summary>
        public static string SafePrefixedPath(string rootDir, string prefix, string originalName)
        {
            Directory.CreateDirectory(rootDir);
            string dest = Path.Combine(rootDir, prefix + originalName);
            if (!File.Exists(dest)) return dest;

            string nameNoExt = Path.GetFileNameWithoutExtension(originalName);
            string ext = Path.GetExtension(originalName);
            int i = 1;
            while (File.Exists(dest = Path.Combine(rootDir, $"{prefix}{nameNoExt}({i}){ext}"))) i++;
            return dest;
        }

        /// <summary>
        /// Picks the name once, then retries that same move up to retries times, delayMs apart, and
        /// rethrows on the last attempt. The defaults give six tries and at most 2.5 seconds of
        /// sleep. Other exception types propagate at once.
        /// </summary>
        public static string SafeMovePreserveNameWithRetry(string destDir, string sourcePath, int retries = 6, int delayMs = 500)
        {
            Directory.CreateDirectory(destDir);
            var fileName = Path.GetFileName(sourcePath);
            var dest = Path.Combine(destDir, fileName);
            var nameNoExt = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);

            int i = 1;
            while (File.Exists(dest))
            {
                dest = Path.Combine(destDir, $"{nameNoExt}({i}){ext}");
                i++;
            }

            for (int attempt = 0; attempt < retries; attempt++)
            {
                try
                {
                    File.Move(sourcePath, dest);
                    return dest;
                }
                catch (IOException)
                {
                    if (attempt == retries - 1) throw;
                    Thread.Sleep(delayMs);
                }
                catch (UnauthorizedAccessException)
                {
                    if (attempt == retries - 1) throw;
                    Thread.Sleep(delayMs);
                }
            }
            // Reached only when retries is 0 or less, because otherwise the loop either returns or
            // rethrows.
            throw new IOException($"Failed to move '{sourcePath}' to '{destDir}'.");
        }

    }
}
