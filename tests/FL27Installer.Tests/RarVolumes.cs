using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FL27Installer.Tests
{
    // Writes eight stored (uncompressed) RAR 4 volumes, SPFL27.part01.rar to SPFL27.part08.rar.
    internal static class RarVolumes
    {
        static readonly uint[] Table = Enumerable.Range(0, 256).Select(n => Enumerable.Range(0, 8)
            .Aggregate((uint)n, (c, k) => (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1)).ToArray();

        public static uint Crc(byte[] data, int start = 0)
        {
            uint c = 0xFFFFFFFF;
            for (int i = start; i < data.Length; i++) c = Table[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return ~c;
        }

        public static string[] Write(string directory, params KeyValuePair<string, byte[]>[] files)
        {
            return Write(directory, null, files);
        }

        /// <summary>
        /// Needs at least eight files; each lies whole in one volume and every volume gets one or
        /// more. The entry named link is stored as a Unix symbolic link whose data is its target.
        /// </summary>
        public static string[] Write(string directory, string link, params KeyValuePair<string, byte[]>[] files)
        {
            if (files.Length < 8) throw new ArgumentException("At least eight files are needed.");
            string[] paths = new string[8];
            for (int v = 0; v < 8; v++)
            {
                paths[v] = Path.Combine(directory, "SPFL27.part" + (v + 1).ToString("00") + ".rar");
                using (FileStream s = File.Create(paths[v]))
                {
                    s.Write(Encoding.ASCII.GetBytes("Rar!\x1A\x07\0"), 0, 7);
                    // Volume and new numbering flags; part 1 is also marked first volume.
                    Block(s, 0x73, v == 0 ? 0x0111 : 0x0011, new byte[6]);
                    for (int i = v * files.Length / 8; i < (v + 1) * files.Length / 8; i++)
                    {
                        byte[] name = Encoding.UTF8.GetBytes(files[i].Key), data = files[i].Value;
                        BinaryWriter w = new BinaryWriter(new MemoryStream());
                        // Sizes, host Unix, data CRC, DOS time 2026-01-01, version 2.9, store,
                        // name size and Unix mode.
                        w.Write(data.Length); w.Write(data.Length); w.Write((byte)3); w.Write(Crc(data));
                        w.Write(0x5C210000); w.Write((short)0x301D); w.Write((short)name.Length);
                        w.Write(files[i].Key == link ? 0xA1FF : 0x81A4); w.Write(name);
                        // A non-ASCII name is flagged Unicode and kept as UTF-8.
                        Block(s, 0x74, name.Length == files[i].Key.Length ? 0x8000 : 0x8200, ((MemoryStream)w.BaseStream).ToArray());
                        s.Write(data, 0, data.Length);
                    }
                    // End of archive; flag 1 on all but the last says another volume follows.
                    Block(s, 0x7B, v < 7 ? 1 : 0, new byte[0]);
                }
            }
            return paths;
        }

        static void Block(Stream s, byte type, int flags, byte[] body)
        {
            byte[] b = new byte[7 + body.Length];
            b[2] = type; b[3] = (byte)flags; b[4] = (byte)(flags >> 8);
            b[5] = (byte)b.Length; b[6] = (byte)(b.Length >> 8);
            body.CopyTo(b, 7);
            // The header CRC covers the type byte to the end of the header.
            uint crc = Crc(b, 2);
            b[0] = (byte)crc; b[1] = (byte)(crc >> 8);
            s.Write(b, 0, b.Length);
        }
    }
}
