/*
 * Stores installer preferences as JSON and gathers the checks the installer applies to an
 * eight-part RAR download before and during extraction. Part file names map to and from part
 * numbers, and paths are quoted for a command line, with quotes and control characters refused. An
 * install target is checked against the download folder, the Windows and system folders, reparse
 * points on its path and any existing contents. Archives are recognised by signature, and a text
 * listing of their entries is scanned so that unsafe paths or links stop the run, while the summed
 * sizes feed CheckSpace. Every failure is raised as an exception, and most messages pass through
 * I18n.T.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace FL27Installer
{
    [DataContract]
    public sealed class Preferences
    {
        [DataMember] public string InstallDirectory;
        [DataMember] public string DownloadDirectory;
        [DataMember] public string Language;
        /// <summary>
        /// The serializer does not run field initialisers when reading, so a file that lacks
        /// Automatic reads it as false; only new instances start at true.
        /// </summary>
        [DataMember] public bool Automatic = true;
        public static Preferences Read(string path)
        {
            // Any failure, such as a missing file or malformed JSON, yields a fresh Preferences
            // with default values instead of an exception.
            try { using (FileStream stream = File.OpenRead(path)) return (Preferences)new DataContractJsonSerializer(typeof(Preferences)).ReadObject(stream); }
            catch { return new Preferences(); }
        }
        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The data goes to a sibling .tmp file first, and only then replaces the real file, so
            // an interrupted write leaves the old file intact; File.Move covers the first save
            // because File.Replace needs an existing destination.
            string temporary = path + ".tmp";
            using (FileStream stream = File.Create(temporary)) new DataContractJsonSerializer(typeof(Preferences)).WriteObject(stream, this);
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
    }

    public static class PackageRules
    {
        public const int PartCount = 8;
        public const string HomeUrl = "https://www.downloads.example/2026/10/spfl27.html";
        public const string LinksUrl = "https://www.downloads.example/p/fl27-links.html";
        /// <summary>
        /// Only the file name part is matched, ignoring case: "spfl27.part03.rar" and "SPFL27.part3
        /// (1).rar" both give 3, while part09 or part10 give 0.
        /// </summary>
        public static int PartNumber(string name) { Match match = Regex.Match(Path.GetFileName(name), @"^SPFL27\.part0?([1-8])(?:\s*\(\d+\))?\.rar$", RegexOptions.IgnoreCase); return match.Success ? int.Parse(match.Groups[1].Value) : 0; }
        /// <summary>
        /// Inverse of PartNumber for 1 to 8: 3 gives SPFL27.part03.rar, which PartNumber maps back
        /// to 3.
        /// </summary>
        public static string PartName(int part) { return "SPFL27.part" + part.ToString("00") + ".rar"; }
        // CreateProcess strips a final quote before a trailing backslash.
        // Reject path text that changes the paired-quote command line contract.
        public static string Quote(string value)
        {
            if (value.IndexOf('"') >= 0 || value.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0) throw new InvalidOperationException("路径中含有不支持的字符。");
            // For example, C:\Games\ becomes "C:\Games".
            return "\"" + value.TrimEnd('\\') + "\"";
        }
        public static bool IsWithin(string root, string path)
        {
            // One separator is appended so a sibling that shares a prefix does not count: C:\Games
            // does not contain C:\GamesOld\x. A path equal to the root itself returns false, so
            // callers test equality separately.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        public static void CheckTarget(string target, string downloads)
        {
            if (string.IsNullOrWhiteSpace(target) || !Path.IsPathRooted(target)) throw new InvalidOperationException(I18n.T("请选择完整的游戏安装路径。"));
            target = Path.GetFullPath(target).TrimEnd('\\');
            // After trimming, a drive root such as C:\ becomes C:, which equals its trimmed root
            // and is refused; paths starting with \\ are refused too.
            if (target.Length < 4 || target.StartsWith(@"\\") || target == Path.GetPathRoot(target).TrimEnd('\\')) throw new InvalidOperationException(I18n.T("请选择本地磁盘中的新文件夹，不能使用磁盘根目录。"));
            // The two IsWithin calls catch nesting in either direction, and the equality test
            // covers the same folder, which IsWithin reports as false.
            if (IsWithin(target, downloads) || IsWithin(downloads, target) || string.Equals(target, downloads.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(I18n.T("安装目录与下载目录必须分开，且不能互相包含。"));
            string[] systemRoots = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.System) };
            foreach (string systemRoot in systemRoots)
                if (!string.IsNullOrEmpty(systemRoot) && (IsWithin(systemRoot, target) || string.Equals(systemRoot, target, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException(I18n.T("请勿选择 Windows 系统目录。"));
            RejectReparseAncestors(target);
            // A target passes only if nothing exists there yet or it is an empty folder; an
            // existing file with that name is refused.
            if (File.Exists(target) || (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())) throw new InvalidOperationException(I18n.T("原站要求全新安装。请选择空文件夹，避免覆盖已有游戏或存档。"));
        }
        public static void RejectReparseAncestors(string path)
        {
            // The walk climbs through Parent up to the drive root and skips levels that do not
            // exist yet, so a new folder beneath a junction or symbolic link is still refused.
            for (DirectoryInfo directory = new DirectoryInfo(Path.GetFullPath(path)); directory != null; directory = directory.Parent)
                if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException(I18n.T("请选择不经过符号链接或目录联接的本地路径。"));
        }
        public static bool IsRar(string path)
        {
            using (FileStream s = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // If fewer than seven bytes are read, the file is treated as too short to be a
                // RAR.
                byte[] h = new byte[8]; int n = s.Read(h, 0, h.Length);
                // Accept the seven-byte RAR 4 signature or the eight-byte RAR 5 signature.
                return n >= 7 && h[0]==82 && h[1]==97 && h[2]==114 && h[3]==33 && h[4]==26 && h[5]==7 && (h[6]==0 || (n==8 && h[6]==1 && h[7]==0));
            }
        }
        public static void CheckEntry(string entry)
        {
            string value = entry.Replace('/', '\\');
            if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value) || value.Contains(":") || value.Contains("\0")) throw new InvalidDataException(I18n.T("压缩包含有不安全路径：") + entry);
            // Each segment must be non-empty, which also catches doubled or edge separators. It
            // must also not be . or .., must not end in a space or dot, must hold no invalid file
            // name characters and must not be a device name. So "a//b", "x\..\y" and "nul.dat" all
            // throw.
            foreach (string part in value.Split('\\')) if (part.Length == 0 || part == "." || part == ".." || part.TrimEnd(' ', '.') != part || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException(I18n.T("压缩包含有不安全路径：") + entry);
        }
        public static long CheckListing(string listing)
        {
            // Only text from the first dashed line on is scanned, so header lines before it are
            // not taken as entries.
            int record = listing.IndexOf("----------", StringComparison.Ordinal);
            if (record < 0) throw new InvalidDataException(I18n.T("无法读取压缩包文件清单。"));
            long total = 0; bool any = false; string currentEntry = ""; string[] fields = listing.Substring(record).Split('\n');
            foreach (string rawField in fields)
            {
                string field = rawField.TrimEnd('\r');
                // The current entry is kept so that a later link or attribute line is reported
                // with the entry it belongs to.
                if (field.StartsWith("Path = ", StringComparison.Ordinal)) { currentEntry = field.Substring(7); CheckEntry(currentEntry); any = true; }
                if (HasLinkTarget(field, "Symbolic Link") || HasLinkTarget(field, "Hard Link")
                    || (field.StartsWith("Attributes = ", StringComparison.Ordinal)
                        && Regex.IsMatch(field, @"(?:^|\s)l[rwx-]{9}(?:\s|$)|Reparse", RegexOptions.IgnoreCase)))
                    throw new InvalidDataException(I18n.T("压缩包含有链接，已停止解压。") + "\n" + currentEntry + "\n" + field);
                // The sizes are summed with overflow checking: lines of Size = 100 and Size = 250
                // return 350, and a negative or non-numeric size throws.
                if (field.StartsWith("Size = ", StringComparison.Ordinal)) { long size; if (!long.TryParse(field.Substring(7), out size) || size < 0) throw new InvalidDataException(I18n.T("压缩包文件大小无效。")); checked { total += size; } }
            }
            // A listing with no Path lines after the separator counts as having no files to
            // install.
            if (!any) throw new InvalidDataException(I18n.T("压缩包没有可安装文件。"));
            return total;
        }
        /// <summary>
        /// A line such as "Symbolic Link = " with nothing after it is ignored, while one that names
        /// a target counts as a link.
        /// </summary>
        private static bool HasLinkTarget(string line, string property) { string prefix = property + " ="; return line.StartsWith(prefix, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(line.Substring(prefix.Length)); }
        public static void CheckSpace(string path, long needed)
        {
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            if (drive.AvailableFreeSpace < needed) throw new IOException(I18n.T("磁盘 {0} 空间不足，至少需要 {1} 可用空间。", drive.Name, FormatBytes(needed)));
        }
        public static string FormatBytes(long bytes)
        {
            double value = bytes; string[] units = { "B", "KB", "MB", "GB", "TB" }; int index = 0;
            // The value is divided by 1024 until it falls below 1024 or reaches TB: 1536 gives
            // "1.5 KB", 500 gives "500 B", and larger values stay in TB.
            while (value >= 1024 && index < units.Length - 1) { value /= 1024; index++; }
            return value.ToString(index == 0 ? "0" : "0.0") + " " + units[index];
        }
    }

    public sealed class ProcessResult { public int ExitCode; public string Output; }
    public sealed class InstallerProgress { public string CurrentFile; public int CompletedFiles; }
}
