/*
 * Appends timestamped text lines to a log file named by logFile, resolved against the current
 * working directory, and offers a helper that creates a path's parent directory. Both writers open
 * and close the file on each call and silently ignore any I/O failure, so logging never throws to
 * the caller.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;

namespace fenriFen
{
    public static class Log
    {
        static string logFile = "日志.txt";
        private static FileStream fileStream = null;

        public static void WriteLogEntry(string MethodName, string info)
        {
            try
            {
                FileInfo file = new FileInfo(logFile);
                // Opens for append when the file exists and creates it otherwise;
                // FileShare.ReadWrite lets other handles keep the file open while this line is
                // written.
                using (FileStream fs = file.Exists ? file.Open(FileMode.Append, FileAccess.Write, FileShare.ReadWrite) : file.Create())
                {
                    using (StreamWriter writer = new StreamWriter(fs))
                    {
                        // Line format: timestamp (yyyy-MM-dd HH:mm:ss, 24-hour clock), method name
                        // and message, separated by spaces.
                        writer.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + MethodName + " " + info);
                        writer.Close();
                    }
                    fs.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Static writer reused by WriteLogLine; the finally block closes it after every call.
        /// </summary>
        private static StreamWriter writer;
        public static void WriteLogLine(string info)
        {
            try
            {
                try
                {
                    FileInfo file = new FileInfo(logFile);
                    if (!file.Exists)
                    {
                        // Append mode creates the file if it is missing; text is written with
                        // Encoding.Default, the platform's default encoding.
                        writer = new StreamWriter(logFile, true, System.Text.Encoding.Default);
                    }
                    else
                    {
                        writer = new StreamWriter(logFile, true, System.Text.Encoding.Default);
                    }
                    writer.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + info);
                }
                catch
                {
                }
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                    writer.Dispose();
                }
            }
        }

        /// <summary>
        /// 创建当前路径的文件夹
        /// </summary>
        /// <param name="infoPath"></param>
        public static void CreateDirectory(string infoPath)
        {
            // Only the parent of the given path is created, e.g. logs\a.txt creates logs;
            // DirectoryInfo.Create also creates any missing ancestors.
            DirectoryInfo fPath = Directory.GetParent(infoPath);
            if (!fPath.Exists)
            {
                fPath.Create();
            }
        }
    }
}
