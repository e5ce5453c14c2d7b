/*
 * Imports rows from one worksheet of an .xlsx file into a MySQL table, one INSERT per row. The
 * first sheet row holds headers, which are mapped to database columns through the "import.TABLE"
 * config key. The resulting column list is positional, with an empty entry for each unmapped sheet
 * column. Column nullability is read from the table first so that empty cells can become NULL. Row
 * failures are collected in the StringBuilder, and the count of inserted rows is returned.
 */
using MiniExcelLibs;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DataTranLib
{
    /// <summary>
    /// 从Excel导入数据到Xampp数据库
    /// </summary>
    public class Importer
    {
        private readonly MySqlConnection conn;

        public Importer(string connstr)
        {
            try
            {
                conn = new MySqlConnection(connstr);
                // The connection is opened once here and never closed by this class; if opening
                // fails, the error is only logged and later commands fail.
                conn.Open();
            }
            catch (Exception ex)
            {
                Log.Error(this, ex);
            }
        }

        /// <summary>
        /// 导入Excel数据到数据表中
        /// </summary>
        /// <param name="table">数据表名称</param>
        public void Import(string table)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                InitialDirectory = Directory.GetCurrentDirectory(),
                Filter = "Excel文件(*.xlsx)|*.xlsx"
            };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                StringBuilder msg = new StringBuilder(1000);
                //选择工作表
                var sheetName = SelectSheetName(dialog.FileName);
                // A cancelled sheet picker returns null, which skips the import without a message.
                if (!string.IsNullOrEmpty(sheetName))
                {
                    // The dialog path always empties the table first, and it inserts ID values if
                    // the mapping has an ID column.
                    var resultN = Import(table, dialog.FileName, sheetName, true, false, msg);
                    if (resultN > 0)
                    {
                        msg.AppendLine($"{DateTime.Now.ToString("yyMMdd HH:mm:ss")} 成功导入了{resultN}行数据.");
                    }
                    // Zero inserted rows counts as failure, as does -1 for an empty sheet.
                    MessageBox.Show(string.Format("导入{0}.{1}", resultN > 0 ? "成功" : "失败", msg));
                }
            }

        }


        /// <summary>
        /// 获取Excel所有工作表的名称
        /// </summary>
        /// <param name="path">Excel文件路径</param>
        /// <returns></returns>
        public static List<string> GetSheetNames(string path)
        {
            return MiniExcel.GetSheetNames(path);
        }

        /// <summary>
        /// 导入数据到数据表
        /// </summary>
        /// <param name="table">数据表名称</param>
        /// <param name="path">Excel文件路径</param>
        /// <param name="sheetName">工作表名称</param>
        /// <param name="cleanTable">是否清除原数据</param>
        /// <param name="ignoreID">是否忽略ID字段</param>
        /// <param name="msg">信息输出</param>
        /// <returns>导入的记录数</returns>
        public int Import(string table, string path, string sheetName, bool cleanTable, bool ignoreID, StringBuilder msg)
        {
            // A failed delete only adds its message; rows are still inserted on top of the old
            // data.
            if (cleanTable) TryCleanTableData(table, msg);
            // With useHeaderRow false, every row, headers included, comes back as a dictionary
            // keyed by column letters, so the first row is read as header text.
            IEnumerator<object> rows = MiniExcel.Query(path, false, sheetName).GetEnumerator();
            if (rows.MoveNext())
            {
                List<string> colNames = GetColumnNames(table.ToUpper(), ignoreID, rows.Current as IDictionary<string, object>);
                return Import(table.ToUpper(), rows, colNames, ignoreID, msg);
            }
            else return -1;
        }

        /// <summary>
        /// 选择工作表
        /// </summary>
        /// <param name="path">Excel工作簿路径</param>
        /// <returns></returns>
        private string SelectSheetName(string path)
        {
            List<string> sheets = GetSheetNames(path);
            // A workbook with exactly one sheet is used without showing the picker.
            if (sheets.Count == 1) return sheets[0];
            FormSelect form = new FormSelect();
            form.listBox.DataSource = sheets;
            form.listBox.SelectedIndex = 0;
            var result = form.ShowDialog();
            // Cancel, or closing the form, returns null.
            if (result == DialogResult.OK) return form.listBox.SelectedItem?.ToString();
            return null;
        }
        /// <summary>
        /// 获取字段名
        /// </summary>
        /// <param name="table"></param>
        /// <param name="ignoreId"></param>
        /// <param name="firstRow"></param>
        /// <returns></returns>
        private List<string> GetColumnNames(string table, bool ignoreId, IDictionary<string, object> firstRow)
        {
            List<string> columns = new List<string>();
            Dictionary<string, string> maps = new Dictionary<string, string>();
            //解析字段映射
            DllConfig.AppSettings[string.Format("import.{0}", table)].Value.Split(',').ToList().ForEach(s => {
                // Mapping entries look like "Name=name": the sheet header goes before '=' and the
                // database column after, both trimmed. Entries without '=' are ignored, and a
                // later duplicate header wins.
                if (s.Contains('='))
                {
                    var key = s.Split('=')[0].Trim();
                    var val = s.Split('=')[1].Trim();
                    // With ignoreId, any entry mapping to ID in any case is dropped, so that sheet
                    // column maps to "".
                    if (!(ignoreId && val.ToUpper() == "ID"))
                    {
                        maps[key] = val;
                    }
                }
            });
            // Produces one entry per sheet column in key order, so index i matches value i of
            // every row. For example, headers Name, Memo, Age with mapping Name=name,Age=age give
            // ["name", "", "age"].
            firstRow.Keys.ToList().ForEach(k => {
                var hasValue = maps.Keys.Contains(firstRow[k]);
                columns.Add(hasValue ? maps[firstRow[k].ToString()] : "");
            });
            return columns;
        }

        /// <summary>
        /// 获取字段允许空值
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private Dictionary<string, bool> GetColumnAllowDBNull(string tableName)
        {
            // One row is fetched only to read column metadata. Keys are the database's column
            // names and lookups are case-sensitive. On failure the map is empty.
            Dictionary<string, bool> result = new Dictionary<string, bool>();
            try
            {
                var adapter = new MySqlDataAdapter(string.Format("select * from {0} limit 1", tableName), conn);
                DataTable dt = new DataTable();
                adapter.Fill(dt);
                foreach (DataColumn col in dt.Columns)
                {
                    result[col.ColumnName] = col.AllowDBNull;
                }
            }
            catch (Exception ex)
            {
                Log.Error(this, ex);
            }
            return result;
        }


        /// <summary>
        /// 导入数据到数据表
        /// </summary>
        /// <param name="table">数据表名</param>
        /// <param name="rows">数据源行集</param>
        /// <param name="columns">字段名</param>
        /// <param name="ignoreID">是否忽略ID</param>
        /// <param name="msg">系统消息</param>
        /// <returns></returns>
        private int Import(string table, IEnumerator<object> rows, List<string> columns, bool ignoreID, StringBuilder msg)
        {
            int successNum = 0;
            // Read once per import and shared by every row insert.
            Dictionary<string, bool> nullable = GetColumnAllowDBNull(table);

            // The caller has already consumed the header row, so this loop starts at the first
            // data row.
            while (rows.MoveNext())
            {
                try
                {
                    // Each row runs in its own try, so a bad row adds its message and the loop
                    // moves on to the next one.
                    successNum += Import(table, columns, nullable, rows.Current as IDictionary<string, object>, ignoreID) ? 1 : 0;
                }
                catch (Exception ex)
                {
                    msg.AppendLine(ex.Message);
                }

            }
            return successNum;
        }

        /// <summary>
        /// 将一行数据写入数据库
        /// </summary>
        /// <param name="table">表名称</param>
        /// <param name="columns">表的字段名</param>
        /// <param name="allowDBNull">表字段允许空值</param>
        /// <param name="row">数据行</param>
        /// <param name="ignoreID">是否忽略ID</param>
        /// <returns></returns>
        private bool Import(string table, List<string> columns, Dictionary<string, bool> allowDBNull, IDictionary<string, object> row, bool ignoreID)
        {
            MySqlCommand cmd = new MySqlCommand("", conn);
            string colNames = "";
            string values = "";
            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i] != "")
                {
                    if (!(ignoreID && columns[i].ToUpper() == "ID"))
                    {
                        colNames += (colNames == "" ? "" : ",") + string.Format("`{0}`", columns[i]);
                        // The value is taken by position, which relies on each row's keys being in
                        // the same order as the header row's keys.
                        var val = row.Values.ToArray()[i];
                        // Parameters are named by sheet column index, so the example above becomes
                        // insert into T(`name`,`age`) values(@p0,@p2).
                        string paramName = string.Format("@p{0}", i);
                        // A null value becomes NULL; an empty string becomes NULL only for a
                        // nullable column and is otherwise inserted as "". That lookup needs the
                        // exact database column name, otherwise it throws and the row counts as
                        // failed.
                        cmd.Parameters.AddWithValue(paramName, val == null || ("".Equals(val) && allowDBNull[columns[i]] == true) ? DBNull.Value : val);
                        values += (values == "" ? "" : ",") + paramName;
                    }
                }
            }

            cmd.CommandText = string.Format("insert into {0}({1}) values({2})", table, colNames, values);
            // Any execution that does not throw counts as one inserted row.
            return cmd.ExecuteNonQuery() >= 0;
        }

 
        /// <summary>
        /// 清除表中的数据
        /// </summary>
        /// <param name="table">表名</param>
        /// <param name="msg">输出消息</param>
        private bool TryCleanTableData(string table, StringBuilder msg)
        {
            try
            {
                // Removes only rows whose id is zero or more, so the table needs an id column for
                // this to succeed.
                MySqlCommand cmd = new MySqlCommand($"delete from {table} where id>=0", conn);
                return cmd.ExecuteNonQuery() >= 0;
            }
            catch (Exception ex)
            {
                msg.AppendLine(ex.Message);
                return false;
            }
        }
    }
}
