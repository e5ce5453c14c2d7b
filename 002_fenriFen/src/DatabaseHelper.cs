/*
 * Wraps MySQL access behind static helpers that each build their own connection from the
 * configured connection string, run one SQL text, and hand back a table, a reader, a scalar, a row
 * count or a success flag. DBConfig.ConString is read on every call, so all helpers share the same
 * connection settings. QueryEach and the getSQLReturn family all go through GetDataReader, which
 * opens the passed connection and ties its lifetime to the returned reader. Most helpers catch
 * failures and report them through a sentinel such as null, -1, "" or false, logging some through
 * Log.WriteLogEntry; Query instead logs and rethrows.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Configuration;

namespace fenriFen
{
    /// <summary>
    /// Container only; the helpers live in the nested DBConfig and DBAPI classes.
    /// </summary>
    class DatabaseHelper
    {
        public class DBConfig
        {
            public static string FileName = "向阳桥站.accdb";

            /// <summary>
            /// Looks up the entry named "default" in the application configuration's
            /// connectionStrings section on each access; when that entry is missing the
            /// null-conditional yields null instead of throwing.
            /// </summary>
            public static string ConString { get { return ConfigurationManager.ConnectionStrings["default"]?.ToString(); } }
        }

        public class DBAPI
        {
            /// <summary>
            /// Fills the table the caller passes in, so rows are added to whatever it already
            /// holds; the adapter opens and closes its own connection built from the configured
            /// string. On any failure the caller's variable is set to null, so callers must
            /// null-check it after the call.
            /// </summary>
            public static void getTable(string sql, ref DataTable dtable)
            {
                try
                {
                    MySqlDataAdapter adapter = new MySqlDataAdapter(sql, DatabaseHelper.DBConfig.ConString);
                    adapter.Fill(dtable);
                    adapter.Dispose();
                }
                catch
                {
                    dtable = null;
                }
            }

            /// <summary>
            /// Same as the ref overload but starts from a fresh table; returns null instead of
            /// throwing when the query or connection fails, and nothing is logged.
            /// </summary>
            public static DataTable getTable(string sql)
            {
                DataTable dtable = new DataTable();
                try
                {
                    MySqlDataAdapter adapter = new MySqlDataAdapter(sql, DatabaseHelper.DBConfig.ConString);
                    adapter.Fill(dtable);
                    adapter.Dispose();
                }
                catch
                {
                    dtable = null;
                }
                return dtable;
            }

            public static MySqlDataReader GetDataReader(MySqlConnection myConnection, string Sqlstr)
            {
                string sql = Sqlstr;
                MySqlDataReader mySqlDataReader = null;
                MySqlCommand myCommand;
                myCommand = new MySqlCommand(sql, myConnection);
                try
                {
                    // Closing first means the command always runs on a freshly opened connection,
                    // even if the caller left it open.
                    myConnection.Close();
                    myConnection.Open();
                    // A timeout of 0 lets the command wait without a time limit.
                    myCommand.CommandTimeout = 0;
                    // CommandBehavior.CloseConnection makes closing the reader close the
                    // connection too; on failure the error is logged and null is returned, which
                    // every caller in this class checks for.
                    mySqlDataReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection);
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntry("GetDataReader ", ex.Message);
                }
                return mySqlDataReader;
            }

            /// <summary>
            /// A MySqlException here is logged and rethrown as a plain Exception carrying only its
            /// message, so callers do see failures; other exception types pass through unlogged.
            /// The adapter opens the unopened connection for the fill, and the adapter and
            /// connection are both disposed on return.
            /// </summary>
            public static DataTable Query(string Sqlstr)
            {
                using (MySqlConnection mycon = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    string sql = Sqlstr;
                    MySqlCommand command = new MySqlCommand(Sqlstr, mycon);
                    using (MySqlDataAdapter da = new MySqlDataAdapter(command))
                    {
                        DataTable dt = new DataTable();
                        try
                        {
                            da.Fill(dt);
                        }
                        catch (MySqlException ex)
                        {
                            Log.WriteLogEntry("Query()", ex.Message);
                            throw new Exception(ex.Message);
                        }
                        return dt;
                    }
                }
            }

            /// <summary>
            /// 循环读取数据库数据
            /// </summary>
            /// <param name="sql"></param>
            /// <param name="readEach">读取单个数据的出来</param>
            /// <returns>总共多少行数据</returns>
            public static int QueryEach(string sql, Action<MySqlDataReader> readEach)
            {
                int count = 0;
                using (MySqlConnection con = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    MySqlDataReader sqlread = GetDataReader(con, sql);
                    // A null reader (the failure is already logged) or an empty result leaves
                    // count at 0.
                    if (sqlread?.HasRows ?? false)
                    {
                        while (sqlread.Read())
                        {
                            // count includes only rows whose callback finished; a row whose
                            // readEach throws is skipped silently and reading carries on with the
                            // next row.
                            try
                            {
                                readEach(sqlread);
                                ++count;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // Closing the reader also closes the connection through CloseConnection; the
                    // using block then disposes it.
                    sqlread?.Close();
                }
                return count;
            }

            /// <summary>
            /// 执行一句sql语句
            /// </summary>
            /// <param name="Sqlstr">要执行的sql语句</param>
            /// <returns></returns>
            public static int ExecuteSQL(string Sqlstr)
            {
                using (MySqlConnection mycon = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    // -1 marks a failed open or execution; otherwise the value is whatever
                    // ExecuteNonQuery returns.
                    int res = -1;
                    string Sql = Sqlstr;
                    MySqlCommand myCommand = new MySqlCommand(Sql, mycon);
                    try
                    {
                        mycon.Open();
                        res = myCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLogEntry("ExecuteSQL ", ex.Message);
                    }
                    return res;
                }
            }

            /// <summary>
            /// 获取一个返回值，如果sql语句有数据就返回sql语句的第一个数据，没有数据就返回""
            /// </summary>
            /// <param name="Sqlstr"></param>
            /// <returns></returns>
            public static object getSQLReturn(string Sqlstr)
            {
                try
                {
                    // The result is typed object: the first column of the first row as the
                    // provider returns it, "" when the reader is null or has no rows, and on an
                    // exception a string starting with "getSQLReturn:" followed by the message, so
                    // a failure comes back as a value and callers must tell these apart by
                    // content.
                    using (MySqlConnection mycon = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                    {
                        MySqlDataReader sqlread = GetDataReader(mycon, Sqlstr);
                        if (sqlread != null)
                        {
                            if (sqlread.HasRows)
                            {
                                // Only the first row is read; any further rows are ignored.
                                sqlread.Read();
                                return sqlread.GetValue(0);
                            }
                            else
                            {
                                return "";
                            }
                        }
                        else
                        {
                            return "";
                        }
                    }
                }
                catch (Exception ex)
                {
                    return "getSQLReturn:" + ex.Message;
                }
            }

            public static void getSQLReturn_T(string Sqlstr, ref string Id, ref string Name)
            {
                try
                {
                    using (MySqlConnection mycon = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                    {
                        MySqlDataReader sqlread = GetDataReader(mycon, Sqlstr);
                        if (sqlread != null)
                        {
                            if (sqlread.HasRows)
                            {
                                sqlread.Read();
                                // Id comes from the second column and Name from the first, both
                                // trimmed; with no rows, a null reader or any failure the ref
                                // arguments keep the values the caller passed in. A DBNull value
                                // becomes an empty string through ToString.
                                Id = sqlread.GetValue(1).ToString().Trim();
                                Name = sqlread.GetValue(0).ToString().Trim();
                            }
                        }
                    }
                }
                catch
                {
                }
            }


            public static string getSQLReturn_M(string Sqlstr)
            {
                string retn = "";
                try
                {
                    using (MySqlConnection mycon = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                    {
                        MySqlDataReader sqlread = GetDataReader(mycon, Sqlstr);
                        if (sqlread != null)
                        {
                            if (sqlread.HasRows)
                            {
                                sqlread.Read();
                                // Joins every column of the first row, each trimmed, with single
                                // spaces; e.g. values "A " and 12 give "A 12". Because the
                                // separator is skipped while the result is still empty, leading
                                // columns that trim to empty add no space: "" and "x" give "x".
                                for (int i = 0; i < sqlread.FieldCount; i++)
                                {
                                    if (retn == "")
                                        retn = sqlread.GetValue(i).ToString().Trim();
                                    else
                                        retn += " " + sqlread.GetValue(i).ToString().Trim();
                                }
                                return retn;
                            }
                            else
                            {
                                return "";
                            }
                        }
                        else
                        {
                            return "";
                        }
                    }
                }
                catch
                {
                    // Every failure collapses into "", the same value as an empty result.
                    return "";
                }
            }

            /// <summary>
            /// 判断是否有数据
            /// </summary>
            /// <param name="tablename"></param>
            /// <param name="sqltj"></param>
            /// <returns></returns>
            public static bool SQLHasRow(string tablename, string sqltj)
            {
                try
                {
                    // The query is built by concatenating the table name and the condition text,
                    // so sqltj must be a complete WHERE condition such as "id = 5". The CASE
                    // yields 1 or 0 and Convert.ToBoolean maps a nonzero number to true; if
                    // getSQLReturn returns one of its string results instead ("" or the error
                    // text), Convert.ToBoolean throws and the catch turns that into false.
                    return Convert.ToBoolean(getSQLReturn("SELECT case when count(*)>0 then 1 else 0 end from " + tablename + " where " + sqltj));
                }
                catch
                {
                    return false;
                }
            }

            public static bool transactionOp(List<string> L_sql)
            {
                using (MySqlConnection mysqlconnection = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    // Open sits outside the try, so a connection failure propagates to the caller
                    // instead of returning false.
                    mysqlconnection.Open();
                    MySqlTransaction mysaltransaction = mysqlconnection.BeginTransaction();
                    MySqlCommand cmd = new MySqlCommand();
                    cmd.Connection = mysqlconnection;
                    cmd.Transaction = mysaltransaction;
                    // i is declared outside the loop so the catch can log which statement failed.
                    int i = 0;
                    try
                    {
                        for (; i < L_sql.Count; i++)
                        {
                            string sql = L_sql[i];
                            // Entries that trim to one character or fewer are skipped, so blank
                            // strings in the list are tolerated.
                            if (sql.Trim().Length > 1)
                            {
                                cmd.CommandText = sql;
                                cmd.ExecuteNonQuery();
                            }
                        }
                        // Commit runs only after every statement succeeded; an empty list commits
                        // nothing and returns true.
                        mysaltransaction.Commit();
                        mysqlconnection.Close();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // If Commit itself throws, i equals the list length, so Math.Min clamps
                        // the logged statement to the last entry.
                        Log.WriteLogEntry($"DB.transactionOp() {i}", $"{ex.Message}\n" +
                            $"{L_sql[Math.Min(i, L_sql.Count - 1)]}");
                        // Rollback undoes the earlier statements of this call, so either all
                        // non-blank statements apply or none do.
                        mysaltransaction.Rollback();
                        mysqlconnection.Close();
                        return false;
                    }
                }
            }
        }
    }
}
