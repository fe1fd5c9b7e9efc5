/*
 * Calls PackageRules, I18n, Preferences, SevenZipProgressParser and
 * InstallEngine.ParseInstallerProgress directly, without a window. Each test gets a fresh
 * temporary root and reloads the build's language catalogs on entry and exit, since I18n keeps the
 * current catalog in shared static state. The assembly attribute below turns off parallel runs for
 * every test class, so that state, environment variables and the single UI thread are never used
 * by two tests at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FL27Installer.Tests
{
    public class RulesTests : IDisposable
    {
        static readonly string languages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "languages");
        readonly string root = Ui.NewFolder("rules");

        public RulesTests() { I18n.Initialize(languages); }

        public void Dispose()
        {
            // Restores the build's catalogs after I18nCatalogChecks has loaded test catalogs from
            // root.
            I18n.Initialize(languages);
            Directory.Delete(root, true);
        }

        [Fact]
        public void PartNamesAndQuotes()
        {
            // Any folder, any letter case, one or two digits and a copy suffix are accepted. Part
            // 9, and a name with a further extension, both give 0.
            Assert.Equal(1, PackageRules.PartNumber("/x/SPFL27.part01.rar"));
            Assert.Equal(8, PackageRules.PartNumber("spfl27.PART8.RAR"));
            Assert.Equal(3, PackageRules.PartNumber("SPFL27.part3 (1).rar"));
            Assert.Equal(0, PackageRules.PartNumber("SPFL27.part09.rar"));
            Assert.Equal(0, PackageRules.PartNumber("SPFL27.part01.rar.crdownload"));
            Assert.Equal("SPFL27.part03.rar", PackageRules.PartName(3));
            // A trailing backslash is dropped before quoting. A quote or newline inside the path
            // throws instead of being escaped.
            Assert.Equal("\"C:\\Games\"", PackageRules.Quote("C:\\Games\\"));
            Assert.Throws<InvalidOperationException>(() => PackageRules.Quote("a\"b"));
            Assert.Throws<InvalidOperationException>(() => PackageRules.Quote("a\nb"));
        }

        [Fact]
        public void CheckTargetRefusesEachUnsafeFolder()
        {
            string downloads = Directory.CreateDirectory(Path.Combine(root, "downloads")).FullName;
            string full = Directory.CreateDirectory(Path.Combine(root, "full")).FullName;
            File.WriteAllText(Path.Combine(full, "save.dat"), "x");
            string link = Path.Combine(root, "link");
            // Needs an ln command on the path to make the symbolic link.
            Process.Start("ln", "-s \"" + Directory.CreateDirectory(Path.Combine(root, "real")).FullName + "\" \"" + link + "\"").WaitForExit();
            // Every key must fail with its value's message: empty or relative paths, the root, the
            // download folder, a folder inside it, a folder containing it, a path through the
            // link, and a non-empty folder.
            var refusals = new Dictionary<string, string>
            {
                { "", "请选择完整的游戏安装路径。" },
                { "relative/game", "请选择完整的游戏安装路径。" },
                { "/", "请选择本地磁盘中的新文件夹，不能使用磁盘根目录。" },
                { downloads, "安装目录与下载目录必须分开，且不能互相包含。" },
                { Path.Combine(downloads, "game"), "安装目录与下载目录必须分开，且不能互相包含。" },
                { root, "安装目录与下载目录必须分开，且不能互相包含。" },
                { Path.Combine(link, "game"), "请选择不经过符号链接或目录联接的本地路径。" },
                { full, "原站要求全新安装。请选择空文件夹，避免覆盖已有游戏或存档。" },
            };
            foreach (var refusal in refusals)
                Assert.Equal(I18n.T(refusal.Value), Assert.Throws<InvalidOperationException>(() => PackageRules.CheckTarget(refusal.Key, downloads)).Message);
            // A folder that does not exist yet is accepted.
            PackageRules.CheckTarget(Path.Combine(root, "game"), downloads);
        }

        [Fact]
        public void CheckEntryRefusesUnsafePaths()
        {
            PackageRules.CheckEntry("data/fl27.cpk");
            PackageRules.CheckEntry("data\\sub\\fl27.cpk");
            // Refused: empty names, rooted paths, .. segments, empty segments, drive-relative
            // names, a trailing dot or space, and device names with or without an extension.
            foreach (string entry in new[] { "", "/etc/passwd", "..\\evil.dll", "data/../x", "a//b", "C:x", "name.", "name ", "NUL.txt", "com1" })
                Assert.Throws<InvalidDataException>(() => PackageRules.CheckEntry(entry));
        }

        [Fact]
        public void CheckListingSumsSizesAndRefusesLinks()
        {
            // Only blocks after the ---------- line are entries. The archive's own Path block
            // comes before it.
            const string head = "7-Zip\nPath = SPFL27.part01.rar\nType = Rar\n\n----------\n";
            // 10 plus 5 gives 15. CRLF lines are read, and an empty Symbolic Link value does not
            // count as a link.
            Assert.Equal(15L, PackageRules.CheckListing(head + "Path = a.bin\nFolder = -\nSize = 10\nAttributes = A_ -rw-r--r--\n\nPath = data\\b.bin\r\nSize = 5\r\nSymbolic Link = \r\n"));
            // A listing without the separator, or with no entry after it, is refused.
            Assert.Throws<InvalidDataException>(() => PackageRules.CheckListing("Path = a.bin\nSize = 1\n"));
            Assert.Throws<InvalidDataException>(() => PackageRules.CheckListing(head));
            Assert.Throws<InvalidDataException>(() => PackageRules.CheckListing(head + "Path = ..\\a.bin\nSize = 1\n"));
            // Links are caught by an l in the attribute string, a non-empty Symbolic Link field or
            // a Reparse attribute.
            Assert.Throws<InvalidDataException>(() => PackageRules.CheckListing(head + "Path = a\nAttributes = A_ lrwxrwxrwx\n"));
            Assert.Throws<InvalidDataException>(() => PackageRules.CheckListing(head + "Path = a\nSymbolic Link = /etc\n"));
            Assert.Throws<InvalidDataException>(() => PackageRules.CheckListing(head + "Path = a\nAttributes = A Reparse\n"));
            Assert.Throws<InvalidDataException>(() => PackageRules.CheckListing(head + "Path = a\nSize = -1\n"));
            // long.MaxValue plus 1 overflows the running total and throws OverflowException.
            Assert.Throws<OverflowException>(() => PackageRules.CheckListing(head + "Path = a\nSize = 9223372036854775807\nPath = b\nSize = 1\n"));
        }

        [Fact]
        public void IsRarAndFormatBytes()
        {
            string rar4 = Path.Combine(root, "4"), rar5 = Path.Combine(root, "5"), zip = Path.Combine(root, "z"), shortFile = Path.Combine(root, "s");
            // Two eight-byte headers that differ only in their seventh byte both count as RAR. A
            // zip header and a three-byte file do not.
            File.WriteAllBytes(rar4, new byte[] { 82, 97, 114, 33, 26, 7, 0, 0xCF });
            File.WriteAllBytes(rar5, new byte[] { 82, 97, 114, 33, 26, 7, 1, 0 });
            File.WriteAllBytes(zip, Encoding.ASCII.GetBytes("PK\x03\x04abcd"));
            File.WriteAllBytes(shortFile, new byte[] { 82, 97, 114 });
            Assert.True(PackageRules.IsRar(rar4));
            Assert.True(PackageRules.IsRar(rar5));
            Assert.False(PackageRules.IsRar(zip));
            Assert.False(PackageRules.IsRar(shortFile));
            Assert.Equal("512 B", PackageRules.FormatBytes(512));
            // The expected text uses the current culture's decimal separator. 1536 bytes gives 1.5
            // KB, and 2048 << 40 shows that TB is the largest unit.
            Assert.Equal(1.5.ToString("0.0") + " KB", PackageRules.FormatBytes(1536));
            Assert.Equal(2048.0.ToString("0.0") + " TB", PackageRules.FormatBytes(2048L << 40));
        }

        void Catalog(string code, string json) { File.WriteAllText(Path.Combine(root, code + ".json"), json); }

        [Fact]
        public void I18nCatalogChecks()
        {
            // A missing folder, a set without en, a catalog lacking a key that en has, and changed
            // placeholders are each refused in turn.
            Assert.Throws<DirectoryNotFoundException>(() => I18n.Initialize(Path.Combine(root, "missing")));
            Catalog("de", "{\"_language\":\"Deutsch\",\"开始\":\"Start\"}");
            Assert.Contains("English language fallback", Assert.Throws<InvalidDataException>(() => I18n.Initialize(root)).Message);
            Catalog("en", "{\"_language\":\"English\",\"开始\":\"Start\",\"第 {0} 步\":\"Step {0}\"}");
            Assert.Contains("Incomplete language catalog: de", Assert.Throws<InvalidDataException>(() => I18n.Initialize(root)).Message);
            Catalog("de", "{\"_language\":\"Deutsch\",\"开始\":\"Start\",\"第 {0} 步\":\"Schritt {1}\"}");
            Assert.Contains("Invalid translation placeholders: de", Assert.Throws<InvalidDataException>(() => I18n.Initialize(root)).Message);
            Catalog("de", "{\"_language\":\"Deutsch\",\"开始\":\"Los\",\"第 {0} 步\":\"Schritt {0}\"}");
            I18n.Initialize(root);
            // After loading, en is current. Select matches codes without regard to case.
            Assert.Equal("en", I18n.Current.Code);
            I18n.Select("DE");
            Assert.Equal("Schritt 3", I18n.T("第 {0} 步", 3));
            // SourceOf finds the key for en's "Start" even while de is current. A key with no
            // translation is returned unformatted.
            Assert.Equal("开始", I18n.SourceOf("Start"));
            Assert.Equal("未知 {0}", I18n.T("未知 {0}"));
            // de-AT reduces to de, zh-Hant-HK maps to zh-TW, and null gives en.
            Assert.Equal("de", I18n.DetectLanguage("de-AT"));
            Assert.Equal("zh-TW", I18n.DetectLanguage("zh-Hant-HK"));
            Assert.Equal("en", I18n.DetectLanguage(null));
            // An unknown code falls back to en.
            I18n.Select("xx");
            Assert.Equal("en", I18n.Current.Code);
        }

        [Fact]
        public void PreferencesFallBackAndRoundTrip()
        {
            string path = Path.Combine(root, "data", "settings.json");
            // A missing or unparsable file gives defaults, with Automatic true, instead of
            // throwing.
            Assert.True(Preferences.Read(path).Automatic);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "{broken");
            Assert.True(Preferences.Read(path).Automatic);
            new Preferences { InstallDirectory = "/games/fl", DownloadDirectory = "/dl", Language = "zh-CN", Automatic = false }.Save(path);
            // The second save replaces the first.
            new Preferences { InstallDirectory = "/games/fl27", DownloadDirectory = "/dl", Language = "zh-CN", Automatic = false }.Save(path);
            Preferences read = Preferences.Read(path);
            Assert.Equal(new[] { "/games/fl27", "/dl", "zh-CN" }, new[] { read.InstallDirectory, read.DownloadDirectory, read.Language });
            Assert.False(read.Automatic);
        }

        [Fact]
        public void SevenZipProgressReportsEachNewPercentOnce()
        {
            var seen = new List<int>();
            var parser = new SevenZipProgressParser();
            // The 1 and the 2 of 12% arrive in separate chunks among backspaces, 12% repeats, and
            // a file count follows. Each new percent is reported once.
            foreach (string chunk in new[] { "  0%\b\b\b\b  1", "2%\b\b\b\b 12% 3 - file9.bin", "\b\b\b\b 12%\b\b\b\b100%\r\nEverything is Ok" })
                parser.Feed(chunk.ToCharArray(), chunk.Length, seen.Add);
            Assert.Equal(new[] { 0, 12, 100 }, seen);
        }

        [Fact]
        public void ParseInstallerProgressTakesLastFileAndCountsSuccesses()
        {
            // The last Dest filename line sets CurrentFile, and each Successfully installed line
            // counts one file. Empty input leaves CurrentFile null.
            InstallerProgress progress = InstallEngine.ParseInstallerProgress(
                "2026-12-14 10:00:00.000   Dest filename: C:\\Games\\FL\\a.cpk\r\n2026-12-14 10:00:01.000   Successfully installed the file.\r\n"
                + "2026-12-14 10:00:01.000   Dest filename: C:\\Games\\FL\\FL 2027 start.exe\r\n");
            Assert.Equal("C:\\Games\\FL\\FL 2027 start.exe", progress.CurrentFile);
            Assert.Equal(1, progress.CompletedFiles);
            Assert.Null(InstallEngine.ParseInstallerProgress("").CurrentFile);
        }
    }
}
