/*
 * Maintains the jcsbb rows of the current pub.u_cz with a grid and an edit form. LoadData fills
 * the grid on a background thread, and grid_MouseDown copies the first selected row into the form
 * and its ID into sel_ID. Button_Click validates the form, then either updates row sel_ID or
 * inserts a new row whose sbId comes from the t_sblx picker. Init returns the form to new-row mode
 * with sel_ID -1, and it runs after every successful save or delete, followed by a reload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using MySql.Data.MySqlClient;
using DB_Con;
using vgs;
using System.Windows.Forms.Integration;
using DevExpress.Utils.Serializing.Helpers;
using System.Drawing.Printing;
using DevExpress.Xpf.Printing;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.LayoutControl;
using System.Windows.Controls.Primitives;
using DevExpress.Xpf.Charts;
namespace fenriFen
{
    /// <summary>
    /// Page_jcsbb.xaml 的交互逻辑
    /// </summary>
    public partial class Page_jcsbb : Page
    {
        /// <summary>
        /// -1 means no row is loaded; any positive value makes the next save an UPDATE of that ID.
        /// The delete handler also uses this field.
        /// </summary>
        public int sel_ID = -1;
        public Page_jcsbb()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The query runs off the UI thread while the type picker is filled on it.
                Thread t = new Thread(new ThreadStart(LoadData));
                t.IsBackground = true;
                t.Start();

                // Fills the type picker from whb_sb rows whose lx is not '摄像头'; Button_Click reads
                // each item's Value back as sbId.
                comm.LoadComm(t_sblx, "whb_sb", "sbmc", "ID", " and lx != '摄像头'", "");
            }
            catch { }
        }

        private void LoadData()
        {
            try
            {
                // The INNER JOIN drops jcsbb rows whose sbId matches no whb_sb row. The type name
                // a.sbmc is shown as sblx, and rows are ordered by type ID, then by their own ID.
                MySqlDataAdapter ada = new MySqlDataAdapter("select b.ID,a.sbmc as sblx,b.sbmc,b.wzmc,b.IPdz,b.yxj,b.bz,b.czId,b.ObjectId,b.tdh from whb_sb a INNER JOIN jcsbb b ON a.ID = b.sbId where b.czId = " + pub.u_cz + " Order by a.ID,b.ID", DBConfig.ConString);
                DataTable tab = new DataTable();
                ada.Fill(tab);
                // The grid must be touched on the UI thread; Invoke waits for the assignment
                // before the disposes run.
                this.Dispatcher.Invoke(new Action(delegate()
                {
                    grid.ItemsSource = tab;
                }));
                tab.Dispose();
                ada.Dispose();
            }
            catch { }
        }

        private void Init()
        {
            try
            {
                t_bz.Text = "";
                // Button_Click rejects this exact prefix, so a real address must be typed after
                // it.
                t_IPdz.Text = "192.168.0.";
                t_sblx.SelectedIndex = -1;
                t_sbmc.Text = "";
                t_tdh.Text = "1";
                t_wzmc.Text = "";
                // Preselects the second priority entry, whose text must be numeric to pass
                // Button_Click.
                t_yxj.SelectedIndex = 1;
                t_ObjectId.Text = "";
                sel_ID = -1;
                title.Header = "新增";
            }
            catch { }
        }

        private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                Init();
            }
            catch { }
        }

        /// <summary>
        /// Deletes only the first selected row after confirmation. The ID is read as a 32-bit
        /// integer.
        /// </summary>
        private void BarButtonItem_ItemClick_1(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            try
            {
                string sbmc = "";
                // sel_ID is reused to hold the delete target, so its earlier value is kept to be
                // restored if the user declines.
                int prev_index = sel_ID;
                int[] selrow = grid.GetSelectedRowHandles();
                // With no selection sel_ID keeps the row last loaded by a grid click, and the
                // prompt names it with an empty sbmc.
                for (int i = 0; i < selrow.Length; i++)
                {
                    int j = selrow[i];
                    sel_ID = Convert.ToInt32(grid.GetCellValue(j, "ID").ToString().Trim());
                    sbmc = grid.GetCellValue(j, "sbmc").ToString().Trim();
                    break;
                }

                if (sel_ID > 0)
                {
                    if (comm.ShowAsk("是否删除监测设备名称： " + sbmc + "？", "删除警告"))
                    {
                        int iret = -1;
                        iret = DBAPI.ExecuteSQL("delete from jcsbb where ID = " + sel_ID + "");
                        // On success Init sets sel_ID to -1 before the reload, so the next save
                        // cannot target the deleted ID.
                        if (iret > 0)
                        {
                            Init();
                            Thread t = new Thread(new ThreadStart(LoadData));
                            t.IsBackground = true;
                            t.Start();
                        }
                    }
                    else
                    {
                        // Restored so a cancelled delete leaves the form editing the row it showed
                        // before.
                        sel_ID = prev_index;
                    }
                }
            }
            catch { }
        }

        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only the first selected row is copied; sblx and yxj are pushed into the pickers
                // through their Text.
                int[] selrow = grid.GetSelectedRowHandles();
                for (int i = 0; i < selrow.Length; i++)
                {
                    int j = selrow[i];
                    sel_ID = Convert.ToInt32(grid.GetCellValue(j, "ID").ToString().Trim());
                    t_bz.Text = grid.GetCellValue(j, "bz").ToString().Trim();
                    t_IPdz.Text = grid.GetCellValue(j, "IPdz").ToString().Trim();
                    t_sblx.Text = grid.GetCellValue(j, "sblx").ToString().Trim();
                    t_sbmc.Text = grid.GetCellValue(j, "sbmc").ToString().Trim();
                    t_tdh.Text = grid.GetCellValue(j, "tdh").ToString().Trim();
                    t_wzmc.Text = grid.GetCellValue(j, "wzmc").ToString().Trim();
                    t_yxj.Text = grid.GetCellValue(j, "yxj").ToString().Trim();
                    t_ObjectId.Text = grid.GetCellValue(j, "ObjectId").ToString().Trim();
                    title.Header = "编辑";
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Callback for Frm_DXF_Preview; it writes the picked value into t_ObjectId.
        /// </summary>
        private void SetText(string str)
        {
            SetText(t_ObjectId, str);
        }

        private void SetText(System.Windows.Controls.TextBox t, string str)
        {
            t.Text = str;
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preview opens only when a CAD path is set, non-modally, with SetText as its
                // callback.
                if (pub.CAD_Path != "")
                {
                    Frm_DXF_Preview NewWin = new Frm_DXF_Preview(new SetTextHandler(SetText));
                    NewWin.DXF_Path = pub.CAD_Path;
                    NewWin.Show();
                }
            }
            catch { }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks stop at the first failure and focus that field; this one also guarantees
                // SelectedItem is set before the cast below.
                if (t_sblx.SelectedIndex < 0)
                {
                    comm.ShowError("请选择设备所属类型");
                    t_sblx.Focus();
                    return;
                }

                if (t_sbmc.Text.Trim() == "")
                {
                    comm.ShowError("请输入设备名称");
                    t_sbmc.Focus();
                    return;
                }

                if (t_wzmc.Text.Trim() == "")
                {
                    comm.ShowError("请输入位置描述");
                    t_wzmc.Focus();
                    return;
                }

                // Rejects an empty box and also the untouched prefix that Init puts there.
                if (t_IPdz.Text.Trim() == "" || t_IPdz.Text.Trim() == "192.168.0.")
                {
                    comm.ShowError("请输入登录地址");
                    t_IPdz.Focus();
                    return;
                }

                if (t_tdh.Text.Trim() == "")
                {
                    comm.ShowError("请输入设备ID");
                    t_tdh.Focus();
                    return;
                }

                // tdh and yxj are placed in the SQL unquoted, so both must pass comm.IsNum. Text
                // fields are escaped and quoted.
                if (comm.IsNum(t_tdh.Text.Trim()) == false)
                {
                    comm.ShowError("设备ID输入必须为数字");
                    t_tdh.Focus();
                    return;
                }

                if (t_yxj.Text.Trim() == "" || comm.IsNum(t_yxj.Text.Trim()) == false)
                {
                    comm.ShowError("请选择设备优先级");
                    t_yxj.Focus();
                    return;
                }

                System.Collections.Generic.List<string> slist = new System.Collections.Generic.List<string>();
                // A positive sel_ID updates that row, leaving czId as it was; otherwise a row is
                // inserted under pub.u_cz. Both take sbId from the selected ComboxItem's Value.
                if (sel_ID > 0)
                {
                    slist.Add("update jcsbb set sbId = " + ((ComboxItem)t_sblx.SelectedItem).Value.ToString().Trim() + ",sbmc = '" + MySqlHelper.EscapeString(t_sbmc.Text.Trim()) + "',wzmc = '" + MySqlHelper.EscapeString(t_wzmc.Text.Trim()) + "',ipdz = '" + MySqlHelper.EscapeString(t_IPdz.Text.Trim()) + "',bz = '" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "',tdh = " + t_tdh.Text.Trim() + ",yxj = " + t_yxj.Text.Trim() + ",objectId = '" + MySqlHelper.EscapeString(t_ObjectId.Text.Trim()) + "' where id = " + sel_ID + "");
                }
                else
                {
                    slist.Add("INSERT INTO jcsbb (czId,sbId,sbmc,wzmc,ipdz,bz,tdh,yxj,ObjectId) VALUES (" + pub.u_cz + "," + ((ComboxItem)t_sblx.SelectedItem).Value.ToString().Trim() + ",'" + MySqlHelper.EscapeString(t_sbmc.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_wzmc.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_IPdz.Text.Trim()) + "','" + MySqlHelper.EscapeString(t_bz.Text.Trim()) + "'," + t_tdh.Text.Trim() + "," + t_yxj.Text.Trim() + ",'" + MySqlHelper.EscapeString(t_ObjectId.Text.Trim()) + "')");
                }

                if (slist.Count > 0)
                {
                    bool bok = false;
                    // The statement goes through DBAPI.transactionOp. On true the form is reset
                    // before the reload so the next save inserts.
                    bok = DBAPI.transactionOp(slist);
                    if (bok)
                    {
                        comm.ShowWarning("保存成功！");
                        Init();
                        Thread t = new Thread(new ThreadStart(LoadData));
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
            catch { }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
            }
            catch { }
        }
    }
}
