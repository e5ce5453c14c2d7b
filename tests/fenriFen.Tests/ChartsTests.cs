/*
 * Checks that a sensor with no threshold row still gets its reading into the chart data. The test
 * inserts a sensor and one reading under a fixed czId, then calls the private static
 * Charts_comm.GetLine8FromJCSBRecordTest through reflection. xUnit disposes the instance after the
 * test, and Dispose deletes the rows by that czId.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DevExpress.Xpf.Charts;
using Xunit;

namespace fenriFen.Tests
{
    /// <summary>The readings behind a sensor's history chart.</summary>
    public class ChartsTests : IDisposable
    {
        /// <summary>
        /// Every inserted row carries this czId, and cleanup deletes by it.
        /// </summary>
        const int Cz = 9110;

        public void Dispose()
        {
            Db.Exec("delete from jcsb_recordtest where czId=@p0", Cz);
            Db.Exec("delete from jcsbb where czId=@p0", Cz);
        }

        [Fact]
        public void A_sensor_without_a_threshold_row_still_charts_its_readings()
        {
            // The value returned by the insert becomes the reading's jcsbId and the sensor
            // argument below.
            long sensor = Db.Exec("insert into jcsbb(sbId, sbmc, wzmc, czId) values(1, '温湿度', '机房', @p0)", Cz);
            Db.Exec("insert into jcsb_recordtest(TestTime, jcsbId, TestTypeId, sz1, MAX_sz1, MIN_sz1, czId) values(now(), @p0, 2, 25, 26, 24, @p1)", sensor, Cz);
            // The live path draws into a WPF chart; this is the query it draws from.
            var read = typeof(Charts_comm).GetMethod("GetLine8FromJCSBRecordTest", BindingFlags.NonPublic | BindingFlags.Static);
            var points = new List<List<SeriesPoint>>();

            // The time window runs one day on either side of now, so it covers the reading stamped
            // now(); the return value is the row count.
            int rows = (int)read.Invoke(null, new object[] { Cz, (int)sensor, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), points, null, null });

            Assert.Equal(1, rows);
            // Series 0 holds threshold points; series 3 holds the readings.
            Assert.Empty(points[0]);   // no threshold
            Assert.Single(points[3]);  // the reading
        }
    }
}
