/*
 * Checks that Log.WriteLogEntry appends a line to 日志.txt in the working directory. The line holds
 * a date-and-time stamp, the source and the message, separated by single spaces.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace fenriFen.Tests
{
    public class LogTests
    {
        [Fact]
        public void WriteLogEntry_appends_a_timed_line_to_the_log_file()
        {
            // A fresh GUID marks the line, so earlier entries or lines from other tests are not
            // mistaken for it.
            string marker = Guid.NewGuid().ToString("N");
            Log.WriteLogEntry("LogTests()", marker);

            string last = File.ReadAllLines("日志.txt").Last(l => l.Contains(marker));
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d LogTests\(\) " + marker + "$"), last);
        }
    }
}
