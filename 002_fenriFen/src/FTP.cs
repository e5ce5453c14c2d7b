/*
 * Lists file names in a folder on the FTP server at AppState.Server and AppState.FtpPort, which
 * the platform selector sets and which must be set before GetFiles runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace fenriFen
{
    public class FTP
    {
        public static List<string> GetFiles(string RequedstPath)
        {
            List<string> list = new List<string>();
            try
            {
                string url = "ftp://" + AppState.Server + ":" + AppState.FtpPort + "//" + RequedstPath;
                FtpWebRequest reqFTP = (FtpWebRequest)WebRequest.Create(new Uri(url));
                reqFTP.Credentials = new NetworkCredential("admin", "<ftp-password>");
                //设置方式为列出文件的详细信息
                reqFTP.Method = WebRequestMethods.Ftp.ListDirectoryDetails;

                System.Net.WebResponse response = reqFTP.GetResponse();
                System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream());
                string line = reader.ReadLine();
                while (line != null)
                {
                    if (!line.Contains("<DIR>"))
                    {
                        // Assumes a fixed-width listing where the name starts at character 39; a
                        // line shorter than that throws, which ends the loop and returns only the
                        // names gathered so far.
                        string msg = line.Substring(39).Trim();
                        list.Add(msg);
                    }
                    line = reader.ReadLine();
                }
                reader.Close();
                response.Close();
            }
            catch (Exception ex)
            {
                // Failures are only written to the console, so callers get an empty or partial
                // list rather than an exception.
                Console.WriteLine("获取文件出错：" + ex.Message);
            }

            return list;
        }
    }
}
