// Stand-in for 7-Zip's console program (7z.exe): lists, tests and extracts multi-volume RAR
// archives for the installer's Prepare step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Readers.Rar;

namespace SevenZipStub
{
    public static class Program
    {
        static readonly TextWriter Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        static readonly TextWriter Error = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
        // Characters of the progress text now on screen, and the percentage they show.
        static int shown, last = -1;

        public static int Main(string[] args)
        {
            // Switches come before "--"; the archive is the first plain argument.
            string command = args.Length > 0 ? args[0] : "";
            string output = null, archive = null;
            bool plain = false;
            // Every switch other than -o is skipped, so -y, -p and -slt have no effect in this
            // stub, whereas 7-Zip acts on each of them.
            foreach (string arg in args.Skip(1))
            {
                if (!plain && arg == "--") plain = true;
                else if (!plain && arg.StartsWith("-o", StringComparison.Ordinal)) output = arg.Substring(2);
                else if (!plain && arg.StartsWith("-", StringComparison.Ordinal)) continue;
                else if (archive == null) archive = arg;
            }
            // Only l, t and x are accepted here, and x without -o fails with exit code 7, whereas
            // 7-Zip extracts into the current folder when -o is absent.
            if (!new[] { "l", "t", "x" }.Contains(command) || archive == null || (command == "x" && string.IsNullOrEmpty(output)))
            {
                Error.WriteLine("Command Line Error: expected l, t or x with an archive (and -oDIR for x).");
                return 7;
            }
            try
            {
                List<string> volumes = FindVolumes(archive);
                Out.WriteLine("7-Zip stand-in (SharpCompress)");
                Out.WriteLine();
                if (command == "l") List(archive, volumes);
                else Read(volumes, command == "x" ? output : null);
                return 0;
            }
            catch (Exception e)
            {
                Error.WriteLine();
                Error.WriteLine("ERROR: " + archive + Environment.NewLine + e.GetType().Name + ": " + e.Message);
                return 2;
            }
        }

        static List<string> FindVolumes(string first)
        {
            if (!File.Exists(first)) throw new FileNotFoundException("Cannot open the archive.", first);
            List<string> volumes = new List<string> { first };
            // name.part01.rar is followed by name.part02.rar and so on, with the same digit count.
            Match match = Regex.Match(first, @"^(.*\.part)(\d+)(\.rar)$", RegexOptions.IgnoreCase);
            if (!match.Success) return volumes;
            string digits = new string('0', match.Groups[2].Value.Length);
            for (long n = long.Parse(match.Groups[2].Value) + 1; ; n++)
            {
                string next = match.Groups[1].Value + n.ToString(digits) + match.Groups[3].Value;
                if (!File.Exists(next)) break;
                volumes.Add(next);
            }
            if (WantsNextVolume(volumes[volumes.Count - 1])) throw new InvalidFormatException("Missing volume after " + volumes[volumes.Count - 1]);
            return volumes;
        }

