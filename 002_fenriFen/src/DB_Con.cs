/*
 * Wraps MySQL access in static helpers, each building its own connection from the "default"
 * connection string in the application config. Reads fill DataTables or take the first row through
 * GetDataReader. Writes go through ExecuteSQL, or through transactionOp when a batch must succeed
 * or fail as a whole. Most failures become sentinel results (null table, -1, empty string, false),
 * a few of them logged through Log.WriteLogEntry. Query instead passes its errors on to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient; 



namespace fenriFen
{
    class DB_Con
    {
        public class DBConfig
        {
            public static String FileName = "示例站.accdb";

            /// <summary>
            /// Looked up on every access; the ?. gives null instead of throwing when the config has
            /// no "default" entry.
            /// </summary>
            public static String ConString
            {
                get
                {
                    return ConfigurationManager.ConnectionStrings["default"]?.ToString();
                }
            }
        }

        public class DBAPI
        {
            /// <summary>
            /// 获取返回结果集
            /// </summary>
            public static void getTable(string sql, ref DataTable dtable)
            {
                // Rows are appended to the table the caller passed in, so existing columns and
                // rows stay. The adapter opens and closes its own connection around Fill.
                try
                {
                    
                    MySqlDataAdapter sda = new MySqlDataAdapter(sql, DBConfig.ConString);
                    sda.Fill(dtable);
                    sda.Dispose();

                }
                catch 
                {
                    // Any failure replaces the caller's reference with null, so callers must
                    // null-check the table rather than expect an empty one.
                    dtable = null;
                }                
            }

            /// <summary>
            /// 获取返回结果集
            /// </summary>
            public static DataTable getTable(string sql)
            {
                
                // Returns the filled table, an empty table when the query matches nothing, or null
                // when the connection or query fails.
                DataTable dtable = new DataTable();
                try
                {                    
                    MySqlDataAdapter sda = new MySqlDataAdapter(sql, DBConfig.ConString);
                    sda.Fill(dtable);
                    sda.Dispose();

                }
                catch 
                {
                    dtable = null;
                }
                return dtable;
            }


            /// <summary>
            /// Returns an open reader on myConnection, or null after logging when opening or
            /// executing fails. With CommandBehavior.CloseConnection, closing the reader also
            /// closes the connection. The callers below also dispose the connection in their own
            /// using block.
            /// </summary>
            public static MySqlDataReader GetDataReader(MySqlConnection myConnection, string Sqlstr)
            {
                string strSql = Sqlstr;
                MySqlDataReader myReader = null;
                MySqlCommand myCommand = new MySqlCommand(strSql, myConnection);
                try
                {
                    //打开数据库连接

                    myConnection.Close();
                    // The Close just above resets a connection the caller may already have opened,
                    // so this Open does not throw on an open connection.
                    myConnection.Open();

                    //执行SqlCommand
                    myCommand.CommandTimeout = 0; ;
                    // The CommandTimeout of 0 set above lets the command run without a time limit.
                    myReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection);

                }
                catch (Exception E)
                {
                    Log.WriteLogEntry("GetDataReader ", E.Message);
                }
                return myReader;
            }

            /// <summary>
            /// 返回查询数据集DataTable
            /// </summary>
            public static DataTable Query(string Sqlstr)
            {
                // Fill opens and closes conn itself. A MySqlException is rethrown as a plain
                // Exception carrying only its message; other exception types pass through
                // unchanged.
                using (MySqlConnection conn = new MySqlConnection(DBConfig.ConString))
                {
                    string strSql = Sqlstr;
                    MySqlCommand cmd = new MySqlCommand(Sqlstr, conn);
                    using (MySqlDataAdapter ada = new MySqlDataAdapter(cmd))
                    {
                        DataTable Dset = new DataTable();
                        try
                        {
                            ada.Fill(Dset);
                        }
                        catch (MySqlException E)
                        {
                            throw new Exception(E.Message);
                        }
                        return Dset;
                    }
                }
            }

            /// <summary>
            /// 执行非查询型SQL（INSERT/UPDATE/DELETE）
            /// </summary>
            public static int ExecuteSQL(string Sqlstr)
            {
                using (MySqlConnection conn = new MySqlConnection(DBConfig.ConString))
                {
                    // Stays -1 when opening or executing fails, so -1 marks an error and 0 or more
                    // is the affected-row count.
                    int MyReturn = -1;
                    string strSql = Sqlstr;
                    MySqlCommand comm = new MySqlCommand(strSql, conn);
                    try
                    {
                        //打开数据库连接
                        conn.Open();

                        //执行SqlCommand
                        MyReturn = comm.ExecuteNonQuery();
                    }
                    catch (Exception E)
                    {
                        Log.WriteLogEntry("ExecuteSQL ", E.Message);
                    }
                    return MyReturn;
                }
            }

            /// <summary>
            /// 获取查询的第一行第一列的返回值
            /// </summary>        
            public static object getSQLReturn(string Sqlstr)
            {
                // The result is the first row's first column as a raw value (DBNull.Value for SQL
                // NULL), or "" when there is no row or no reader. Any exception gives a string
                // starting with "getSQLReturn:" plus its message, so callers converting the result
                // must expect all three.
                try
                {
                    using (MySqlConnection conn = new MySqlConnection(DBConfig.ConString))
                    {
                        MySqlDataReader myReader = GetDataReader(conn, Sqlstr);
                        if (myReader != null)
                        {
                            if (myReader.HasRows == true)  //这时才可调用Read方法
                            {
                                myReader.Read();
                                return myReader.GetValue(0);
                            }
                            else
                            { return ""; }

                        }
                        else
                        { return ""; }
                    }
                }
                catch (Exception ex)
                {
                    return "getSQLReturn:" + ex.Message;
                }
            }

            /// <summary>
            /// 获取存在返回值
            /// </summary>
            public static void getSQLReturn_T(string Sqlstr, ref string Id, ref string Name)
            {
                // Sets Id from the second column and Name from the first, both trimmed. With no
                // row, no reader, fewer than two columns or any exception, both ref arguments keep
                // the caller's values.
                try
                {
                    using (MySqlConnection conn = new MySqlConnection(DBConfig.ConString))
                    {
                        MySqlDataReader myReader = GetDataReader(conn, Sqlstr);
                        if (myReader != null)
                        {
                            if (myReader.HasRows == true)  //这时才可调用Read方法
                            {
                                myReader.Read();
                                Id = myReader.GetValue(1).ToString().Trim();
                                Name = myReader.GetValue(0).ToString().Trim();
                            }

                        }
                    }
                }
                catch 
                { }
            }

            /// <summary>
            /// 获取查询的第一行多列的返回值
            /// </summary>
            public static string getSQLReturn_M(string Sqlstr)
            {
                string str = "";
                try
                {
                    using (MySqlConnection conn = new MySqlConnection(DBConfig.ConString))
                    {
                        MySqlDataReader myReader = GetDataReader(conn,Sqlstr);
                        if (myReader != null)
                        {
                            if (myReader.HasRows == true)  //这时才可调用Read方法
                            {
                                myReader.Read();
                                // Joins the first row's columns, each trimmed, with single spaces:
                                // ("A ", 5, "x") gives "A 5 x". A value that trims to empty while
                                // str is still empty adds nothing, so ("", "b") gives "b".
                                for (int i = 0; i < myReader.FieldCount; i++)
                                {
                                    if (str == "")
                                        str = myReader.GetValue(i).ToString().Trim();
                                    else
                                        str = str + " " + myReader.GetValue(i).ToString().Trim();
                                }

                                return str;
                            }
                            else
                            { return ""; }

                        }
                        else
                        { return ""; }
                    }
                }
                catch
                { return ""; }

            }

            /// <summary>
            /// 判断某条件是否存在记录
            /// </summary>
            public static bool SQLHasRow(string tablename, string sqltj)
            {
                try
                {   
                    // For tablename "t" and sqltj "id=3" this runs SELECT case when count(*)>0
                    // then 1 else 0 end from t where id=3, and the 1 or 0 converts to true or
                    // false. If getSQLReturn returns "" or its error text, Convert.ToBoolean
                    // throws, so a failed query yields false.
                    return Convert.ToBoolean(getSQLReturn("SELECT case when count(*)>0 then 1 else 0 end from " + tablename + " where " + (sqltj ?? "")));
                }
                catch 
                {
                    return false;
                }
            }

            /// <summary>
            /// 事务提交
            /// </summary>
            public static bool transactionOp(List<string> L_sql)
            {
                using (MySqlConnection conn = new MySqlConnection(DBConfig.ConString))
                {
                    // Open is outside the try, so a connection failure throws to the caller
                    // instead of returning false.
                    conn.Open();
                    MySqlTransaction trans = conn.BeginTransaction();
                    MySqlCommand cmd = new MySqlCommand();
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    try
                    {
                        for (int i = 0; i < L_sql.Count; i++)
                        {
                            string sql = L_sql[i];
                            // Entries that trim to at most one character, such as "" or ";", are
                            // skipped.
                            if (sql.Trim().Length > 1)
                            {
                                cmd.CommandText = sql;
                                cmd.ExecuteNonQuery();
                            }
                        }
                        // Commit runs only after every statement succeeded. Any exception,
                        // including a null list or a null entry, rolls all of them back and
                        // returns false.
                        trans.Commit();
                        conn.Close();
                        return true;
                    }
                    catch
                    {
                        trans.Rollback();
                        conn.Close();
                        return false;
                    }
                }

            }
        }
    }
}
