using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

// The tests share AppState statics (station id, relay server) and one database.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace fenriFen.Tests
{
    /// <summary>Arranges and checks rows with plain MySql calls, apart from the code under test.</summary>
    static class Db
    {
        static string ConString => ConfigurationManager.ConnectionStrings["default"].ConnectionString;

        /// <summary>Runs one statement; returns the id of the row it inserted, if any.</summary>
        public static long Exec(string sql, params object[] args)
        {
            using (var con = new MySqlConnection(ConString))
            {
                con.Open();
                var cmd = new MySqlCommand(sql, con);
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                cmd.ExecuteNonQuery();
                return cmd.LastInsertedId;
            }
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (var con = new MySqlConnection(ConString))
            {
                con.Open();
                var cmd = new MySqlCommand(sql, con);
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                return cmd.ExecuteScalar();
            }
        }

        public static long Count(string sql, params object[] args) => Convert.ToInt64(Scalar(sql, args));
    }

    static class Net
    {
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Reads exactly n bytes, or fails after 5 s.</summary>
        public static byte[] Read(TcpClient c, int n)
        {
            var buf = new byte[n];
            c.ReceiveTimeout = 5000;
            c.GetStream().ReadExactly(buf, 0, n);
            return buf;
        }

        /// <summary>True when nothing arrives within the wait.</summary>
        public static bool Silent(TcpClient c, int ms = 700)
        {
            Thread.Sleep(ms);
            return c.Available == 0;
        }

        public static T Wait<T>(System.Threading.Tasks.Task<T> t)
        {
            Assert.True(t.Wait(5000), "timed out");
            return t.Result;
        }
    }
}
