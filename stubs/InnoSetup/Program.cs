// Stand-in for the game's Inno Setup installer (SPFL27_setup.exe): copies the files beside it into
// the /DIR folder and writes an Inno-style /LOG.
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace InnoSetupStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string target = null, log = null;
            foreach (string arg in args)
            {
                // Switches are case-insensitive; /SP-, /SILENT and the other flags need no action.
                if (arg.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)) target = arg.Substring(5).Trim('"');
                else if (arg.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase)) log = arg.Substring(5).Trim('"');
            }
            if (string.IsNullOrWhiteSpace(target))
            {
                Console.Error.WriteLine("Setup needs /DIR=path.");
                // Inno Setup uses 1 when setup fails to initialize.
                return 1;
            }
            string self = Path.GetFullPath(Assembly.GetEntryAssembly().Location);
            string source = Path.GetDirectoryName(self);
            StreamWriter writer = null;
            try
            {
                if (log != null)
                {
                    // Shared access lets the installer read the log while it grows.
                    writer = new StreamWriter(new FileStream(log, FileMode.Create, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false)) { AutoFlush = true };
                    Log(writer, "Log opened. (stand-in)");
                }
                Directory.CreateDirectory(target);
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    if (string.Equals(Path.GetFullPath(file), self, StringComparison.Ordinal)) continue;
                    string destination = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    Log(writer, "Dest filename: " + destination);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(file, destination, true);
                    Log(writer, "Successfully installed the file.");
                }
                Log(writer, "Installation process succeeded.");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Setup failed: " + e.Message);
                Log(writer, "Fatal exception during installation: " + e.Message);
                // Inno Setup uses 4 for a fatal error during the installation itself.
                return 4;
            }
            finally
            {
                if (writer != null) writer.Dispose();
            }
        }

        static void Log(StreamWriter writer, string text)
        {
            if (writer != null) writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "   " + text);
        }
    }
}