        static bool WantsNextVolume(string path)
        {
            // Walks the RAR 4 blocks of the last volume to its end-of-archive block (type 0x7B),
            // whose flag 0x0001 says another volume follows. Other formats are not checked.
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                Stream stream = reader.BaseStream;
                if (!reader.ReadBytes(7).SequenceEqual(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 })) return false;
                while (stream.Position + 7 <= stream.Length)
                {
                    long start = stream.Position;
                    reader.ReadUInt16();
                    byte type = reader.ReadByte();
                    int flags = reader.ReadUInt16(), size = reader.ReadUInt16();
                    if (type == 0x7B) return (flags & 1) != 0;
                    // Encrypted headers cannot be walked.
                    if (size < 7 || (type == 0x73 && (flags & 0x80) != 0)) return false;
                    // A long block adds a data size; a large file header also has its high 32 bits at offset 32.
                    long data = (flags & 0x8000) != 0 ? reader.ReadUInt32() : 0;
                    if (type == 0x74 && (flags & 0x100) != 0 && size >= 36)
                    {
                        stream.Position = start + 32;
                        data += (long)reader.ReadUInt32() << 32;
                    }
                    stream.Position = start + size + data;
                }
            }
            return false;
        }

        /// <summary>
        /// This always prints the technical listing that 7-Zip prints only with -slt; without that
        /// switch, 7-Zip's l prints a table.
        /// </summary>
        static void List(string first, List<string> volumes)
        {
            using (RarArchive archive = RarArchive.Open(volumes.Select(v => new FileInfo(v)), new ReaderOptions()))
            {
                Out.WriteLine("Listing archive: " + first);
                Out.WriteLine();
                Out.WriteLine("--");
                Out.WriteLine("Path = " + first);
                // This is always Rar here, while 7-Zip reports Rar5 for RAR 5 archives.
                Out.WriteLine("Type = Rar");
                Out.WriteLine("Physical Size = " + new FileInfo(first).Length);
                Out.WriteLine("Solid = " + (archive.IsSolid ? "+" : "-"));
                Out.WriteLine("Volumes = " + volumes.Count);
                Out.WriteLine();
                Out.WriteLine("----------");
                foreach (RarArchiveEntry entry in archive.Entries)
                {
                    Out.WriteLine("Path = " + entry.Key);
                    Out.WriteLine("Folder = " + (entry.IsDirectory ? "+" : "-"));
                    Out.WriteLine("Size = " + entry.Size);
                    Out.WriteLine("Packed Size = " + entry.CompressedSize);
                    if (entry.LastModifiedTime.HasValue) Out.WriteLine("Modified = " + entry.LastModifiedTime.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                    Out.WriteLine("Attributes = " + Attributes(entry.Attrib ?? 0, entry.IsDirectory));
                    Out.WriteLine("CRC = " + entry.Crc.ToString("X8"));
                    if (!string.IsNullOrEmpty(entry.LinkTarget)) Out.WriteLine("Symbolic Link = " + entry.LinkTarget);
                    Out.WriteLine();
                }
                if (!archive.IsComplete) throw new InvalidFormatException("Unexpected end of archive: a volume is missing.");
            }
        }

        static string Attributes(int value, bool directory)
        {
            // A Unix mode carries a file type (regular, directory or link) in bits 12-15; anything
            // else is read as Windows attributes.
            int type = value & 0xF000;
            bool unix = (value & ~0xFFFF) == 0 && (type == 0x8000 || type == 0x4000 || type == 0xA000);
            if (unix)
            {
                StringBuilder mode = new StringBuilder(type == 0x4000 ? "d" : type == 0xA000 ? "l" : "-");
                for (int bit = 8; bit >= 0; bit--) mode.Append((value & (1 << bit)) != 0 ? "rwx"[(8 - bit) % 3] : '-');
                return (directory || type == 0x4000 ? "D" : "A") + " " + mode;
            }
            string text = ((value & 1) != 0 ? "R" : "") + ((value & 2) != 0 ? "H" : "") + ((value & 4) != 0 ? "S" : "")
                + (directory || (value & 0x10) != 0 ? "D" : "") + ((value & 0x20) != 0 ? "A" : "");
            return (value & 0x400) != 0 ? text + " Reparse" : text;
        }

        static void Read(List<string> volumes, string output)
        {
            long total;
            using (RarArchive archive = RarArchive.Open(volumes.Select(v => new FileInfo(v)), new ReaderOptions()))
            {
                if (!archive.IsComplete) throw new InvalidFormatException("Unexpected end of archive: a volume is missing.");
                total = archive.Entries.Sum(e => e.Size);
            }
            Out.WriteLine((output == null ? "Testing" : "Extracting") + " archive: " + volumes[0]);
            long done = 0;
            Progress(0);
            List<Stream> streams = volumes.Select(v => (Stream)File.OpenRead(v)).ToList();
            try
            {
                // The reader checks each entry's data CRC once its last byte has been read.
                using (RarReader reader = RarReader.Open(streams, new ReaderOptions()))
                {
                    byte[] buffer = new byte[1 << 16];
                    while (reader.MoveToNextEntry())
                    {
                        IEntry entry = reader.Entry;
                        string target = output == null ? null : Target(output, entry.Key);
                        if (entry.IsDirectory)
                        {
                            if (target != null) Directory.CreateDirectory(target);
                            continue;
                        }
                        if (target != null) Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // File.Create overwrites an existing file without asking, whereas 7-Zip
                        // asks first unless -y or an -ao switch is given.
                        using (Stream input = reader.OpenEntryStream())
                        using (Stream file = target == null ? Stream.Null : File.Create(target))
                        {
                            long left = entry.Size;
                            int count;
                            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                file.Write(buffer, 0, count);
                                left -= count;
                                done += count;
                                Progress(total == 0 ? 100 : (int)(done * 100 / total));
                            }
                            if (left != 0) throw new InvalidFormatException("Unexpected end of data: " + entry.Key);
                        }
                        if (target != null && entry.LastModifiedTime.HasValue) File.SetLastWriteTime(target, entry.LastModifiedTime.Value);
                    }
                }
            }
            finally
            {
                foreach (Stream stream in streams) stream.Dispose();
            }
            Progress(100);
            Out.Write(new string('\b', shown) + new string(' ', shown) + new string('\b', shown));
            Out.WriteLine();
            Out.WriteLine("Everything is Ok");
        }

        static string Target(string root, string key)
        {
            // Both separator styles split the name; absolute paths and ".." segments are refused.
            string[] parts = key.Split('/', '\\');
            if (parts.Any(p => p.Length == 0 || p == "..") || key.Contains(":"))
                throw new InvalidFormatException("Unsafe path in archive: " + key);
            return Path.Combine(root, Path.Combine(parts));
        }

        static void Progress(int percent)
        {
            // Like -bsp1: the percentage is redrawn in place with backspaces.
            if (percent == last) return;
            last = percent;
            string text = percent.ToString().PadLeft(3) + "%";
            Out.Write(new string('\b', shown) + text);
            shown = text.Length;
        }
    }
}
