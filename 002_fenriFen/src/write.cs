/*
 * Writes text lines to a file under the application's startup folder, named by the constructor
 * argument, and creates the file's parent folder first. Write appends, WriteOverwrite replaces the
 * contents, and WriteQuiet creates a new file or, if it exists, truncates it to the new line. Each
 * call opens and closes its own stream.
 */
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace fenriFen
{
   public class write
    {
        StreamWriter writer;
        private string logFile = "";
        FileStream fileStream = null;
        public string fileName = "";
        public write(string dm)
        {
            fileName = dm;
            // A name with subfolders, e.g. log\a.txt, points below the startup folder, which is
            // why the parent directory is created here.
            logFile = Application.StartupPath + "\\" + fileName;
            CreateDirectory(logFile);
        }
        public void Write(string info)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(logFile);
                // A missing file is created; an existing one is opened in Append mode, so each
                // call adds one line at the end.
                if (!fileInfo.Exists)
                {
                    fileStream = fileInfo.Create();
                    writer = new StreamWriter(fileStream);
                }
                else
                {
                    fileStream = fileInfo.Open(FileMode.Append, FileAccess.Write);
                    writer = new StreamWriter(fileStream);
                }
                writer.WriteLine(info);
            }
            catch
            {
                // Write swallows every exception: catch and finally both close the streams, and
                // the caller gets no error.
                if (writer != null)
                {
                    writer.Close();
                    writer.Dispose();
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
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
        /// <summary>
        /// Unlike Write, exceptions reach the caller after finally closes the streams;
        /// FileMode.Create truncates an existing file.
        /// </summary>
        public void WriteOverwrite(string info)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(logFile);
                if (!fileInfo.Exists)
                {
                    fileStream = fileInfo.Create();
                    writer = new StreamWriter(fileStream);
                }
                else
                {
                    fileStream = fileInfo.Open(FileMode.Create, FileAccess.Write);
                    writer = new StreamWriter(fileStream);
                }
                writer.WriteLine(info);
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
        public void WriteQuiet(string info)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(logFile);
                if (!fileInfo.Exists)
                {
                    // Append true on a missing file simply creates it; append false on an existing
                    // file truncates it, so the file keeps only this line. Encoding.Default is
                    // used here instead of the UTF-8 default of the stream-based writers.
                    writer = new StreamWriter(logFile, true, Encoding.Default);
                }
                else {
                    writer = new StreamWriter(logFile, false, Encoding.Default);

                }
                writer.WriteLine(info);
            }
            catch { }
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
            // GetParent gives the folder that holds infoPath, and Create also builds any missing
            // ancestor folders.
            DirectoryInfo info = Directory.GetParent(infoPath);
            if (!info.Exists)
            {
                info.Create();
            }
        }
    }
}
