/*
 * Loads rows from an .xlsx sheet into a MySQL table over one connection opened in the constructor.
 * The first sheet row is a header whose cells are mapped to database columns by the appSettings
 * entry "import.TABLE". Each later row becomes one parameterized INSERT. The single-table dialog
 * lets the user pick a sheet and clears the table first. The multi-table dialog matches sheets to
 * tables by name and skips ID columns.
 */
using MiniExcelLibs;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DataTranLib
{
    public class Importer
    {
        private readonly MySqlConnection conn;

        /// <summary>
        /// The connection opens here and stays open for every later call; a failure is only logged.
        /// </summary>
        public Importer(string connstr)
        {
            try
            {
                conn = new MySqlConnection(connstr);
                conn.Open();
            }
            catch (Exception e)
            {
                Log.Error(this, e);
            }
        }

        public void Import(string table)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                InitialDirectory = System.IO.Directory.GetCurrentDirectory(),//保存的初始文件夹
                Filter = "Excel文件(*.xlsx)|*.xlsx",//文件类型
            };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                StringBuilder msg = new StringBuilder(1000);
                string sheetName = SelectSheetName(dialog.FileName);
                if (string.IsNullOrEmpty(sheetName))
                    return;

                // cleanTable true deletes existing rows first, and ignoreID false keeps a mapped
                // ID column. A result of 0, or -1 for an empty sheet, is shown as a failure.
                var n = Import(table, dialog.FileName, sheetName, true, false, msg);
                if (n > 0)
                    msg.AppendLine($"{DateTime.Now.ToString("yyMMdd HH:mm:ss")} 成功导入了{n}行数据.");
                MessageBox.Show($"导入{(n > 0 ? "成功" : "失败")}.{msg}");
            }
        }
        public void Import(List<string> tables)
        {
            StringBuilder msg = new StringBuilder(1000);
            OpenFileDialog dialog = new OpenFileDialog
            {
                InitialDirectory = System.IO.Directory.GetCurrentDirectory(),//保存的初始文件夹 
                Filter = "Excel文件(*.xlsx)|*.xlsx",//文件类型
            };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                int n = 0;
                // n counts tables that received at least one row, not rows. Tables import in list
                // order from the same file, without clearing.
                tables.ForEach(t => n += (ImportOne(dialog.FileName, t, msg)) ? 1 : 0);
                MessageBox.Show($"导入{(n > 0 ? "成功" : "失败")}.{msg}");
            }
        }

        private bool ImportOne(string path, string table, StringBuilder msg)
        {
            var sheetName = GetDefaultSheetName(path, table);
            if (!string.IsNullOrEmpty(sheetName))
            {
                var n = Import(table, path, sheetName, false, true, msg);
                if (n > 0)
                    msg.AppendLine($"{DateTime.Now.ToString("yyMMdd HH:mm:ss")} 成功导入了{ n}行数据到{table}.");
                return n > 0;
            }
            msg.AppendLine($"{DateTime.Now.ToString("yyMMdd HH:mm:ss")} 出错啦！没有匹配表{table}的工作表名.");
            return false;
        }

        public static List<string> GetSheetNames(string path)
        {
            return MiniExcel.GetSheetNames(path);
        }


        /// <param name="table">导入表</param>
        /// <param name="path">导入Excel</param>
        /// <param name="sheetName">导入Sheet名称</param>
        public int Import(string table, string path, string sheetName, bool cleanTable, bool ignoreID, StringBuilder msg)
        {
            // The delete's return value is ignored; a failure is only appended to msg and the
            // import goes on.
            if (cleanTable)
                TryCleanTableData(table, msg);


            //获取第一行数据作为表头列表
            var rows = MiniExcel.Query(path, false, sheetName, ExcelType.XLSX).GetEnumerator();
            // The first row read here is the header. The same enumerator is passed on, so the
            // inner loop starts at the next row; a sheet with no rows returns -1.
            if (rows.MoveNext())
            {
                List<string> columns = GetColumnNames(table.ToUpper(), ignoreID, rows.Current);
                return Import(table.ToUpper(), rows, columns, ignoreID, msg);
            }
            return -1;
        }

        private string SelectSheetName(string path)
        {
            var names = GetSheetNames(path);
            // A workbook with one sheet skips the dialog. Otherwise null comes back on Cancel and
            // the caller imports nothing.
            if (names.Count == 1)
                return names[0];
            FormSelect select = new FormSelect();
            select.listBox.DataSource = names;
            select.listBox.SelectedIndex = 0;
            return select.ShowDialog() == DialogResult.OK ? select.listBox.SelectedItem?.ToString() : null;
        }

        /// <summary>
        /// 返回默认的工作表名，先对比工作名和工作薄名是否一致，再根据预定义表名
        /// </summary>
        private string GetDefaultSheetName(string path, string table)
        {
            var tables = DllConfig.AppSettings["tables"].Value.ToString().Split(',', ';').ToList();
            foreach (var name in GetSheetNames(path))
            {
                if (name.ToUpper() == table.ToUpper())
                    return name;
                // Entries are not lowercased, so only lowercase entries in "tables" can match. For
                // example, table "User" and sheet "Staff" match the entry "user=staff". Sheets are
                // tried in workbook order, so an earlier config match beats a later exact name.
                if (tables.Exists(s => s.Contains(table.ToLower()) && s.Contains(name.ToLower())))
                    return name;
            }
            return null;
        }


        private List<string> GetColumnNames(string table, bool ignoreId, IDictionary<string, object> firstRow)
        {
            var columns = new List<string>();
            var maps = new Dictionary<string, string>();
            // Entries look like "Header text=column", comma separated and trimmed on both sides;
            // with ignoreId, a mapping onto ID is dropped here. A missing import key throws.
            DllConfig.AppSettings[$"import.{table}"].Value.Split(',').ToList().ForEach(s =>
            {
                if (s.Contains('='))
                {
                    var n = s.Split('=')[0].Trim();
                    var c = s.Split('=')[1].Trim();
                    if (!(ignoreId && c.ToUpper() == "ID"))
                        maps[n] = c;
                }
            });

            // Adds one entry per header cell, in cell order, so list positions line up with cell
            // positions in each data row. A cell whose value equals no mapping key gives "", and
            // that cell is skipped on insert.
            firstRow.Keys.ToList().ForEach(k =>
            {
                var m = maps.Keys.Contains(firstRow[k]);
                columns.Add(m ? maps[firstRow[k].ToString()] : "");
            });
            return columns;
        }

        private Dictionary<string, bool> GetColumnAllowDBNull(string tableName)
        {
            var allowDbNulls = new Dictionary<string, bool>();
            try
            {
                DataTable table = new DataTable();
                // FillSchema reads only column metadata; on failure the dictionary stays empty.
                MySqlDataAdapter adapter = new MySqlDataAdapter($"select * from {tableName} limit 1", conn);
                adapter.FillSchema(table, SchemaType.Source);
                foreach (DataColumn column in table.Columns)
                {
                    allowDbNulls[column.ColumnName] = column.AllowDBNull;
                }
            }
            catch (Exception e)
            {
                Log.Error(this, e);
            }
            return allowDbNulls;
        }


        private int Import(string table, IEnumerator<dynamic> rows, List<string> columns, bool ignoreID, StringBuilder msg)
        {
            int n = 0;
            var allowDBNull = GetColumnAllowDBNull(table);

            while (rows.MoveNext())
            {
                try
                {
                    // An exception from one row is recorded and the loop moves on, so n counts
                    // only inserted rows.
                    n += Import(table, columns, allowDBNull, rows.Current, ignoreID) ? 1 : 0;
                }
                catch (Exception e)
                {
                    msg.AppendLine(e.Message);
                }
            }
            return n;
        }

        private bool Import(string table, List<string> columns, Dictionary<string, bool> allowDBNull, IDictionary<string, object> row, bool ignoreID)
        {
            var valColums = "";
            var valValues = "";
            MySqlCommand cmd = new MySqlCommand("", conn);

            for (int i = 0; i < columns.Count; i++)
            {
                var colum = columns[i];
                if (colum == "")
                    continue;
                if (ignoreID && colum.ToUpper() == "ID")
                    continue;

                valColums += (valColums == "" ? "" : ",") + $"`{colum}`";

                // The cell is taken by position i, which relies on the row's values lining up with
                // the header cells.
                var value = row.Values.ToArray()[i];
                // A null always becomes NULL. An empty string becomes NULL only when the column
                // allows it; otherwise "" is inserted. That lookup needs the mapped name to match
                // a schema column name exactly, or the row throws and is reported.
                var valValue = value == null || ("".Equals(value) && allowDBNull[colum]) ? DBNull.Value : value;
                valValues += (valValues == "" ? "" : ",") + $"@p{i}";
                cmd.Parameters.AddWithValue($"@p{i}", valValue);
            }

            var sql = $"insert into {table}({valColums}) values({valValues})";
            cmd.CommandText = sql;
            return (cmd.ExecuteNonQuery() >= 0);
        }


        /// <summary>
        /// 清空数据表数据
        /// </summary>
        private bool TryCleanTableData(string table, StringBuilder msg)
        {
            try
            {
                // Removes all rows with id>=0. A table without an id column makes this throw, and
                // the error is appended.
                string sql = $"delete from {table} where id>=0";
                MySqlCommand cmd = new MySqlCommand(sql, conn);
                var num = cmd.ExecuteNonQuery();
                return (num >= 0);
            }
            catch (Exception e)
            {
                msg.AppendLine(e.Message);
                return false;
            }
        }
    }
}
