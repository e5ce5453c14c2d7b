/*
 * Exports rows from a MySQL database to .xlsx workbooks, one worksheet per exported table. Each
 * table name is mapped to a SQL query through an "export.NAME" key in the assembly config, and to
 * a sheet name through its "tables" key. The dialog overloads ask for a target file, call the
 * path-based overloads and show the result text in a message box. The query methods open the
 * shared connection, fill the sheets, overwrite any existing file and close the connection again
 * whether they succeed or fail.
 */
using MiniExcelLibs;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DataTranLib
{
    /// <summary>
    /// 从Xampp库导出数据到Excel文件
    /// </summary>
    public class Exporter
    {
        #region 成员
        /// <summary>
        /// Created once in the constructor and opened and closed by each export call; it stays null
        /// if the connection string was rejected.
        /// </summary>
        private readonly MySqlConnection conn;
        private delegate bool ExportOne(string path, out string msg);

        #endregion
        #region 构造方法
        public Exporter(string connstr)
        {
            try
            {
                // A malformed connection string throws here, but the error is only logged, so the
                // instance is still built.
                conn = new MySqlConnection(connstr);
            }
            catch (Exception ex)
            {
                Log.Error(this, ex);
            }
        }
        #endregion

        #region 公共方法

        /// <summary>
        ///导出数据到Excel
        /// </summary>
        /// <param name="table">数据表名称</param>
        public void Export(string table)
        {
            // CheckFileExists is off so that a new file name can be typed; an existing file at the
            // chosen path is deleted before saving.
            SaveFileDialog dialog = new SaveFileDialog
            {
                InitialDirectory = Directory.GetCurrentDirectory(),
                CheckFileExists = false,
                Filter = "Excel文件(*.xlsx)|*.xlsx"
            };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string msg = "";
                var ok = Export(table, dialog.FileName, out msg);
                MessageBox.Show(string.Format("导出{0}.{1}", ok ? "成功" : "失败", msg));
            }

        }

        /// <summary>
        /// 导出数据到Excel
        /// </summary>
        /// <param name="table">数据表名称</param>
        /// <param name="path">Excel文件路径</param>
        /// <param name="msg">输出消息</param>
        /// <returns></returns>
        public bool Export(string table, string path, out string msg)
        {
            msg = "";
            try
            {
                // The lookup uppercases the table name, so table "orders" needs the config key
                // "export.ORDERS" holding its query.
                if (DllConfig.AppSettings.AllKeys.Contains(string.Format("export.{0}", table.ToUpper())))
                {
                    var querySql = DllConfig.AppSettings[string.Format("export.{0}", table.ToUpper())].Value;
                    var sheetName = GetDisplayName(table);
                    return ExportQuery(querySql, sheetName, path, out msg);
                }
                else
                {
                    msg = string.Format("不支持导出表{0},请检查配置文件.", table);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the config lookup or the sheet-name lookup land here and only
                // fill msg; query failures are caught and logged inside ExportQuery instead.
                msg += ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 导出数据到Excel
        /// </summary>
        /// <param name="tables">数据表名集合</param>
        public void Export(List<string> tables)
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                InitialDirectory = Directory.GetCurrentDirectory(),
                CheckFileExists = false,
                Filter = "Excel文件(*.xlsx)|*.xlsx"
            };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string msg = "";
                var ok = Export(tables, dialog.FileName, out msg);
                MessageBox.Show(string.Format("导出{0}.{1}", ok ? "成功" : "失败", msg));
            }
        }
        #endregion
        #region 私有方法
        /// <summary>
        /// 导出数据到Excel
        /// </summary>
        /// <param name="tables">数据表名称集合</param>
        /// <param name="path">Excel文件路径</param>
        /// <param name="msg">输出消息</param>
        /// <returns></returns>
        private bool Export(List<string> tables, string path, out string msg)
        {
            msg = "";
            try
            {
                // Every table must have an export key before any query runs; a single missing key
                // rejects the whole batch.
                if (tables.All(t => DllConfig.AppSettings.AllKeys.Contains(string.Format("export.{0}", t.ToUpper()))))
                {
                    List<KeyValuePair<string, string>> sqls = new List<KeyValuePair<string, string>>();
                    // Each pair holds the sheet name as key and the query as value, added in the
                    // order of tables.
                    tables.ForEach(t => sqls.Add(new KeyValuePair<string, string>(GetDisplayName(t),
                                                                                  DllConfig.AppSettings[string.Format("export.{0}", t.ToUpper())].Value)));
                    return ExportQuery(sqls, path, out msg);
                }
                else
                {
                    msg = "表名称不正确,请检查配置文件.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                msg += ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Searches the "tables" setting, split on ';' and ',', for the first entry that contains
        /// '=' and starts with the table name, ignoring case. With
        /// tables="orders=Orders;users=Users", GetDisplayName("users") returns "Users".
        /// </summary>
        private string GetDisplayName(string tableName)
        {
            string excelSheetName = DllConfig.AppSettings["tables"].Value
                                                          .Split(new char[] { ';', ',' })
                                                          .ToList()
                                                          .FirstOrDefault(s => s.Contains('=') && s.ToUpper().StartsWith(tableName.ToUpper()));
            if (!string.IsNullOrEmpty(excelSheetName))
            {
                // Returns the text between the first and second '=', untrimmed; with no matching
                // entry the table name itself becomes the sheet name.
                return excelSheetName.Split('=')[1];
            }
            else
            {
                return tableName;
            }
        }

        /// <summary>
        /// 导出查询数据到Excel的工作表中
        /// </summary>
        /// <param name="sql">查询语句</param>
        /// <param name="sheetName">Excel工作表名</param>
        /// <param name="path">路径</param>
        /// <param name="msg">提示信息</param>
        /// <returns></returns>
        private bool ExportQuery(string sql, string sheetName, string path, out string msg)
        {
            msg = "";
            try
            {
                // Opening here and closing in both branches keeps the connection closed between
                // exports.
                conn.Open();
                MySqlCommand command = new MySqlCommand(sql, conn);
                // The open reader itself becomes the sheet's data, and MiniExcel reads it while
                // writing, before the connection is closed.
                var reader = command.ExecuteReader();
                Dictionary<string, object> sheets = new Dictionary<string, object>();
                sheets.Add(sheetName, reader);
                // On success the target holds only the sheet written here, never sheets left over
                // from an older file.
                if (File.Exists(path)) File.Delete(path);
                MiniExcel.SaveAs(path, sheets);
                conn.Close();
                return true;
            }
            catch (Exception ex)
            {
                // msg is overwritten rather than appended to, and the exception is also written to
                // the log.
                msg = ex.Message;
                Log.Error(this, ex);
                conn.Close();
                return false;
            }
        }

        /// <summary>
        /// 导出查询数据到Excel数据文件的工作表中
        /// </summary>
        /// <param name="sqls">查询语句(键为工作表名称(), 值为查询语句)</param>
        /// <param name="path">路径</param>
        /// <param name="msg">提示信息</param>
        /// <returns></returns>
        private bool ExportQuery(List<KeyValuePair<string, string>> sqls, string path, out string msg)
        {
            msg = "";
            try
            {
                conn.Open();
                // Keys are sheet names; a repeated sheet name makes Add throw, which fails the
                // whole export.
                Dictionary<string, object> sheets = new Dictionary<string, object>();  
                foreach(var p in sqls)
                {
                    MySqlCommand command = new MySqlCommand(p.Value, conn);
                    DataTable data = new DataTable();
                    // Each result is copied into a DataTable and its reader disposed before the
                    // next query, because a MySqlConnection allows only one open reader at a time.
                    using (var reader = command.ExecuteReader())
                    {
                        data.Load(reader);
                    }
                    sheets.Add(p.Key, data);
                }  
                if (File.Exists(path)) File.Delete(path);
                MiniExcel.SaveAs(path, sheets);
                conn.Close();
                return true;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                Log.Error(this, ex);
                conn.Close();
                return false;
            }
        }
        #endregion
    }
}
