/*
 * Appends timestamped lines to the logFile path, resolved against the process's current directory.
 * Both entry points share the static writer field and open and close the file on every call. log
 * writes a method name and a message and lets I/O errors escape after its finally block. log1
 * writes only the message and swallows errors.
 */
using System;
using System.IO;
using System.Text;

namespace fenriFen
{
    /// <summary>
    /// 写日志类
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// 写文件
        /// </summary>
        private static StreamWriter writer;
        /// <summary>
        /// 日志文件名称
        /// </summary>
        static string logFile = "日志.txt";

        private static FileStream fileStream = null;

        public static void log(string MethodName, string info)
        {
            try
            {
                FileInfo fdlq = new FileInfo(logFile);
                if (!fdlq.Exists)
                {
                    fileStream = fdlq.Create();//访问方式
                    writer = new StreamWriter(fileStream);
                }
                else
                {
                    fileStream = fdlq.Open(FileMode.Append, FileAccess.Write);//访问方式
                    writer = new StreamWriter(fileStream);
                }

                // The line is the timestamp, the method name and the message, separated by single
                // spaces.
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + MethodName + " " + info);

            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                    writer.Dispose();
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }
        }
        
        public static void log1(string info)
        {
            try
            {
                FileInfo fdlq = new FileInfo(logFile);
                if (!fdlq.Exists)
                {
                    // Both branches append (second argument true), and StreamWriter creates the
                    // file when it is absent. Encoding.Default differs from the StreamWriter
                    // default used in log, so the two methods may write different encodings.
                    writer = new StreamWriter(logFile, true, System.Text.Encoding.Default);//如果==false 那么写入时会覆盖原来的数据
                }
                else
                {
                    writer = new StreamWriter(logFile, true, System.Text.Encoding.Default);//如果==false 那么写入时会覆盖原来的数据
                }
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + info);

            }
            catch
            {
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

        public static void CreateDirectory(string infoPath)
        {
            DirectoryInfo di = Directory.GetParent(infoPath);
            if (!di.Exists)
            {
                di.Create();
            }
        }
    }
}
