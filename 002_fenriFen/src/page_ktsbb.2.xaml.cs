/*
 * Maintains the ktsbb air-conditioner device rows whose czId equals pub.u_cz, through a DevExpress
 * grid and an edit form. LoadData reads the rows on a background thread and binds them on the UI
 * thread. It runs when the page loads and after each successful save or delete. sel_index ties the
 * form to a record: 0 means saving inserts a new row, while a positive value is the ID of the row
 * picked in the grid, which saving updates and deleting removes. Init clears the form back to
 * insert mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MySql.Data.MySqlClient;
using System.Threading;
using System.Windows.Threading;

namespace fenriFen
{
    /// <summary>
    /// Page_ktsbb.xaml 的交互逻辑
    /// </summary>
    /// 
    public partial class Page_ktsbb : Page
    {
        /// <summary>
        /// 0 selects insert on save. A positive value is a row ID, taken from the grid's ID column
        /// by grid_MouseDown and by the delete handler.
        /// </summary>
        public int sel_index = 0;
        public Page_ktsbb()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Index 1 is the default priority here and in Init.
                t_yxj.SelectedIndex = 1;
                Thread thd = new Thread(LoadData);
                thd.IsBackground = true;
                thd.Start();
            }
            catch
            { }
        }
        private void LoadData()
        {
            try
            {
                // Rows are read in ID order.
                MySqlDataAdapter sda = new MySqlDataAdapter("select ID,sbmc,wzmc,ipdz,tdh,ObjectId,bz,yxj from ktsbb where czId = " + pub.u_cz + " Order by ID", DB_Con.DBConfig.ConString);
                DataTable dt = new DataTable();
                sda.Fill(dt);

                // Invoke blocks the worker until the grid holds the table. Any failure while
                // reading is swallowed, and the grid keeps its previous rows.
                this.Dispatcher.Invoke(new Action(
                       delegate
                       {
                            grid.ItemsSource = dt;
                       }));
                dt.Dispose();
                sda.Dispose();
            }
            catch
            {}
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void Init()
        {
            try
            {
                sel_index = 0;
                title.Header = "新增";
                t_sbmc.Text = "";
                t_wzmc.Text = "";
                // The IP box is prefilled with a network prefix for the user to complete.
                t_ipdz.Text = "192.168.1.";
                t_tdh.Text = "";
                t_ObjectId.Text = "";
                t_bz.Text = "";
                t_yxj.SelectedIndex = 1;
            }
            catch
            { }
        }
        /// <summary>
        /// 新增
        /// </summary>
        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                Init();
            }
            catch
            {}
        }
        /// <summary>
        /// 删除
        /// </summary>
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string mc = "";
                // Only the first selected row is read. The previous sel_index is kept so that
                // cancelling the confirmation restores it.
                int prev_index = sel_index;
                foreach (int rowHandle in grid.GetSelectedRowHandles())
                {
                    sel_index = System.Convert.ToInt32(grid.GetCellValue(rowHandle, "ID").ToString().Trim());
                    mc = grid.GetCellValue(rowHandle, "sbmc").ToString().Trim();
                    break;
                }
                // With no grid selection, sel_index keeps its old value, so the record last loaded
                // into the form is offered for deletion.
                if (sel_index > 0)//确定删除哪个空调
                {
                    if (comm.ShowAsk("是否删除空调： " + mc + "？", "删除警告"))
                    {
                        int i = -1;
                        i = DB_Con.DBAPI.ExecuteSQL("delete from ktsbb where ID = " + sel_index + "") ;
                        // A count above 0 means a row was removed; otherwise the form still points
                        // at that ID.
                        if (i > 0)
                        {
                            Init();
                            Thread thd = new Thread(LoadData);
                            thd.IsBackground = true;
                            thd.Start();
                        }
                    }
                    else
                    {
                        sel_index = prev_index;
                    }
                }
            }
            catch
            {}
        }

        /// <summary>
        /// 选中
        /// </summary>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Copies the first selected row into the form and switches the header to edit
                // mode.
                foreach (int rowHandle in grid.GetSelectedRowHandles())
                {
                    sel_index = System.Convert.ToInt32(grid.GetCellValue(rowHandle, "ID").ToString().Trim());
                    t_bz.Text = grid.GetCellValue(rowHandle, "bz").ToString().Trim();
                    t_tdh.Text = grid.GetCellValue(rowHandle, "tdh").ToString().Trim();
                    t_sbmc.Text = grid.GetCellValue(rowHandle, "sbmc").ToString().Trim();
                    t_wzmc.Text = grid.GetCellValue(rowHandle, "wzmc").ToString().Trim();
                    t_ipdz.Text = grid.GetCellValue(rowHandle, "ipdz").ToString().Trim();
                    t_yxj.Text = grid.GetCellValue(rowHandle, "yxj").ToString().Trim();
                    t_ObjectId.Text = grid.GetCellValue(rowHandle, "ObjectId").ToString().Trim();
                    title.Header = "编辑";
                    break;
                }
            }
            catch
            {}
        }
        /// <summary>
        /// 选择CAD上的控件，并给当前默认的设备坐标
        /// </summary>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preview opens only when a drawing path is set. SetText is handed over as the
                // callback that writes the picked object ID into t_ObjectId.
                if (pub.CAD_Path != "")
                {
                    Frm_DXF_Preview DXF_Prew = new Frm_DXF_Preview(new SetTextHandler(SetText));
                    DXF_Prew.DXF_Path = pub.CAD_Path;
                    DXF_Prew.Show();
                }
            }
            catch
            { }
        }
        private void SetText(string str)
        {
            SetText(t_ObjectId, str);
        }

        private void SetText(TextBox t, string str)
        {
            t.Text = str;
        }

        /// <summary>
        /// 保存数据
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks run in order and stop at the first failure, focusing the box at fault.
                if (t_sbmc.Text.Trim() == "")
                {
                    comm.ShowError("请输入空调设备名称");
                    t_sbmc.Focus();
                    return;
                }
                if (t_wzmc.Text.Trim() == "")
                {
                    comm.ShowError("请输入所在位置");
                    t_wzmc.Focus();
                    return;
                }
                if (t_ipdz.Text.Trim() == "")
                {
                    comm.ShowError("请输入IP地址");
                    t_ipdz.Focus();
                    return;
                }
                if (t_tdh.Text.Trim() == "")
                {
                    comm.ShowError("请输入设备通道号");
                    t_tdh.Focus();
                    return;
                }
                if (!comm.IsNum(t_tdh.Text.Trim()))
                {
                    comm.ShowError("通道号输入必须位数字");
                    t_tdh.Focus();
                    return;
                }
                if (t_yxj.Text.Trim() == "")
                {
                    comm.ShowError("请选择优先级");
                    t_yxj.Focus();
                    return;
                }
                List<string> sqllist = new List<string>();
                // Text fields are escaped with MySqlHelper.EscapeString. tdh is inserted as typed
                // after the IsNum check, and yxj goes through int.Parse, so a non-numeric priority
                // throws and the save silently does nothing.
                if (sel_index > 0)//修改
                {
                    sqllist.Add("update ktsbb set sbmc = '" + MySqlHelper.EscapeString(t_sbmc.Text.Trim()) + "',"
                                                          + "wzmc = '" + MySqlHelper.EscapeString(t_wzmc.Text.Trim()) + "',"
                                                          + "ipdz = '" + MySqlHelper.EscapeString(t_ipdz.Text.Trim()) + "',"
                                                          + "bz = '" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "',"
                                                          + "tdh = " + t_tdh.Text.Trim() + ","
                                                          + "yxj = " + int.Parse(t_yxj.Text.Trim()) + ","
                                                          + "objectId = '" + MySqlHelper.EscapeString(t_ObjectId.Text.Trim()) + "' where id = " + sel_index + "");
                }
                else//新增
                {
                    sqllist.Add("INSERT INTO ktsbb (czId,sbmc,wzmc,ipdz,bz,tdh,ObjectId,yxj) VALUES ("
                                                + pub.u_cz + ",'"
                                                + MySqlHelper.EscapeString(t_sbmc.Text.Trim()) + "','"
                                                + MySqlHelper.EscapeString(t_wzmc.Text.Trim()) + "','"
                                                + MySqlHelper.EscapeString(t_ipdz.Text.Trim()) + "','"
                                                + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "',"
                                                + t_tdh.Text.Trim() + ",'"
                                                + MySqlHelper.EscapeString(t_ObjectId.Text.Trim()) + "',"
                                                + int.Parse(t_yxj.Text.Trim()) + ")");
                }
                if (sqllist.Count > 0)
                {
                    bool i = false;
                    // Statements run through transactionOp. On success, the form resets to insert
                    // mode and the grid reloads in the background.
                    i = DB_Con.DBAPI.transactionOp(sqllist);
                    if (i)
                    {
                        comm.ShowWarning("保存成功！");
                        Init();
                        Thread thd = new Thread(LoadData);
                        thd.IsBackground = true;
                        thd.Start();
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
            {}
        }

    }
}
