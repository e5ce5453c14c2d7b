/*
 * Exports MySQL query results to .xlsx workbooks. Each table name selects the appSettings key
 * "export.NAME" (name uppercased), whose value is the SQL, and a sheet name taken from the
 * "tables" setting. The dialog overloads ask for a target file and show the outcome in a message
 * box. The path overloads resolve the config, and ExportQuery then runs the queries and lets
 * MiniExcel stream the open readers into sheets. Errors come back as a returned message rather
 * than as an exception.
 */
using MiniExcelLibs;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DataTranLib
{
    public class Exporter
    {
        private delegate bool ExportOne(string path, out string msg);
        private readonly MySqlConnection conn;

        /// <summary>
        /// Only builds the connection; ExportQuery opens and closes it for each export. A bad
        /// connection string is logged and leaves conn null.
        /// </summary>
        public Exporter(string connstr)
        {
            try
            {
                conn = new MySqlConnection(connstr);
            }
            catch (Exception e)
            {
                Log.Error(this, e);
            }
        }

        /// <summary>
        /// 打开文件选择对话框,选择导出的工作薄到Excel的目标Sheet
        /// </summary>
        public void Export(string table)
        {
            var dialog = new SaveFileDialog
            {
                InitialDirectory = System.IO.Directory.GetCurrentDirectory(),//保存的初始文件夹
                CheckFileExists = false,//文件不存在时,可以保存
                Filter = "Excel文件(*.xlsx)|*.xlsx",//文件类型
            };

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string msg = "";
                var ok = Export(table, dialog.FileName, out msg);
                MessageBox.Show($"导出{(ok ? "成功" : "失败")}.{msg}");
            }
        }

        /// <summary>
        /// 导出到指定Excel
        /// </summary>
        public bool Export(string table, string path, out string msg)
        {
            msg = "";
            try
            {
                // The key lookup is case-sensitive on the part after "export.": table "user" needs
                // the key "export.USER".
                if (DllConfig.AppSettings.AllKeys.Contains($"export.{table.ToUpper()}"))
                {
                    var sql = DllConfig.AppSettings[$"export.{table.ToUpper()}"].Value;
                    var sheetName = GetDisplayName(table);
                    return ExportQuery(sql, sheetName, path, out msg);
                }
                msg = $"不支持导出表{table},请检查配置文件.";
                return false;
            }
            catch (Exception e)
            {
                msg += e.Message;
                return false;
            }
        }


        /// <summary>
        /// 打开文件选择对话框,选择导出的文件到Excel
        /// </summary> 
        public void Export(List<string> tables)
        {
            var dialog = new SaveFileDialog
            {
                InitialDirectory = System.IO.Directory.GetCurrentDirectory(),//保存的初始文件夹
                CheckFileExists = false,//文件不存在时,可以保存
                Filter = "Excel文件(*.xlsx)|*.xlsx",//文件类型
            };

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string msg = "";
                var ok = Export(tables, dialog.FileName, out msg);
                MessageBox.Show($"导出{(ok ? "成功" : "失败")}.{msg}");
            }
        }

        private bool Export(List<string> tables, string path, out string msg)
        {
            msg = "";
            try
            {
                // All-or-nothing: if any table lacks an export key, no file is written.
                var all = tables.All(t => DllConfig.AppSettings.AllKeys.Contains($"export.{t.ToUpper()}"));
                if (all)
                {
                    List<KeyValuePair<string, string>> sqls = new List<KeyValuePair<string, string>>();
                    // The pairs keep the order of tables, which becomes the sheet order. Two
                    // tables with the same display name make the dictionary Add in ExportQuery
                    // throw, and that is reported through msg.
                    tables.ForEach(t => sqls.Add(new KeyValuePair<string, string>(GetDisplayName(t), DllConfig.AppSettings[$"export.{t.ToUpper()}"].Value)));
                    return ExportQuery(sqls, path, out msg);
                }
                msg = "表名称不正确,请检查配置文件.";
                return false;
            }
            catch (Exception e)
            {
                msg += e.Message;
                return false;
            }
        }

        private string GetDisplayName(string tableName)
        {
            // Entries of "tables" are split on ',' or ';' and look like "user=Users".
            List<string> names = DllConfig.AppSettings["tables"].Value.Split(',', ';').ToList();
            // The match is a case-insensitive prefix test on the whole entry, so table "user" also
            // matches an earlier "username=Names". Entries without '=' are ignored.
            var name = names.FirstOrDefault(s => s.Contains('=') && s.ToUpper().StartsWith(tableName.ToUpper()));
            if (!string.IsNullOrEmpty(name))
                return name.Split('=')[1];
            return tableName;
        }


        private bool ExportQuery(string sql, string sheetName, string path, out string msg)
        {
            msg = "";
            try
            {
                // The reader must stay open on this connection until SaveAs has consumed it, so
                // Close comes after the save.
                conn.Open();
                MySqlCommand com = new MySqlCommand(sql, conn);
                MySqlDataReader r = com.ExecuteReader();
                var dic = new Dictionary<string, dynamic>();
                dic.Add(sheetName, r);
                // An existing file is deleted first, so the workbook is written fresh with only
                // this sheet.
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
                MiniExcel.SaveAs(path, dic);
                conn.Close();
                return true;
            }
            catch (Exception e)
            {
                msg = e.Message;
                Log.Error(this, e);
                conn.Close();
                return false;
            }
        }

        private bool ExportQuery(List<KeyValuePair<string, string>> sqls, string path, out string msg)
        {
            msg = "";
            try
            {
                // Uses one connection per query, because a MySQL connection serves only one open
                // data reader at a time. Every reader must be open together while SaveAs writes
                // all the sheets.
                var conns = new List<MySqlConnection>();
                var dic = new Dictionary<string, dynamic>();
                foreach (KeyValuePair<string, string> m in sqls)
                {
                    MySqlConnection conn = new MySqlConnection(this.conn.ConnectionString);
                    conn.Open();
                    conns.Add(conn);
                    MySqlCommand com = new MySqlCommand(m.Value, conn);
                    dic.Add(m.Key, com.ExecuteReader());
                }
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
                MiniExcel.SaveAs(path, dic);

                conns.ForEach(c => c.Close());
                return true;
            }
            catch (Exception e)
            {
                msg = e.Message;
                Log.Error(this, e);
                conn.Close();
                return false;
            }
        }



    }
}
