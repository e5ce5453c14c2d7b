/*
 * Shows one or more work orders in tabs. The constructor stores a comma-separated list of numbers.
 * On load, each number becomes a tab whose UC_ZYD content is bound to a ZYD built by GetOneZYD.
 * GetOneZYD first reads the zyb row, adding a status label and the joined device names, then adds
 * the matching zyxb rows to lstZYRY. A failure for one number is logged, and only that tab is left
 * out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace fenriFen.Personnel
{
    /// <summary>
    /// Frm_ZYD.xaml 的交互逻辑
    /// </summary>
    public partial class Frm_ZYD : Window
    {
        /// <summary>
        /// Comma-separated work order numbers passed to the constructor; an empty value means the
        /// window shows no tabs.
        /// </summary>
        private string zybh = "";
        public Frm_ZYD(string zybh)
        {
            InitializeComponent();
            this.zybh = zybh;
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            tab.Items.Clear();
            if (!string.IsNullOrEmpty(zybh))
            {
                // Each piece of the list becomes one tab, so "12,15" gives the tabs 作业单 12 and 作业单
                // 15. Dispatcher.Invoke runs each call on the UI thread that owns tab.
                zybh.Split(',').ToList().ForEach(s => this.Dispatcher.Invoke(() => TryCreateOneTabItem(s)));
                tab.SelectedIndex = 0;
            }
        }

        private void TryCreateOneTabItem(string bh)
        {
            // Any exception from building the tab or querying is logged, and that tab is not added
            // while the others still are. For example, the blank piece in "12,,15" fails to parse.
            try
            {
                TabItem ti = new TabItem() { Header = string.Format("作业单 {0}", bh) };
                UC_ZYD zyd = new UC_ZYD() { DataContext = GetOneZYD(bh) };
                ti.Content = zyd;
                tab.Items.Add(ti);
            }
            catch (Exception e)
            {
                Log.WriteLogEntry("TryCreateOneTabItem()", e.Message);
            }
        }

        private ZYD GetOneZYD(string bh)
        {
            string sql;
            int count = 0;
            // The number is parsed to long before it is formatted into either query, so a
            // non-numeric piece throws here.
            ZYD zyd = new ZYD() { zybh = Convert.ToInt64(bh) };

            // zyzt values 0, 1 and 2 become text labels. jksb_name joins the names of the jksbb
            // rows whose id appears in the comma list jksbId. Both sides are wrapped in commas so
            // that id 1 does not match "3,11".
            sql = string.Format("select *, case when zyzt=0 then '等待中' when zyzt=1 then '录像中' when zyzt=2 then '已结束' else '' end zyzt_name, (select GROUP_CONCAT(t.sbmc) from jksbb t where INSTR(concat(',', zyb.jksbId, ','), concat(',', t.id, ',')) > 0) jksb_name from zyb where zybh={0}", zyd.zybh);
            // The callback runs once per returned row. With no row only zybh is set, and with
            // several rows the last one's values remain.
            count = DatabaseHelper.DBAPI.QueryEach(sql, sr =>
            {
                zyd.id = Convert.ToInt32(sr["id"]);
                zyd.zyxm = sr["zyxm"].ToString();
                // This is a direct cast, so a NULL time throws and the caller skips the tab.
                zyd.qssj = (DateTime)sr["qssj"];
                zyd.zzsj = (DateTime)sr["zzsj"];
                zyd.zynr = sr["zynr"].ToString();
                zyd.zydw = sr["zydw"].ToString();
                zyd.aqxy = sr["aqxy"].ToString();
                zyd.zyfzr = sr["zyfzr"].ToString();
                zyd.lxdh = sr["lxdh"].ToString();
                zyd.cjshr = sr["cjshr"].ToString();
                zyd.xcphr = sr["xcphr"].ToString();
                zyd.zhspr = sr["zhspr"].ToString();
                zyd.bz = sr["bz"].ToString();
                // True only when the column text is exactly "1"; sfbj below follows the same rule.
                zyd.zydk = sr["zydk"].ToString() == "1";
                // A null status becomes -1, which the query's CASE labels as empty text.
                zyd.zyzt = (sr["zyzt"] == null || sr["zyzt"] is DBNull) ? -1 : Convert.ToInt32(sr["zyzt"]);
                zyd.zyzt_name = sr["zyzt_name"].ToString();
                zyd.jksbId = sr["jksbId"].ToString();
                zyd.jksb_name = sr["jksb_name"].ToString();
                zyd.tbsj = sr["tbsj"].ToString();
                zyd.sfbj = sr["sfbj"].ToString()== "1";
            });
            
            sql = string.Format("select * from zyxb where zybh={0}", zyd.zybh);
            // Each zyxb row with this number adds one ZYRY to lstZYRY.
            DatabaseHelper.DBAPI.QueryEach(sql, sr =>
            {
                var lst = zyd.lstZYRY;
                lst.Add(new ZYRY()
                {
                    id = Convert.ToInt32(sr["id"]),
                    ryxm = sr["ryxm"].ToString(),
                    sfzh = sr["sfzh"].ToString(),
                    sgz = sr["sgz"].ToString(),
                    zyzbh = sr["zyzbh"].ToString()
                });
            });
            return zyd;
        }

        /// <summary>
        /// Serves as the DataContext of the UC_ZYD in each tab.
        /// </summary>
        private class ZYD
        {
            public int id { get; set; }
            public string zyxm { get; set; }
            public DateTime qssj { get; set; }
            public DateTime zzsj { get; set; }
            public string zynr { get; set; }
            public string zydw { get; set; }
            public string aqxy { get; set; }
            public string zyfzr { get; set; }
            public string lxdh { get; set; }
            public string cjshr { get; set; }
            public string xcphr { get; set; }
            public string zhspr { get; set; }
            public long zybh { get; set; }
            public string bz { get; set; }
            public bool zydk { get; set; }
            public int zyzt { get; set; }
            public string zyzt_name { get; set; }
            public string jksbId { get; set; }
            public string jksb_name { get; set; }
            public string tbsj { get; set; }
            public bool sfbj { get; set; }
            public List<ZYRY> lstZYRY { get; set; } = new List<ZYRY>();
        }

        private class ZYRY
        {
            public int id { get; set; }
            public string ryxm { get; set; }
            public string sfzh { get; set; }
            public string sgz { get; set; }
            public string zyzbh { get; set; }
        }



    }
}
