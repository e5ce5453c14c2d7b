/*
 * Checks how each DBAPI helper reports success and failure. Scratch rows go into rwb under station
 * id 9101, so Dispose can remove exactly those rows after every test. Failure cases use a table
 * that does not exist and check each helper's own signal: -1, null, an exception, an empty string,
 * false or zero. The last test runs the login query against the seeded admin user on its own
 * connection, hashing the password with CameraCommands.MD5_JM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;
using DBAPI = fenriFen.DatabaseHelper.DBAPI;

namespace fenriFen.Tests
{
    /// <summary>DBAPI against the schema; scratch rows go to rwb under a station id of their own.</summary>
    public class DatabaseHelperTests : IDisposable
    {
        /// <summary>
        /// Every scratch row carries this station id, and Dispose deletes by it, so it must not be
        /// a real station's id.
        /// </summary>
        const int Cz = 9101;
        const string Bad = "select * from no_such_table";

        /// <summary>
        /// Runs after each test; deleting by czId removes rows inserted both by the test's own Db
        /// calls and by DBAPI.
        /// </summary>
        public void Dispose() => Db.Exec("delete from rwb where czId=@p0", Cz);

        void AddAB() => Db.Exec("insert into rwb(rwId, rwmc, czId) values('a','A',@p0),('b','B',@p0)", Cz);

        [Fact]
        public void ExecuteSQL_returns_rows_changed_and_minus_one_on_error()
        {
            // ExecuteSQL returns the affected-row count, 2 for the two-row insert, and returns -1
            // instead of throwing when a statement fails.
            Assert.Equal(2, DBAPI.ExecuteSQL($"insert into rwb(rwId, rwmc, czId) values('a','A',{Cz}),('b','B',{Cz})"));
            Assert.Equal(2, Db.Count("select count(*) from rwb where czId=@p0", Cz));
            Assert.Equal(-1, DBAPI.ExecuteSQL("insert into no_such_table values(1)"));
        }

        [Fact]
        public void GetTable_and_Query_return_rows_and_fail_their_own_way()
        {
            AddAB();
            var sql = $"select rwmc from rwb where czId={Cz} order by rwmc";
            // getTable keeps the query's order, here A then B.
            Assert.Equal(new[] { "A", "B" }, DBAPI.getTable(sql).Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()));
            Assert.Equal(2, DBAPI.Query(sql).Rows.Count);
            // The two read helpers differ on error: getTable gives null, while Query lets the
            // exception through.
            Assert.Null(DBAPI.getTable(Bad));
            Assert.ThrowsAny<Exception>(() => DBAPI.Query(Bad));
        }

        [Fact]
        public void GetSQLReturn_gives_first_value_or_empty_and_SQLHasRow_tells_rows()
        {
            AddAB();
            // getSQLReturn yields the first column of the first row, "A" under order by rwmc, and
            // an empty string when no row matches.
            Assert.Equal("A", DBAPI.getSQLReturn($"select rwmc from rwb where czId={Cz} order by rwmc"));
            Assert.Equal("", DBAPI.getSQLReturn($"select rwmc from rwb where czId={Cz} and rwmc='Z'"));
            // SQLHasRow takes a table name and a where clause; a missing table yields false rather
            // than an exception.
            Assert.True(DBAPI.SQLHasRow("rwb", $"czId={Cz} and rwmc='B'"));
            Assert.False(DBAPI.SQLHasRow("rwb", $"czId={Cz} and rwmc='Z'"));
            Assert.False(DBAPI.SQLHasRow("no_such_table", "1=1"));
        }

        [Fact]
        public void QueryEach_counts_rows_read_and_skips_rows_whose_reader_throws()
        {
            AddAB();
            var seen = new List<string>();
            // The callback throws on row A. QueryEach carries on to B, and its count includes only
            // the row handled without error, so n is 1.
            int n = DBAPI.QueryEach($"select rwmc from rwb where czId={Cz} order by rwmc", r =>
            {
                if (r[0].ToString() == "A") throw new InvalidOperationException();
                seen.Add(r[0].ToString());
            });
            Assert.Equal(1, n);
            Assert.Equal(new[] { "B" }, seen);
            // A failing query yields 0 rather than an exception.
            Assert.Equal(0, DBAPI.QueryEach(Bad, r => { }));
        }

        [Fact]
        public void TransactionOp_commits_all_or_nothing()
        {
            string Ins(string m) => $"insert into rwb(rwId, rwmc, czId) values('{m}','{m}',{Cz})";
            // The blank statement between the inserts does not fail the batch, and both inserts
            // are committed.
            Assert.True(DBAPI.transactionOp(new List<string> { Ins("A"), " ", Ins("B") }));
            Assert.Equal(2, Db.Count("select count(*) from rwb where czId=@p0", Cz));

            // The second statement fails, so the insert of C is rolled back with it and no C row
            // remains.
            Assert.False(DBAPI.transactionOp(new List<string> { Ins("C"), "insert into no_such_table values(1)" }));
            Assert.Equal(0, Db.Count("select count(*) from rwb where czId=@p0 and rwmc='C'", Cz));
        }

        [Fact]
        public void Login_query_finds_the_seeded_admin_only_with_the_right_password_hash()
        {
            // The SQL of Frm_Login.regbtn_Click.
            const string login = "select a.ID,u_name, userName, u_role,case when ifnull(a.RoleID,'0')='0' then u_gnmk else c.gnmk end as u_gnmk,u_dwd,u_cj,u_gq,u_cz, settings, b.tz_Path from users a LEFT JOIN sys_cz b ON a.u_cz = b.ID LEFT JOIN roles c ON a.RoleID = c.id where u_name = @u_name and u_pass = @u_pass";
            // Confirms that DBAPI reaches the database before the login query runs on a separate
            // connection built from DBConfig.ConString.
            Assert.Equal("1", DBAPI.getSQLReturn("select 1")?.ToString());
            using (var conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
            {
                conn.Open();
                bool Found(string pwd, out string modules, out string station)
                {
                    // A new command is made for each call on the one open connection; the reader
                    // is disposed before returning, because a MySQL connection allows only one
                    // open reader.
                    var cmd = new MySqlCommand(login, conn);
                    cmd.Parameters.AddWithValue("@u_name", "admin");
                    // The query compares stored hashes, so the plain password is hashed with
                    // MD5_JM before binding.
                    cmd.Parameters.AddWithValue("@u_pass", CameraCommands.MD5_JM(pwd));
                    using (var r = cmd.ExecuteReader())
                    {
                        // Out parameters must be assigned on every path, including the no-row
                        // return.
                        modules = station = null;
                        if (!r.Read()) return false;
                        modules = r["u_gnmk"].ToString();
                        station = r["u_cz"].ToString();
                        return true;
                    }
                }
                // admin with password admin matches and belongs to station 1.
                Assert.True(Found("admin", out var gnmk, out var cz));
                Assert.Contains("系统管理", gnmk); // modules come from the role, as RoleID is set
                Assert.Equal("1", cz);
                // "Admin" hashes to a different value, so no row matches.
                Assert.False(Found("Admin", out _, out _));
            }
        }
    }
}
