using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using System.Text.RegularExpressions;

namespace Dorbefen.FlexProfiles.ManagementConsole
{
    // Paths as segments, and folder and file names matched by Windows wildcards: '?' is one
    // character, '*' any run, the whole name is matched, in any case.
    public static class PathHelper
    {
        private static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        // The root, when there is one, is the first segment.
        public static string[] SplitPath(string path)
        {
            // "C:\a\b" gives "C:\", "a" and "b"; a relative "a\\b" gives "a" and "b", because
            // empty segments are dropped.
            string root = Path.GetPathRoot(path);
            List<string> segments = new List<string>();
            if (root.Length > 0)
            {
                segments.Add(root);
            }

            segments.AddRange(path.Substring(root.Length).Split(Separators, StringSplitOptions.RemoveEmptyEntries));
            return segments.ToArray();
        }

        public static string CombinePath(string[] segments) => segments.Length == 0 ? string.Empty : Path.Combine(segments);

        public static IEnumerable<string> GetMatchingFolders(string pattern) => GetMatches(pattern, Directory.EnumerateDirectories);

        // The matching files in the pattern's folder and, when multiple, in its subfolders that
        // folderFilter lets in. Before a path is returned, its file's WIN32_FIND_DATA is written
        // into findData.
        public static IEnumerable<string> GetMatchingFiles(string pattern, bool multiple, SafeLocalHandle findData, Predicate<string> folderFilter = null)
        {
            // One findData buffer is overwritten for every file. The caller must read it before
            // asking for the next path, and it must hold at least the structure's size.
            foreach (string file in GetMatches(pattern, Directory.EnumerateFiles))
            {
                FileInfo info = new FileInfo(file);
                NativeMethods.WIN32_FIND_DATA data = new NativeMethods.WIN32_FIND_DATA
                {
                    dwFileAttributes = (uint)info.Attributes,
                    ftCreationTime = ToFileTime(info.CreationTimeUtc),
                    ftLastAccessTime = ToFileTime(info.LastAccessTimeUtc),
                    ftLastWriteTime = ToFileTime(info.LastWriteTimeUtc),
                    nFileSizeHigh = (uint)(info.Length >> 32),
                    nFileSizeLow = (uint)info.Length,
                    cFileName = info.Name
                };
                Marshal.StructureToPtr(data, findData.DangerousGetHandle(), false);
                yield return file;
            }

            if (!multiple)
            {
                yield break;
            }

            // The top folder's files come first, then each subfolder in turn, depth first. A
            // folder the filter rejects is skipped together with everything below it.
            foreach (string folder in GetMatchingFolders(Path.Combine(Path.GetDirectoryName(pattern), "*")))
            {
                if (folderFilter == null || folderFilter(folder))
                {
                    foreach (string file in GetMatchingFiles(Path.Combine(folder, Path.GetFileName(pattern)), true, findData, folderFilter))
                    {
                        yield return file;
                    }
                }
            }
        }

        public static bool FileExists(string path) => File.Exists(path);

        /// <summary>
        /// Stops at the first match without listing the rest.
        /// </summary>
        public static bool FileMatchingPatternExists(string pattern) => GetMatches(pattern, Directory.EnumerateFiles).GetEnumerator().MoveNext();

        // A null pattern or a missing folder matches nothing.
        private static IEnumerable<string> GetMatches(string pattern, Func<string, IEnumerable<string>> enumerate)
        {
            // Directory.Exists gives false for null, as it does for a root such as "C:\", whose
            // directory name is null.
            string folder = pattern == null ? null : Path.GetDirectoryName(pattern);
            if (!Directory.Exists(folder))
            {
                yield break;
            }

            // Only '*' and '?' keep a meaning after escaping: "*.log" becomes ^.*\.log$, and
            // "a?.txt" matches "ab.txt" but not "abc.txt".
            Regex name = new Regex("^" + Regex.Escape(Path.GetFileName(pattern)).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
            foreach (string path in enumerate(folder))
            {
                if (name.IsMatch(Path.GetFileName(path)))
                {
                    yield return path;
                }
            }
        }

        private static FILETIME ToFileTime(DateTime time)
        {
            // Throws for times before 1601. The casts keep the bits of each half unchanged.
            long fileTime = time.ToFileTimeUtc();
            return new FILETIME { dwLowDateTime = (int)fileTime, dwHighDateTime = (int)(fileTime >> 32) };
        }
    }
}
