/*
 * Writes timestamped one-line entries to the console and appends them to a file named after the
 * executable, rotating that file once it exceeds 512000 bytes. Each write reopens the file, so no
 * handle is held between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DataTranLib
{
    public class Log
    {
        /// <summary>
        /// This is a relative path: for App.exe it is App.log in the current working directory.
        /// </summary>
        static readonly string path = string.Format("{0}.log",Path.GetFileNameWithoutExtension(Application.ExecutablePath));
        #region 方法
        public static void Error(object sender,string msg)
        {
            PrintLine(Level.Error, sender, msg);
        }
        public static void Error(object sender, Exception ex)
        {
            PrintLine(Level.Error, sender, ex.Message);
        }
        public static void Warning(object sender, string msg)
        {
            PrintLine(Level.Warning, sender, msg);
        }
        public static void Info(object sender, string msg)
        {
            PrintLine(Level.Info, sender, msg);
        }

        #endregion
        #region 私有方法
        private static void PrintLine(Level level, object sender, string msg)
        {
            var t= DateTime.Now.ToString("yyMMdd HH:mm:ss.fff");
            // Each dotted prefix is cut to its first letter, so DataTranLib.Importer becomes
            // D.Importer; a null sender gives an empty name.
            Regex reg = new Regex(@"\b([_a-zA-Z])\w+\.");//正则表达表达式去掉类型前的全路径名
            string m = reg.Replace(sender?.ToString() ?? "", "$1.");
            // None and Info both print as I.
            char l = (level == Level.Warning ? 'W' : level == Level.Error ? 'E' : 'I');
            Console.WriteLine($"{t} {l} {m}: {msg}\r\n");
            Append($"{t} {l} {m}: {msg}\r\n");//输出日志到文件
        }


        private static void Append(string msg)
        {
            if(!File.Exists(path)) File.Create(path).Close();
            SafeWrite(msg);
            BackupAndDeleteWhenOversize(512000);//文件大小超过阈值时备份旧日志
        }

        private static void SafeWrite(string msg)
        {
            // FileShare.ReadWrite lets this open succeed while other processes have the log open
            // for reading or writing.
            using (FileStream fs=File.Open(path, FileMode.Append,FileAccess.Write,FileShare.ReadWrite))
            using (StreamWriter sw=new StreamWriter(fs))
            {
                sw.Write(msg);
                sw.Close();
                fs.Close();
            }
        }
        private static void BackupAndDeleteWhenOversize(int size)
        {
            FileInfo info=new FileInfo(path);
            if (info.Length > size)
            {
                // Only one backup is kept: App.log is renamed to App.~log, replacing the previous
                // backup.
                string backupPath = path.Replace(".log", ".~log");
                File.Delete(backupPath);
                File.Move(path, backupPath);
                File.Create(path).Close();
            }
        }
        #endregion
        #region 内部类型
        enum Level
        {
            None,
            Error,
            Warning,
            Info
        }
        #endregion
    }
}
