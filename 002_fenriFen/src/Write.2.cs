/*
 * Writes single lines of text to a log file whose path is fixed at construction, relative to the
 * application's startup folder. Each method opens the file, writes one line and closes it, so no
 * handle stays open between calls. log appends to the file. log2 and log1 leave the file holding
 * only the latest line. log and log1 swallow errors, while log2 lets them propagate after cleanup.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace fenriFen
{
    public class write
    {
        StreamWriter writer;
        string logFile = "";
        FileStream fileStream = null;
        public string fileName = "";
        public write(string dm)
        {
            fileName = dm;
            // For example, new write("logs\\a.txt") targets StartupPath\logs\a.txt, and
            // CreateDirectory then ensures StartupPath\logs exists before any write.
            logFile = System.Windows.Forms.Application.StartupPath + "\\" + fileName;
            CreateDirectory(logFile);
        }

        //info写入的日志
        public void log(string info)
        {
            try
            {

                // Existence is rechecked on every call, so a file deleted between calls is simply
                // recreated.
                FileInfo fileInfo = new FileInfo(logFile);
                //判断文件是否存在   
                if (!fileInfo.Exists)
                {                    
                    // FileInfo.Create makes a new empty file opened for read/write.
                    fileStream = fileInfo.Create();                 
                    writer = new StreamWriter(fileStream);
                }
                else
                {
                    //不是覆盖写入   
                    fileStream = fileInfo.Open(FileMode.Append, FileAccess.Write);                   
                    writer = new StreamWriter(fileStream);
                }
                //开始写入文件流  
                writer.WriteLine(info);

            }
            catch
            {
                // Exceptions are swallowed here, so callers never learn that a line was lost.
                // Closing again in finally is harmless, because StreamWriter and FileStream
                // tolerate repeated Close/Dispose.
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
                // Closing the writer flushes its buffer; without this the line might never reach
                // the file. The stream is closed only inside this check, so a stream opened before
                // a failed writer construction is closed only by the catch block.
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
        /// Truncates an existing file (FileMode.Create) before writing, so after each call the file
        /// contains just this one line. With no catch block, errors reach the caller once finally
        /// has closed the writer.
        /// </summary>
        public void log2(string info)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(logFile);
                //判断文件是否存在   
                if (!fileInfo.Exists)
                {

                    fileStream = fileInfo.Create();
                    //创建一个写入器
                    writer = new StreamWriter(fileStream);
                }
                else
                {

                    //覆盖文件流
                    fileStream = fileInfo.Open(FileMode.Create, FileAccess.Write);
                    //创建一个写入器
                    writer = new StreamWriter(fileStream);
                }
                //开始写入文件流  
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

        /// <summary>
        /// Both branches end with the file holding only info: a missing file is created through the
        /// append flag, and an existing one is overwritten because append is false.
        /// Encoding.Default is the system's default code page on .NET Framework.
        /// </summary>
        public void log1(string info)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(logFile);
                //判断文件是否存在   
                if (!fileInfo.Exists)
                {
                    //不是覆盖写入
                    writer = new StreamWriter(logFile, true, Encoding.Default);
                }
                else
                {
                    //覆盖文件
                    writer = new StreamWriter(logFile, false, Encoding.Default);
                }
                //开始写入文件流  
                writer.WriteLine(info);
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

        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="infoPath">需要创建的路径</param>
        public static void CreateDirectory(string infoPath)
        {
            // Takes the parent folder of the file path, so only the folder is created, never the
            // file itself.
            DirectoryInfo directoryInfo = Directory.GetParent(infoPath);
            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();//创建文件夹
            }
        }

       
    }
}
