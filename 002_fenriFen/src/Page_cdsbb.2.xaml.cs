/*
 * Maintains the rows of table cdsbb for the current station pub.u_cz, through a grid and an edit
 * form. LoadData runs on a background thread, reads the equipment-type ID and the station's rows,
 * and hands the table to the grid through the Dispatcher. sel_index holds the form's edit target:
 * 0 means a new record, and a positive value is the ID of the row loaded from the grid. Saving
 * validates the form and writes either an INSERT or an UPDATE. After a successful save or delete,
 * the form returns to new-record mode and the grid reloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DB_Con;
using System.Threading;

namespace fenriFen
{
    /// <summary>
    /// Page_cdsbb.xaml 的交互逻辑
    /// </summary>
    public partial class Page_cdsbb : Page
    {
        /// <summary>
        /// 0 is new-record mode and otherwise holds the ID of the row shown in the form.
        /// Button_Click uses it to choose UPDATE over INSERT, and the delete handler uses it to
        /// pick the target row.
        /// </summary>
        int sel_index = 0;
        /// <summary>
        /// The whb_sb ID found by LoadData. It is written unquoted into the sbId column on every
        /// save.
        /// </summary>
        private string sbid = "";
        public Page_cdsbb()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads on a background thread so the database queries do not block the UI. Setting
        /// IsBackground means the thread does not keep the process alive.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            System.Threading.Thread t = new Thread(LoadData);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs off the UI thread. Any database or conversion error is swallowed, leaving the grid
        /// as it was.
        /// </summary>
        private void LoadData()
        {
            try
            {
                sbid = DBAPI.getSQLReturn("select ID from whb_sb where sbmc = '电缆成端监测'").ToString().Trim();


                // Adds a constant sblx column for display, filters on the current station, and
                // orders the rows by ID.
                MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter("select ID,'电缆成端监测' as sblx,sbmc,wzmc,ipdz,tdh,bz,yxj from cdsbb where czId = " + pub.u_cz + " Order by ID", DBConfig.ConString);
                DataTable dt = new DataTable();
                da.Fill(dt);
                // The grid can only be touched on the UI thread. Invoke waits for the assignment,
                // so it finishes before the disposals below run.
                this.Dispatcher.Invoke(new Action(
                    () =>
                    {
                        grid.ItemsSource = dt;
                    }));
                dt.Dispose();
                da.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Switches the form back to new-record mode. It clears the fields, pre-fills the IP box
        /// with a subnet prefix, and selects the second priority entry (index 1).
        /// </summary>
        private void Init()
        {
            try
            {
                sel_index = 0;
                title.Header = "新增";
                t_sbmc.Text = "";
                t_wzmc.Text = "";
                t_ipdz.Text = "192.168.1.";
                t_tdh.Text = "";
                t_bz.Text = "";
                t_yxj.SelectedIndex = 1;
            }
            catch
            {
            }
        }

        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                Init();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Delete handler. It takes only the first selected row (the loop breaks after one) and
        /// asks for confirmation before issuing the DELETE.
        /// </summary>
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string sbmc = "";
                // Saved so that a declined confirmation restores the form's edit target. With no
                // row selected, sel_index keeps its prior value, so the row already in the form is
                // the one offered for deletion.
                int prev_index = sel_index;
                int[] selected_rows = grid.GetSelectedRowHandles();
                for (int i = 0; i < selected_rows.Length; i++)
                {
                    int rowhandle = selected_rows[i];
                    sel_index = Convert.ToInt32(grid.GetCellValue(rowhandle, "ID").ToString().Trim());
                    sbmc = grid.GetCellValue(rowhandle, "sbmc").ToString().Trim();
                    break;
                }

                if (sel_index > 0)
                {
                    if (comm.ShowAsk("是否删除成端监测： " + sbmc + "？", "删除警告"))
                    {
                        int o = -1;
                        // ExecuteSQL's result above 0 is treated as a removed row. In that case
                        // the form resets and the grid reloads, and otherwise nothing changes.
                        o = DBAPI.ExecuteSQL("delete from cdsbb where ID = " + sel_index);
                        if (o > 0)
                        {
                            Init();

                            System.Threading.Thread t = new Thread(LoadData);
                            t.IsBackground = true;
                            t.Start();
                        }
                    }
                    else
                    {
                        sel_index = prev_index;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the first selected row into the form and switches to edit mode by setting
        /// sel_index to that row's ID.
        /// </summary>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int[] selected_rows = grid.GetSelectedRowHandles();
                for (int i = 0; i < selected_rows.Length; i++)
                {
                    int rowhandle = selected_rows[i];
                    sel_index = Convert.ToInt32(grid.GetCellValue(rowhandle, "ID").ToString().Trim());
                    t_bz.Text = grid.GetCellValue(rowhandle, "bz").ToString().Trim();
                    t_tdh.Text = grid.GetCellValue(rowhandle, "tdh").ToString().Trim();
                    t_sbmc.Text = grid.GetCellValue(rowhandle, "sbmc").ToString().Trim();
                    t_wzmc.Text = grid.GetCellValue(rowhandle, "wzmc").ToString().Trim();
                    t_ipdz.Text = grid.GetCellValue(rowhandle, "ipdz").ToString().Trim();
                    // The priority combo box is set by text, so the value must match one of its
                    // entries to select it.
                    t_yxj.Text = grid.GetCellValue(rowhandle, "yxj").ToString().Trim();
                    title.Header = "编辑";
                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Save handler. The validation chain stops at the first empty or invalid field, shows a
        /// message and focuses that field. The channel number must also pass comm.IsNum.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (t_sbmc.Text.Trim() == "")
                {
                    comm.ShowError("请输入电缆名称");
                    t_sbmc.Focus();
                    return;
                }
                else
                    if (t_wzmc.Text.Trim() == "")
                    {
                        comm.ShowError("请输入所在位置");
                        t_wzmc.Focus();
                        return;
                    }
                    else
                        if (t_ipdz.Text.Trim() == "")
                        {
                            comm.ShowError("请输入IP地址");
                            t_ipdz.Focus();
                            return;
                        }
                        else
                            if (t_tdh.Text.Trim() == "")
                            {
                                comm.ShowError("请输入设备通道号");
                                t_tdh.Focus();
                                return;
                            }
                            else
                                if (!comm.IsNum(t_tdh.Text.Trim()))
                                {
                                    comm.ShowError("通道号输入必须位数字");
                                    t_tdh.Focus();
                                    return;
                                }
                                else
                                    if (t_yxj.Text.Trim() == "")
                                    {
                                        comm.ShowError("请选择优先级");
                                        t_yxj.Focus();
                                        return;
                                    }

                // Text values are escaped before being quoted into the SQL. sbid, sel_index and
                // pub.u_cz are inserted as bare numbers.
                string s_sbmc = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_sbmc.Text.Trim());
                string s_wzmc = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_wzmc.Text.Trim());
                string s_ipdz = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_ipdz.Text.Trim());
                string s_bz = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_bz.Text.Trim());
                string s_tdh = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_tdh.Text.Trim());
                string s_yxj = MySql.Data.MySqlClient.MySqlHelper.EscapeString(t_yxj.Text.Trim());

                List<string> lsdml = new List<string>();
                // A positive sel_index updates that row, and 0 inserts a new row for the current
                // station.
                if (sel_index > 0)
                {
                    lsdml.Add("update cdsbb set sbmc = '" + s_sbmc + "',wzmc = '" + s_wzmc + "',ipdz = '" + s_ipdz + "',bz = '" + s_bz + "',tdh = '" + s_tdh + "',yxj = '" + s_yxj + "',sbId = " + sbid + " where id = " + sel_index + "");
                }
                else
                {
                    lsdml.Add("INSERT INTO cdsbb (czId,sbmc,wzmc,ipdz,bz,tdh,sbId,yxj) VALUES (" + pub.u_cz + ",'" + s_sbmc + "','" + s_wzmc + "','" + s_ipdz + "','" + s_bz + "','" + s_tdh + "'," + sbid + ",'" + s_yxj + "')");
                }



                if (lsdml.Count > 0)
                {
                    bool bcg = false;
                    // The statement list runs through transactionOp, and true means it committed.
                    bcg = DBAPI.transactionOp(lsdml);
                    if (bcg)
                    {
                        comm.ShowWarning("保存成功！");
                        // After a successful save, the form returns to new-record mode and the
                        // grid reloads in the background.
                        Init();

                        System.Threading.Thread t = new Thread(LoadData);
                        t.IsBackground = true;
                        t.Start();
                    }
                    else
                    {
                        comm.ShowError("保存失败，请与管理员联系！");
                    }
                }
                else
                {
                    comm.ShowError("保存失败，请与管理员联系！");
                }
            }
            catch
            {
            }
        }
    }
}
