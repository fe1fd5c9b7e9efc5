// Stand-in for Windows Explorer (explorer.exe "PATH"): prints the names in the folder, one per line.
using System;
using System.IO;

namespace ExplorerStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A path with spaces may arrive split into several arguments.
            string path = string.Join(" ", args).Trim('"');
            if (!Directory.Exists(path))
            {
                Console.Error.WriteLine("The folder does not exist: " + path);
                return 1;
            }
            string[] entries = Directory.GetFileSystemEntries(path);
            Array.Sort(entries, StringComparer.Ordinal);
            foreach (string entry in entries) Console.WriteLine(Path.GetFileName(entry));
            return 0;
        }
    }
}
