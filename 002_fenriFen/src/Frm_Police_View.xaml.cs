/*
 * Shows the current station's undisposed warnings and alarms and lets the user dispose of them.
 * LoadData runs on background threads. It reads records of rank above 1 from jcsb_recordtest and
 * jksb_recordtest, tags each with its source table, merges them newest first and binds them to
 * grid1 through the Dispatcher. Each record's IsValid flag is the checkbox state: the select-all
 * handlers toggle it, and Dispose_Data reads it to build one transaction of log inserts and status
 * updates. Closing the window marks the station's unviewed records as viewed. A successful
 * disposal reloads the grid and calls the owning MainWindow's Initdata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MySql.Data.MySqlClient;
using System.Threading;

namespace fenriFen
{
    /// <summary>
    /// Frm_Police_View.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_Police_View : DevExpress.Xpf.Core.DXWindow
    {
        public int PoliceCount = 0;
        /// <summary>
        /// IDs from every LoadData pass accumulate here; Window_Closing only checks whether the
        /// list is non-empty.
        /// </summary>
        List<string> l_Id = new List<string>();
        /// <summary>
        /// The single list bound to grid1. LoadData clears and refills it, and the select-all
        /// handlers and Dispose_Data read it.
        /// </summary>
        List<Polices> l_jc_Record = new List<Polices>();
        /// <summary>
        /// The MainWindow passed in by the caller, used after a successful disposal to call
        /// Initdata.
        /// </summary>
        MainWindow Main = null;
        public Frm_Police_View(MainWindow Main1)
        {
            InitializeComponent();
            this.Main = Main1;
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Loading runs off the UI thread; the grid is filled later through the Dispatcher.
                Thread thread = new Thread(new ThreadStart(LoadData));
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception ex)
            {
                CameraCommands.saveLog(2, "窗体加载出错", "SHPolice", "窗体加载出错" + ex.Message, 0);
            }
        }

        void LoadData()
        {
            try
            {
                // The list is cleared rather than replaced, so the same instance is rebound at the
                // end.
                if (l_jc_Record.Count > 0)
                    l_jc_Record.Clear();
                using (MySqlConnection conn = new MySqlConnection(DatabaseHelper.DBConfig.ConString))
                {
                    // Only rows with a rank above 1 and no disposal yet are shown. Ranks 2 and 3
                    // map to their display labels; a higher rank passes the filter but gets a NULL
                    // label, which becomes an empty string below. A constant tablename column tags
                    // every row with its source, so disposal can send its ID to the right table.
                    // TestTime is formatted as yyyy-MM-dd HH:mm:ss text for the sort below.
                    string strSql = string.Format("select 'jcsb_recordtest' as tablename,b.ID,a.wzmc,a.sbmc,c.sbmc as sblx," +
                        "b.ViewStatus, DATE_FORMAT(b.TestTime, '%Y-%m-%d %H:%i:%s') TestTime, b.PoliceDetails,case when " +
                        "PoliceRankID = 2 Then '预警' when PoliceRankID=3 then '报警' End as " +
                        "PoliceRankDetails from vjcsbb a INNER JOIN whb_sb c ON a.sbId = c.ID INNER JOIN jcsb_recordtest b " +
                        "ON a.ID = b.jcsbId where ifnull(b.PoliceRankID,0) > 1 and ifnull(b.DisposeStatus,0) = 0 and " +
                        "b.czId = {0} ORDER BY testTime desc",AppState.StationId);
                    // Both queries run on conn. Each reader is closed before the next query,
                    // because a MySQL connection allows only one open reader at a time.
                    MySqlDataReader reader = DatabaseHelper.DBAPI.GetDataReader(conn, strSql);

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            Polices police = new Polices();
                            l_Id.Add(reader["ID"].ToString().Trim());
                            police.ID = reader["ID"].ToString().Trim();
                            police.sbmc = reader["wzmc"].ToString().Trim() + "-" + reader["sbmc"].ToString().Trim();
                            police.sblx = reader["sblx"].ToString().Trim();
                            // ViewStatus "0" means unviewed. Any other value, including the empty
                            // string produced from NULL, counts as viewed.
                            if (reader["ViewStatus"].ToString().Trim() == "0")
                                police.ViewStatus = false;
                            else
                                police.ViewStatus = true;
                            // Every record starts unchecked; IsValid is the selection flag that
                            // disposal reads.
                            police.IsValid = false;
                            police.PoliceDetails = reader["PoliceDetails"].ToString().Trim();
                            police.PoliceRank = reader["PoliceRankDetails"].ToString().Trim();
                            police.TestTime = reader["TestTime"].ToString().Trim();
                            police.tableName = reader["tableName"].ToString().Trim();

                            l_jc_Record.Add(police);
                        }
                    }
                    reader.Close();

                    // Same shape as the first query, but over jksbb and jksb_recordtest joined on
                    // the same jcsbId column. Rows from both sources therefore fit one Polices
                    // layout.
                    string sql = string.Format("select 'jksb_recordtest' as tablename,b.ID,a.wzmc,a.sbmc,c.sbmc as sblx," +
                        "b.ViewStatus, DATE_FORMAT(b.TestTime, '%Y-%m-%d %H:%i:%s') TestTime, b.PoliceDetails,case when " +
                        "PoliceRankID = 2 Then '预警' when PoliceRankID=3 then '报警' End as " +
                        "PoliceRankDetails from jksbb a INNER JOIN whb_sb c ON a.sbId = c.ID INNER JOIN jksb_recordtest b " +
                        "ON a.ID = b.jcsbId where ifnull(b.PoliceRankID,0) > 1 and ifnull(b.DisposeStatus,0) = 0 and " +
                        "b.czId = {0} ORDER BY testTime desc", AppState.StationId);
                    reader = DatabaseHelper.DBAPI.GetDataReader(conn, sql);

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            Polices police = new Polices();
                            l_Id.Add(reader["ID"].ToString().Trim());
                            police.ID = reader["ID"].ToString().Trim();
                            police.sbmc = reader["wzmc"].ToString().Trim() + "-" + reader["sbmc"].ToString().Trim();
                            police.sblx = reader["sblx"].ToString().Trim();
                            if (reader["ViewStatus"].ToString().Trim() == "0")
                                police.ViewStatus = false;
                            else
                                police.ViewStatus = true;
                            police.IsValid = false;
                            police.PoliceDetails = reader["PoliceDetails"].ToString().Trim();
                            police.PoliceRank = reader["PoliceRankDetails"].ToString().Trim();
                            police.TestTime = reader["TestTime"].ToString().Trim();
                            police.tableName = reader["tableName"].ToString().Trim();

                            l_jc_Record.Add(police);
                        }
                    }
                    reader.Close();
                }

                // The formatted timestamps are compared as text. Their fields are fixed-width
                // digits, so this follows time order, and comparing b to a puts the newest records
                // of both sources first.
                l_jc_Record.Sort(delegate (Polices a, Polices b)
                    {
                        return b.TestTime.CompareTo(a.TestTime);
                    }
                );

                this.Dispatcher.Invoke(new Action(() =>
                    {
                        // The same list instance is reused, so ItemsSource is cleared first to
                        // make the grid pick up the new contents.
                        if (grid1.ItemsSource != null)
                            grid1.ItemsSource = null;
                        grid1.ItemsSource = l_jc_Record;
                    }
                ));
            }
            catch (Exception ex)
            {
                CameraCommands.saveLog(2, "加载数据出错", "SHPolice", "加载数据出错" + ex.Message, 0);
            }
        }

        private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The grid is rebound after the flags change so that it shows the new checkbox
                // states.
                for (int i = 0; i < l_jc_Record.Count; i++)
                {
                    l_jc_Record[i].IsValid = false;
                }
                grid1.ItemsSource = null;
                grid1.ItemsSource = l_jc_Record;
            }
            catch
            { }
        }

        private void SelectAll_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same as the unchecked handler, but every flag is set to true.
                for (int i = 0; i < l_jc_Record.Count; i++)
                {
                    l_jc_Record[i].IsValid = true;
                }
                grid1.ItemsSource = null;
                grid1.ItemsSource = l_jc_Record;
            }
            catch
            { }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {

                // The viewed update runs only if at least one record was loaded during this
                // window's life. It runs on a background thread, so closing does not wait for it.
                if (l_Id.Count > 0)
                {
                    Thread thread = new Thread(new ThreadStart(UpdateStatus));
                    thread.IsBackground = true;
                    thread.Start();
                    
                }
            }
            catch
            { }
        }

        void UpdateStatus()
        {
            try
            {
                // Marks every unviewed record of the station as viewed in both tables, not only
                // the rows shown in the grid.
                DatabaseHelper.DBAPI.ExecuteSQL("update jcsb_recordtest set ViewStatus = 1 where ifnull(ViewStatus,0)=0 and czId = " + AppState.StationId ?? "");
                DatabaseHelper.DBAPI.ExecuteSQL("update jksb_recordtest set ViewStatus = 1 where ifnull(ViewStatus,0)=0 and czId = " + AppState.StationId ?? "");
            }
            catch
            { }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnDispose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string vs_clyj = "";
                Dia_Dispose dia = new Dia_Dispose();
                // Only a confirmed dialog starts disposal; the dialog's trimmed text is passed on
                // as the disposal remark.
                if (dia.ShowDialog() == true)
                {
                    vs_clyj = dia.textBox.Text.Trim();
                    Thread thread = new Thread(new ParameterizedThreadStart(Dispose_Data));
                    thread.IsBackground = true;
                    thread.Start(vs_clyj);
                }
            }
            catch
            { }
        }

        private void Dispose_Data(object clyj)
        {
            try
            {
                // Checked records are split by source table. For example, checked jcsb ID 5 and
                // jksb ID 9 give one log INSERT each, then "update jcsb_recordtest ... ID in (5)"
                // and "update jksb_recordtest ... ID in (9)".
                List<int> l_jcId = new List<int>();
                List<int> l_jkId = new List<int>();
                List<string> strSql = new List<string>();

                // One timestamp is shared by every log row written in this disposal.
                string d_nowtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                for (int i = 0; i < l_jc_Record.ToList().Count; i++)
                {
                    if (l_jc_Record[i].IsValid)
                    {
                        if (l_jc_Record[i].tableName == "jcsb_recordtest")
                        {
                            l_jcId.Add(Convert.ToInt32(l_jc_Record[i].ID));
                        }
                        else
                        {
                            l_jkId.Add(Convert.ToInt32(l_jc_Record[i].ID));
                        }

                        // Every checked record gets a jscb_log row with the station, the current
                        // user, the shared time and the remark. The user name and remark go
                        // through MySqlHelper.EscapeString before being quoted.
                        strSql.Add("INSERT INTO jscb_log (testId,czId,clr,clsj,clyj) VALUES (" + l_jc_Record[i].ID + ","
                            + AppState.StationId + ",'" + MySqlHelper.EscapeString(AppState.u_name ?? "") + "','" + d_nowtime + "','" + MySqlHelper.EscapeString(clyj.ToString().Trim()) + "')");
                    }
                }
                // With nothing checked, no SQL runs and the user is told to select an alarm to
                // dispose of.
                if (l_jcId.Count > 0 || l_jkId.Count > 0)
                {
                    string sValue = "";
                    if (l_jcId.Count > 0)
                    {
                        sValue = String.Join(",", l_jcId.ToArray());
                        // Disposed records are marked both viewed and disposed, which drops them
                        // from LoadData's DisposeStatus = 0 filter.
                        strSql.Add("update jcsb_recordtest set ViewStatus = 1,DisposeStatus = 1 where ID in (" + sValue + ") and czId = " + AppState.StationId ?? "");

                    }
                    if(l_jkId.Count > 0)
                    {
                        sValue = String.Join(",", l_jkId.ToArray());
                        strSql.Add("update jksb_recordtest set ViewStatus = 1,DisposeStatus = 1 where ID in (" + sValue + ") and czId = " + AppState.StationId ?? "");

                    }

                    if (strSql.Count > 0)
                    {
                        bool flag = false;
                        // All inserts and updates go to transactionOp in one call. The grid and
                        // the main window are refreshed only when it reports success.
                        flag = DatabaseHelper.DBAPI.transactionOp(strSql);

                        if (flag)
                        {
                            // The reload and the main window's Initdata each run on their own
                            // background thread.
                            Thread thread = new Thread(new ThreadStart(LoadData));
                            thread.IsBackground = true;
                            thread.Start();
                            thread = new Thread(new ThreadStart(ChangePoliceNum));
                            thread.IsBackground = true;
                            thread.Start();
                        }
                    }
                }
                else
                {
                    CameraCommands.ShowError("未选择需要处理的报警");
                }
            }
            catch
            { }
        }

        void ChangePoliceNum()
        {
            // Uses the MainWindow given to the constructor. It is called from a background thread
            // started in Dispose_Data.
            Main.Initdata();
        }

        private void grid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only jksb_recordtest rows open a detail window, passing that record's ID. The
                // first such selected row wins, and jcsb_recordtest rows open nothing.
                foreach (var handle in grid1.GetSelectedRowHandles())
                {
                    if (grid1.GetCellValue(handle, "tableName").ToString().Trim() == "jksb_recordtest")
                    {
                        Frm_JK_Police_View win_jk_police = new Frm_JK_Police_View(Convert.ToInt32(grid1.GetCellValue(handle, "ID").ToString().Trim()));
                        win_jk_police.Show();
                        break;
                    }
                }
            }
            catch
            { }
        }

    }
}
