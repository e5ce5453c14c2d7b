/*
 * Holds a list of input file paths and one output path.
 */
using System.Collections.Generic;

namespace fenriFen.norrifen
{
    public class MP4_In_Out
    {
        public List<string> l_File { get; set; }
        public string out_File { get; set; }
    }
}
