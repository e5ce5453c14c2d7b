/*
 * Plain data holder pairing a list of input file names with one output file name.
 */
using System.Collections.Generic;

namespace fenriFen.norrifen
{
    /// <summary>
    /// MP4 输入文件列表与输出文件
    /// </summary>
    public class MP4_In_Out
    {
        public List<string> l_File { get; set; }
        public string out_File { get; set; }
    }
}
