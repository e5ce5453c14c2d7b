/*
 * Lists the unhandled alarm rows for pub.u_cz from jcsb_recordtest and jksb_recordtest in one grid
 * and lets the user mark them handled. A background thread fills l_jc_Record from both tables and
 * binds it to grid1. Each row's IsValid flag marks it for handling, and the select-all box flips
 * every row's flag. Handling asks Dia_Dispose for a message, then writes a log row per marked
 * alarm and marks them handled in one transaction, reloading the grid and calling Main.Initdata on
 * success. Closing the window marks every unviewed row for pub.u_cz as viewed.
 */
using DB_Con;
using DevExpress.Xpf.Core;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace fenriFen
{
    /// <summary>
    /// Frm_Police_View.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_Police_View : DXWindow
    {
        public int PoliceCount = 0;
        /// <summary>
        /// Collects the ID of every loaded row; Window_Closing only checks whether it is non-empty
        /// to decide whether the viewed flags need updating.
        /// </summary>
        private List<string> l_Id = new List<string>();
        /// <summary>
        /// Rows bound to grid1; each carries tableName so handling knows which table its ID belongs
        /// to.
        /// </summary>
        private List<Polices> l_jc_Record = new List<Polices>();
        /// <summary>
        /// Main window passed in by the constructor, refreshed through Initdata after alarms are
        /// handled.
        /// </summary>
        private MainWindow Main = null;

        public Frm_Police_View(MainWindow Main1)
        {
            InitializeComponent();
            Main = Main1;
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Thread td = new Thread(new ThreadStart(LoadData));
                td.IsBackground = true;
                td.Start();
            }
            catch (Exception ex)
            {
                comm.saveLog(2, "窗体加载出错", "SHPolice", "窗体加载出错" + ex.Message, 0);
            }
        }


        private void LoadData()
        {
            try
            {
                // Cleared before each load so a reload after handling does not duplicate rows.
                if (l_jc_Record.Count > 0)
                    l_jc_Record.Clear();
                using (MySqlConnection Conn = new MySqlConnection(DBConfig.ConString))
                {
                    // Only rows with PoliceRankID above 1 and DisposeStatus 0 or null are taken,
                    // newest first. Ranks 2 and 3 get their two labels; any higher rank gets a
                    // null label, which reads back as an empty string. The constant tablename
                    // column tags each row with its source table.
                    MySqlDataReader mdr = DBAPI.GetDataReader(Conn, "select 'jcsb_recordtest' as tablename,b.ID,a.wzmc,a.sbmc,c.sbmc as sblx,b.ViewStatus,b.TestTime,b.PoliceDetails,case when PoliceRankID = 2 Then '预警' when PoliceRankID=3 then '报警' End as PoliceRankDetails from vjcsbb a INNER JOIN whb_sb c ON a.sbId = c.ID INNER JOIN jcsb_recordtest b ON a.ID = b.jcsbId where ifnull(b.PoliceRankID,0) > 1 and ifnull(b.DisposeStatus,0) = 0 and b.czId = " + pub.u_cz + " ORDER BY testTime desc");
                    if (mdr.HasRows)
                    {
                        while (mdr.Read())
                        {
                            Polices police = new Polices();
                            l_Id.Add(mdr["ID"].ToString().Trim());
                            police.ID = mdr["ID"].ToString().Trim();
                            police.sbmc = mdr["wzmc"].ToString().Trim() + "-" + mdr["sbmc"].ToString().Trim();
                            police.sblx = mdr["sblx"].ToString().Trim();
                            // ViewStatus reads as viewed unless it is exactly 0; a null gives an
                            // empty string and so also counts as viewed.
                            if (mdr["ViewStatus"].ToString().Trim() == "0")
                                police.ViewStatus = false;
                            else
                                police.ViewStatus = true;
                            // Every row starts unmarked for handling.
                            police.IsValid = false;
                            police.PoliceDetails = mdr["PoliceDetails"].ToString().Trim();
                            police.PoliceRank = mdr["PoliceRankDetails"].ToString().Trim();
                            police.TestTime = mdr["TestTime"].ToString().Trim();
                            police.tableName = mdr["tableName"].ToString().Trim();
                            l_jc_Record.Add(police);
                        }
                    }
                    mdr.Close();
                    // Same query shape against jksbb and jksb_recordtest. Its rows are appended
                    // after the jcsb rows, so each table's rows are newest first, but the two
                    // tables are not merged by time.
                    mdr = DBAPI.GetDataReader(Conn, "select 'jksb_recordtest' as tablename,b.ID,a.wzmc,a.sbmc,c.sbmc as sblx,b.ViewStatus,b.TestTime,b.PoliceDetails,case when PoliceRankID = 2 Then '预警' when PoliceRankID=3 then '报警' End as PoliceRankDetails from jksbb a INNER JOIN whb_sb c ON a.sbId = c.ID INNER JOIN jksb_recordtest b ON a.ID = b.jcsbId where ifnull(b.PoliceRankID,0) > 1 and ifnull(b.DisposeStatus,0) = 0 and b.czId = " + pub.u_cz + " ORDER BY testTime desc");
                    if (mdr.HasRows)
                    {
                        while (mdr.Read())
                        {
                            Polices police = new Polices();
                            l_Id.Add(mdr["ID"].ToString().Trim());
                            police.ID = mdr["ID"].ToString().Trim();
                            police.sbmc = mdr["wzmc"].ToString().Trim() + "-" + mdr["sbmc"].ToString().Trim();
                            police.sblx = mdr["sblx"].ToString().Trim();
                            if (mdr["ViewStatus"].ToString().Trim() == "0")
                                police.ViewStatus = false;
                            else
                                police.ViewStatus = true;
                            police.IsValid = false;
                            police.PoliceDetails = mdr["PoliceDetails"].ToString().Trim();
                            police.PoliceRank = mdr["PoliceRankDetails"].ToString().Trim();
                            police.TestTime = mdr["TestTime"].ToString().Trim();
                            police.tableName = mdr["tableName"].ToString().Trim();
                            l_jc_Record.Add(police);
                        }
                    }
                    mdr.Close();
                }

                // The grid is touched only through Dispatcher because this runs on a worker
                // thread; setting null first forces a rebind even when the same list instance is
                // assigned.
                Dispatcher.Invoke(new Action(() =>
                {
                    if (grid1.ItemsSource != null) grid1.ItemsSource = null;
                    grid1.ItemsSource = l_jc_Record;
                }));

            }
            catch (Exception ex)
            {
                comm.saveLog(2, "加载数据出错", "SHPolice", "加载数据出错" + ex.Message, 0);
            }
        }

        private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rebinding the same list afterwards makes the grid re-read every row's IsValid
                // flag.
                for (int i = 0; i < l_jc_Record.Count; i++)
                {
                    l_jc_Record[i].IsValid = false;
                }
                grid1.ItemsSource = null;
                grid1.ItemsSource = l_jc_Record;
            }
            catch { }
        }

        private void SelectAll_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                for (int i = 0; i < l_jc_Record.Count; i++)
                {
                    l_jc_Record[i].IsValid = true;
                }
                grid1.ItemsSource = null;
                grid1.ItemsSource = l_jc_Record;
            }
            catch { }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (l_Id.Count > 0)
                {
                    // The update runs on a background thread so closing does not wait on the
                    // database.
                    Thread td = new Thread(new ThreadStart(UpdateStatus));
                    td.IsBackground = true;
                    td.Start();
                }
            }
            catch { }
        }

        private void UpdateStatus()
        {
            try
            {
                // Marks every unviewed row for pub.u_cz as viewed in both tables, not only the
                // rows shown here; ifnull treats a null ViewStatus as unviewed.
                DBAPI.ExecuteSQL("update jcsb_recordtest set ViewStatus = 1 where ifnull(ViewStatus,0)=0 and czId = " + pub.u_cz + "");
                DBAPI.ExecuteSQL("update jksb_recordtest set ViewStatus = 1 where ifnull(ViewStatus,0)=0 and czId = " + pub.u_cz + "");
            }
            catch { }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnDispose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string DisposeMsg = "";
                Dia_Dispose Dispo = new Dia_Dispose();
                // Only a true dialog result goes on, and the dialog's trimmed text becomes the
                // handling message.
                if (Dispo.ShowDialog() == true)
                {
                    DisposeMsg = Dispo.textBox.Text.Trim();
                    Thread td = new Thread(new ParameterizedThreadStart(Dispose_Data));
                    td.IsBackground = true;
                    td.Start(DisposeMsg);
                }
            }
            catch { }
        }

        private void Dispose_Data(object clyj)
        {
            try
            {
                List<int> jcsb = new List<int>();
                List<int> jksb = new List<int>();
                List<string> sql = new List<string>();
                // One timestamp is taken so all log rows of this batch share it.
                string czsj = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                for (int i = 0; i < l_jc_Record.ToList().Count; i++)
                {
                    if (l_jc_Record[i].IsValid)
                    {
                        // IDs are split by source table; any row not tagged jcsb_recordtest is
                        // treated as jksb_recordtest.
                        if (l_jc_Record[i].tableName == "jcsb_recordtest")
                        {
                            jcsb.Add(Convert.ToInt32(l_jc_Record[i].ID));
                        }
                        else
                        {
                            jksb.Add(Convert.ToInt32(l_jc_Record[i].ID));
                        }
                        // One jscb_log insert per marked row; only the message goes through
                        // EscapeString.
                        sql.Add("INSERT INTO jscb_log (testId,czId,clr,clsj,clyj) VALUES (" + l_jc_Record[i].ID + "," + pub.u_cz + ",'" + pub.u_name + "','" + czsj + "','" + MySqlHelper.EscapeString(clyj.ToString().Trim()) + "')");
                    }
                }

                // Example: marked jcsb rows 5 and 7 and jksb row 9 give three inserts, an update
                // of jcsb_recordtest where ID in (5,7) and one of jksb_recordtest where ID in (9),
                // all sent together to DBAPI.transactionOp.
                if (jcsb.Count > 0 || jksb.Count > 0)
                {
                    string ids = "";
                    if (jcsb.Count > 0)
                    {
                        ids = string.Join(",", jcsb.ToArray());
                        sql.Add("update jcsb_recordtest set ViewStatus = 1,DisposeStatus = 1 where ID in (" + ids + ") and czId = " + pub.u_cz + "");
                    }
                    if (jksb.Count > 0)
                    {
                        ids = string.Join(",", jksb.ToArray());
                        sql.Add("update jksb_recordtest set ViewStatus = 1,DisposeStatus = 1 where ID in (" + ids + ") and czId = " + pub.u_cz + "");
                    }

                    if (sql.Count > 0)
                    {
                        bool result = false;
                        result = DBAPI.transactionOp(sql);
                        // On success, the grid reload and the main window refresh run on separate
                        // background threads; on failure, nothing further happens here.
                        if (result)
                        {
                            Thread td = new Thread(new ThreadStart(LoadData));
                            td.IsBackground = true;
                            td.Start();
                            td = new Thread(new ThreadStart(ChangePoliceNum));
                            td.IsBackground = true;
                            td.Start();
                        }
                    }
                }
                else
                {
                    comm.ShowError("未选择需要处理的报警");
                }
            }
            catch { }
        }

        private void ChangePoliceNum()
        {
            // Runs on a worker thread, so Initdata is called off the UI thread.
            Main.Initdata();
        }

        private void grid1_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Only jksb_recordtest rows open a detail window, and only for the first such
                // selected row; jcsb rows are passed over.
                foreach (int rowHandles in grid1.GetSelectedRowHandles())
                {
                    if (grid1.GetCellValue(rowHandles, "tableName").ToString().Trim() == "jksb_recordtest")
                    {
                        Frm_JK_Police_View view = new Frm_JK_Police_View(Convert.ToInt32(grid1.GetCellValue(rowHandles, "ID").ToString().Trim()));
                        view.Show();
                        break;
                    }
                }

            }
            catch { }
        }
    }
}
