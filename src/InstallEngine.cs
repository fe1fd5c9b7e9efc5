/*
 * Stages a multi-part RAR download in a new working folder beside the downloads, then uses an
 * external 7-Zip executable to list, test and extract it and to find a single setup program.
 * Prepare drives this sequence. It validates the parts, hard-links or copies them into
 * StagingDirectory, checks free space against the archive listing, then runs the test and extract
 * commands through RunProcess, which can pass percentages to callbacks via ReadProgressOutput. The
 * static Inno helpers, LaunchInstaller and the log parsers are further steps that a caller
 * combines with the setup path Prepare returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices;

namespace FL27Installer {
public sealed class InstallEngine {
    public readonly string SevenZip;
    public InstallEngine(string sevenZip) { SevenZip = sevenZip; }
    public string StagingDirectory { get; private set; }

    /// <summary>
    /// Tries two launcher names in a fixed order and returns the first existing path, or null when
    /// neither exists.
    /// </summary>
    public static string FindLauncher(string directory) {
        foreach (string name in new[] { "FL 2027 start.exe", "FL_2027 start.exe" }) {
            string p = Path.Combine(directory, name);
            if (File.Exists(p)) return p;
        }
        return null;
    }
    /// <summary>
    /// The last "Dest filename:" line sets CurrentFile, and each line ending in the success phrase
    /// adds one to CompletedFiles. For example, three filename lines and two success lines give the
    /// third name and a count of 2. Empty text yields a fresh, unfilled result.
    /// </summary>
    public static InstallerProgress ParseInstallerProgress(string text) {
        InstallerProgress result = new InstallerProgress();
        foreach (string rawLine in text.Split('\n')) {
            string line = rawLine.TrimEnd('\r');
            int marker = line.IndexOf("Dest filename: ", StringComparison.Ordinal);
            if (marker >= 0) result.CurrentFile = line.Substring(marker + "Dest filename: ".Length).Trim();
            if (line.EndsWith("Successfully installed the file.", StringComparison.Ordinal)) result.CompletedFiles++;
        }
        return result;
    }
    public static InstallerProgress ReadInstallerProgress(string path) {
        try {
            // ReadWrite and Delete sharing let the log be read while the installer still holds it
            // open. IO or access failures return null instead of throwing, so callers must treat
            // null as "no reading this time".
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) {
                return ParseInstallerProgress(reader.ReadToEnd());
            }
        } catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
    public static async Task<ProcessResult> RunProcess(string executable, string arguments,
                                                       string workingDirectory,
                                                       CancellationToken cancellation,
                                                       Action<int> progress = null) {
        ProcessStartInfo startInfo = new ProcessStartInfo(executable, arguments) {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        using (Process process = new Process { StartInfo = startInfo }) {
            process.Start();
            // Closing stdin at once means a child that asks for input sees end of input instead of
            // waiting.
            process.StandardInput.Close();
            // Cancellation kills the child. The HasExited test and the swallowed
            // InvalidOperationException cover a process that has already ended.
            using (cancellation.Register(delegate {
                try { if (!process.HasExited) process.Kill(); }
                catch (InvalidOperationException) { }
            })) {
                // Both pipes are drained concurrently, so a full stderr or stdout buffer cannot
                // stall the child while the other is being read.
                Task<string> output = progress == null ? process.StandardOutput.ReadToEndAsync()
                    : ReadProgressOutput(process.StandardOutput, progress);
                Task<string> error = process.StandardError.ReadToEndAsync();
                await Task.Run(delegate { process.WaitForExit(); });
                string outputText = await output;
                string errorText = await error;
                // This check runs only after the process ends and its output is collected, so a
                // killed run surfaces as OperationCanceledException rather than as a result
                // carrying the kill's exit code.
                cancellation.ThrowIfCancellationRequested();
                // Stdout and stderr are joined with a newline. When progress is requested, the
                // stdout part is only the tail kept by ReadProgressOutput.
                return new ProcessResult { ExitCode = process.ExitCode,
                    Output = outputText + "\n" + errorText };
            }
        }
    }

    /// <summary>
    /// Reads stdout in 4096-character chunks, keeping a bounded copy for the result and feeding
    /// every chunk to the 7-Zip progress parser.
    /// </summary>
    static async Task<string> ReadProgressOutput(StreamReader reader, Action<int> report) {
        SevenZipProgressParser parser = new SevenZipProgressParser();
        StringBuilder captured = new StringBuilder();
        char[] buffer = new char[4096];
        int count;
        while ((count = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0) {
            captured.Append(buffer, 0, count);
            // Once more than 128 KiB has been captured, only the newest 64 KiB is kept, so memory
            // stays bounded and the returned text is the end of the output.
            if (captured.Length > 128 * 1024) captured.Remove(0, captured.Length - 64 * 1024);
            parser.Feed(buffer, count, report);
        }
        return captured.ToString();
    }

    public async Task<string> Prepare(string[] parts, string downloads, string target,
                                      Action<string> progress, CancellationToken cancellation,
                                      Action<InstallStage, int?> stageProgress = null) {
        if (!File.Exists(SevenZip))
            throw new FileNotFoundException(I18n.T("缺少解压组件，请重新解压完整的安装助手文件夹。"), SevenZip);
        if (stageProgress != null) stageProgress(InstallStage.Verify, null);
        PackageRules.CheckTarget(target, downloads);
        // There must be exactly PartCount parts, with the part at index i numbered i + 1, so gaps,
        // duplicates and wrong order are all rejected.
        if (parts.Length != PackageRules.PartCount || parts.Where((p, i) => PackageRules.PartNumber(p) != i + 1).Any())
            throw new InvalidDataException(I18n.T("需要完整的 8 个 SPFL27 分卷。"));
        foreach (string part in parts) {
            cancellation.ThrowIfCancellationRequested();
            if (!File.Exists(part) || !PackageRules.IsRar(part))
                throw new InvalidDataException(I18n.T("分卷不是完整的 RAR 文件：") + Path.GetFileName(part));
        }
        // Reparse ancestry is checked before and after creating the work folder, so neither the
        // downloads path nor the new folder passes through a link.
        PackageRules.RejectReparseAncestors(downloads);
        string workRoot = Path.Combine(downloads, ".fl27-work");
        Directory.CreateDirectory(workRoot);
        PackageRules.RejectReparseAncestors(workRoot);
        // The local timestamp plus eight hex digits of a new GUID keeps folders distinct even for
        // runs started in the same second.
        StagingDirectory = Path.Combine(workRoot,
            DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(StagingDirectory);
        string firstPart = Path.Combine(StagingDirectory, PackageRules.PartName(1));
        progress(I18n.T("正在整合分卷文件…"));
        foreach (string part in parts) {
            cancellation.ThrowIfCancellationRequested();
            // Each part is placed under its canonical part name, so 7-Zip can find every volume in
            // sequence from firstPart.
            string destination = Path.Combine(StagingDirectory, PackageRules.PartName(PackageRules.PartNumber(part)));
            // A hard link avoids using the disk space twice. If linking fails, the part is copied,
            // after checking space for its size plus 1 GiB.
            if (!NativeFiles.CreateHardLink(destination, part, IntPtr.Zero)) {
                PackageRules.CheckSpace(StagingDirectory, new FileInfo(part).Length + 1024L * 1024 * 1024);
                await CopyFile(part, destination, cancellation);
            }
        }
        progress(I18n.T("正在读取文件清单…"));
        // The technical listing lets CheckListing return the compressed total that the space
        // checks below rely on.
        ProcessResult listing = await RunProcess(SevenZip, "l -slt -sccUTF-8 -- " + PackageRules.Quote(firstPart),
                                    StagingDirectory, cancellation);
        if (listing.ExitCode != 0) throw new InvalidDataException(I18n.T("无法读取压缩包文件清单。") + "\n" + Tail(listing.Output));
        long compressed = PackageRules.CheckListing(listing.Output);
        const long outputReserve = 1024L * 1024 * 1024;
        const long uncompressedLimit = 40L * 1024 * 1024 * 1024;
        bool sameVolume = string.Equals(Path.GetPathRoot(target), Path.GetPathRoot(downloads),
            StringComparison.OrdinalIgnoreCase);
        // Downloads needs the compressed size plus the 1 GiB reserve, and also the 40 GiB limit
        // when the target shares its root. For example, 30 GiB compressed on one drive requires 71
        // GiB. The checked block turns overflow into an exception instead of wrapping.
        PackageRules.CheckSpace(downloads, checked(compressed + outputReserve + (sameVolume ? uncompressedLimit : 0L)));
        if (!sameVolume) PackageRules.CheckSpace(target, uncompressedLimit + outputReserve);
        progress(I18n.T("正在校验全部 8 个分卷，请稍候…"));
        if (stageProgress != null) stageProgress(InstallStage.Verify, 0);
        ProcessResult test = await RunProcess(SevenZip, "t -y -sccUTF-8 -bsp1 -bso1 -bse2 -- " + PackageRules.Quote(firstPart),
                                 StagingDirectory, cancellation, percent => {
                                     // The value is capped at 99 so that 100 is reported only
                                     // after the exit code confirms success.
                                     if (stageProgress != null) stageProgress(InstallStage.Verify, Math.Min(99, percent));
                                 });
        if (test.ExitCode != 0) throw new InvalidDataException(I18n.T("分卷完整性校验失败，未开始安装。\n") + Tail(test.Output));
        if (stageProgress != null) stageProgress(InstallStage.Verify, 100);
        // 解压到暂存目录，不写入用户的游戏安装目录。
        string extractDir = Path.Combine(StagingDirectory, "extracted");
        Directory.CreateDirectory(extractDir);
        progress(I18n.T("正在自动解压，完成后将接续原版安装…"));
        if (stageProgress != null) stageProgress(InstallStage.Extract, 0);
        ProcessResult extract = await RunProcess(SevenZip,
            "x -y -sccUTF-8 -bsp1 -bso1 -bse2 -o" + PackageRules.Quote(extractDir) + " -- " + PackageRules.Quote(firstPart),
            StagingDirectory, cancellation, percent => {
                if (stageProgress != null) stageProgress(InstallStage.Extract, Math.Min(99, percent));
            });
        if (extract.ExitCode != 0) throw new InvalidDataException(I18n.T("解压失败，原始下载文件已保留。\n") + Tail(extract.Output));
        // Any link anywhere in the extracted tree stops the install before a setup file is chosen.
        CheckExtractedTree(extractDir);
        string[] setups = Directory.GetFiles(extractDir, "SPFL27_setup.exe", SearchOption.AllDirectories);
        // Exactly one match anywhere in the tree is required; zero or several matches both stop
        // the install.
        if (setups.Length != 1) throw new InvalidDataException(I18n.T("解压结果中未找到唯一的 SPFL27_setup.exe，已停止自动安装。"));
        cancellation.ThrowIfCancellationRequested();
        if (stageProgress != null) stageProgress(InstallStage.Extract, 100);
        return setups[0];
    }

    static async Task CopyFile(string source, string destination, CancellationToken cancellation) {
        // CreateNew makes the copy fail if the destination already exists, rather than overwrite
        // it.
        using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true))
        using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true))
            await input.CopyToAsync(output, 1024 * 1024, cancellation);
    }
    /// <summary>
    /// Recursion never enters a linked directory, because the reparse flag is tested and throws
    /// before the directory flag.
    /// </summary>
    static void CheckExtractedTree(string root) {
        foreach (string child in Directory.EnumerateFileSystemEntries(root)) {
            FileAttributes attributes = File.GetAttributes(child);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException(I18n.T("解压结果含有链接，已停止安装。"));
            if ((attributes & FileAttributes.Directory) != 0) CheckExtractedTree(child);
        }
    }

    /// <summary>
    /// Scans the file in 64 KiB chunks as ASCII for the marker text. The last 64 characters carry
    /// over, so a marker split across a chunk boundary is still found.
    /// </summary>
    public static bool IsInno(string path) {
        using (FileStream stream = File.OpenRead(path)) {
            byte[] buffer = new byte[64 * 1024]; string carry = "";
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
                string text = carry + Encoding.ASCII.GetString(buffer, 0, count);
                if (text.Contains("Inno Setup Setup Data")) return true;
                carry = text.Substring(Math.Max(0, text.Length - 64));
            }
        }
        return false;
    }
    /// <summary>
    /// Builds a silent Inno Setup command line with message boxes and restarts suppressed. Exit
    /// code 3010 signals that a restart is needed, and the target directory and log path are
    /// quoted.
    /// </summary>
    public static string InnoArguments(string target, string log) {
        return "/SP- /SILENT /SUPPRESSMSGBOXES /NORESTART /RESTARTEXITCODE=3010 /DIR=" +
               PackageRules.Quote(target) + " /LOG=" + PackageRules.Quote(log);
    }

    /// <summary>
    /// Starts the installer through the shell with its own folder as the working directory, waits
    /// on a pool thread, and returns its exit code, such as 3010 from InnoArguments.
    /// </summary>
    public static async Task<int> LaunchInstaller(string path, string arguments) {
        ProcessStartInfo startInfo = new ProcessStartInfo(path, arguments) {
            UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) };
        using (Process process = Process.Start(startInfo)) {
            if (process == null) throw new IOException(I18n.T("无法启动原版安装程序。"));
            await Task.Run(delegate { process.WaitForExit(); });
            return process.ExitCode;
        }
    }
    /// <summary>
    /// Keeps the last 1800 characters of tool output so that error messages stay short.
    /// </summary>
    static string Tail(string value) { return value.Substring(Math.Max(0, value.Length - 1800)); }
}
}
