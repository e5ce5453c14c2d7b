/*
 * Writes timestamped, leveled lines to the console and to a log file named after the executable,
 * at a path relative to the working directory. Each line passes through PrintLine, which shortens
 * the sender's text. Append then creates the file if needed, appends the line and rotates the file
 * once it passes 512000 bytes.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DataTranLib
{
    public class Log
    {
        private static readonly string path = $"{Path.GetFileNameWithoutExtension(Application.ExecutablePath)}.log";
        private enum Level
        {
            None,
            Error,
            Warning,
            Info
        }
        public static void Error(object sender, String msg)
        {
            PrintLine(Level.Error, sender, msg);
        }
        public static void Error(object sender, Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            PrintLine(Level.Error, sender, ex.Message);
        }
        public static void Warning(object sender, String msg)
        {
            PrintLine(Level.Warning, sender, msg);
        }
        public static void Info(object sender, String msg)
        {
            PrintLine(Level.Info, sender, msg);
        }

        private static void PrintLine(Level level, object sender, String msg)
        {
            var t = DateTime.Now.ToString("yyMMdd HH:mm:ss.fff");
            // Shortens each dotted prefix to its first letter, so sender "DataTranLib.Importer"
            // becomes "D.Importer".
            var ss = new Regex(@"\b([_a-zA-Z])\w+\.");
            var s = $"{sender}";
            s = ss.Replace(s, "$1.");

            var l = 'I';
            switch (level)
            {
                case Level.Warning: l = 'W'; break;
                case Level.Error: l = 'E'; break;
                default: l = 'I'; break;
            }
            Console.WriteLine($"{t} {l} {s}: {msg}\r\n");
            Append($"{t} {l} {s}: {msg}\r\n");
        }
        private static void Append(string msg)
        {
            if (!File.Exists(path))
                File.Create(path).Close();

            // The size is checked after writing, so the line that crosses the limit ends up in the
            // backup file.
            SafeWrite(msg);
            BackupAndDeleteWhenOversize(512000);
        }

        private static void SafeWrite(string msg)
        {
            //System.IO.FileStream文件是否复用右边2个参数决定
            using (FileStream fileStream = File.Open(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                using (StreamWriter sw = new StreamWriter(fileStream))
                {
                    sw.Write(msg);
                    sw.Close();
                    fileStream.Close();
                }
            }
        }
        private static void BackupAndDeleteWhenOversize(int size)
        {
            var info = new FileInfo(path);
            if (info.Length > size)
            {
                // The previous backup is replaced: "App.log" moves to "App.~log", so at most one
                // backup exists, and a new empty log is created.
                var temp = path.Replace(".log", ".~log");
                System.IO.File.Delete(temp);
                System.IO.File.Move(path, temp);
                System.IO.File.Create(path).Close();
            }
        }
    }
}
