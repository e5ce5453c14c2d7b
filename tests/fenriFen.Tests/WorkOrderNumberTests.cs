using System;
using Xunit;

namespace fenriFen.Tests
{
    public class WorkOrderNumberTests
    {
        // Page_rygk takes the first 10 characters as zybh; Frm_ZYD reads it back with Convert.ToInt64.
        [Fact]
        public void New_work_order_number_reads_back_as_a_number()
        {
            string zybh = CameraCommands.GetGuid().Substring(0, 10);

            Assert.Equal(zybh, Convert.ToInt64(zybh).ToString());
        }
    }
}
