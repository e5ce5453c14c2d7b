/*
 * Runs a monitoring page that shows a CAD drawing, a camera preview, an optional infrared
 * temperature view, monitoring readings and a panel of light icons that switch relay channels.
 * Page_Loaded opens the drawing, the camera and the infrared link on worker threads, builds the
 * light and monitoring panels from shared lists in pub and Main, and starts a 5-second timer that
 * refreshes temperatures and readings through the dispatcher. Each light's state is kept both in
 * pub.l_dksb and in its icon's Tag string "ipdz_tdh|q_ipdz_q_tdh|status". A click sends a WriteDO
 * frame over that device's TcpClient and then writes the new state to both places. pub.dk_ms sets
 * the mode: 1 makes clicks do nothing, and in UpdateImg it also flips which icon a given state
 * shows.
 */
using DevExpress.Xpf.Charts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using vgs;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Animation;

using System.IO;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Net.Sockets;
using fenriFen;
using System.Threading;
using DevExpress.Xpf.Charts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using vgs;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Animation;
using System.IO;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Net.Sockets;
using fenriFen.iRNet;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.Native;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace fenriFen
{
    /// <summary>
    /// Page_Main.xaml 的交互逻辑
    /// </summary>
    public partial class Page_Main : Page
    {
        /// <summary>
        /// Thread-pool timer created in TimeInit that calls TimerSend every 5000 ms off the UI
        /// thread, which is why TimerSend reaches controls only through the dispatcher.
        /// </summary>
        private System.Threading.Timer SendTimer;

        /// <summary>
        /// Owning window; CreatePanel, TimerSend and t_dk_SelectionChanged read its lists or call
        /// into it, so it must be set before Loaded fires.
        /// </summary>
        public MainWindow Main = null;

        /// <summary>
        /// Camera preview handle filled in by comm.Preview; -1 means no preview is running, and
        /// Page_Unloaded stops the preview only when the value is above -1.
        /// </summary>
        private int m_lRealHandle = -1;

        /// <summary>
        /// Started by get_DK_Status on the UI thread; its ticks go to T_tmp_Tick, which stops it
        /// once t_tmp_zx reaches 2.
        /// </summary>
        DispatcherTimer t_tmp = new DispatcherTimer();

        /// <summary>
        /// Tick counter for t_tmp. It is never reset, so once it reaches 2 every later start of
        /// t_tmp stops after a single tick.
        /// </summary>
        int t_tmp_zx = 0;

        /// <summary>
        /// Camera login id; -1 means not logged in. Login calls comm.qhSXT with it before logging
        /// in again, and Page_Unloaded logs out only when it is above -1.
        /// </summary>
        int m_lUserID = -1;

        /// <summary>
        /// Index into pub.l_sxtxx of the camera being previewed; m_drawingCtrl_MouseDoubleClick
        /// changes it and then calls Login again.
        /// </summary>
        int Sel_Index = 0;

        public Page_Main(MainWindow Main1)
        {
            InitializeComponent();
            // Keeps the window so the page can read its monitoring lists and ask it to
            // re-initialise the light mode.
            this.Main = Main1;
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty path, or a path to a file that does not exist, leaves the drawing blank
            // without any message.
            if (pub.CAD_Path != "")
            {
                if (File.Exists(pub.CAD_Path))
                {
                    // qd takes the path as its object argument; its real work is marshalled back
                    // to the UI thread, so this thread only keeps Loaded from waiting on it.
                    Thread thd = new Thread(qd);
                    thd.IsBackground = true;
                    thd.Start(pub.CAD_Path);
                }
            }
            // The monitoring labels must exist before TimeInit fires its first tick at time 0,
            // because TimerSend fills them by matching their Tags.
            CreatePanel();
            Add_H();
            // Loaded runs on each visit: the air-con panel, with its handlers and timer, is made once.
            if (pub.l_ktsb.Count > 0 && p_kt.Content == null)
                p_kt.Navigate(new Page_ktkz(pub.l_ktsb[0].ID));
            // Camera login and preview run on a worker thread so Loaded returns without waiting
            // for the camera.
            Thread thd1 = new Thread(Login);
            thd1.IsBackground = true;
            thd1.Start();
            // The same variable is reused for the infrared login thread; the first thread keeps
            // running on its own.
            thd1 = new Thread(iRnet);
            thd1.IsBackground = true;
            thd1.Start();
            TimeInit();            
            // The mode combo lives inside g_dk's visual tree, so it is found by name. Its index is
            // set to the current pub.dk_ms, so any SelectionChanged this raises finds the mode
            // already set and does not re-initialise it.
            System.Windows.Controls.ComboBox t_dk = this.FindFirstVisualChild<System.Windows.Controls.ComboBox>(this.g_dk, "t_dk");
            t_dk.SelectedIndex = pub.dk_ms;
            // The infrared picture host is shown only when an infrared device is configured, which
            // matches the checks in iRnet and TimerSend.
            Pic_RN.Visibility = pub.has_IRNET ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// For each device in pub.l_dksb, finds the icon whose Tag starts with "ipdz_tdh" and, when
        /// its status is 1, writes that status into the Tag and shows the ON icon. Devices with
        /// status 0 keep the icon they already have. The search over panels stops at the first
        /// status-1 match. Any exception ends the scan for this tick, but the tick is still
        /// counted.
        /// </summary>
        void T_tmp_Tick(object sender, EventArgs e)
        {
            try
            {
                if (pub.l_dksb.Count > 0)
                {
                    for (int j = 0; j < pub.l_dksb.Count; j++)
                    {
                        foreach (UIElement ui in this.sp_dk.Children)
                        {
                            bool bbreak = false;
                            if (ui is StackPanel)
                            {
                                StackPanel sp = (StackPanel)ui;
                                foreach (UIElement ui1 in sp.Children)
                                {
                                    if (ui1 is System.Windows.Controls.Image)
                                    {
                                        System.Windows.Controls.Image img = (System.Windows.Controls.Image)ui1;
                                        // Tag layout is "ipdz_tdh|q_ipdz_q_tdh|status", as written
                                        // by Add_H; only the first field is compared here.
                                        string[] str = img.Tag.ToString().Split('|');
                                        if (str[0] == pub.l_dksb[j].ipdz + "_" + pub.l_dksb[j].tdh)
                                        {
                                            if (pub.l_dksb[j].status == 1)
                                            {
                                                img.Tag = str[0] + "|" + str[1] + "|" + pub.l_dksb[j].status;
                                                BitmapImage image = new BitmapImage(new Uri(@"libs\Light_ON.png", UriKind.Relative));
                                                img.Source = image;
                                                bbreak = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (bbreak)
                                    break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // With two ticks counted, the timer runs for two passes and then stops itself.
            t_tmp_zx++;
            if (t_tmp_zx >= 2)
                t_tmp.Stop();
        }
        void TimeInit()
        {
            try
            {
                // The timer is created with an infinite due time, so it does not fire until Change
                // starts it: once at once, then every 5000 ms.
                SendTimer = new System.Threading.Timer(TimerSend, null, System.Threading.Timeout.Infinite, 5000);
                SendTimer.Change(0, (int)5000);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one vertical StackPanel per run of consecutive pub.l_dksb entries that share szl.
        /// Each panel holds a clickable group label and one light icon per entry. Entries must be
        /// ordered so equal szl values sit together: for szl A, A, B, A there are three panels, and
        /// the second A run gets its own panel. The whole build is inside one try, so an exception
        /// on any entry stops every later panel from being added.
        /// </summary>
        private void Add_H()
        {
            try
            {
                string szl = "";
                if (pub.l_dksb.Count > 0)
                {
                    int n1 = 0;
                    // The for loop has no increment: i moves forward only inside the while loop
                    // below, once per entry it consumes.
                    for (int i = 0; i < pub.l_dksb.Count;)
                    {
                        if (i >= pub.l_dksb.Count) break;
                        szl = pub.l_dksb[i].szl;
                        StackPanel StackPanel1 = new StackPanel();
                        StackPanel1.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        StackPanel1.Margin = new Thickness(8, 0, 8, 0);
                        StackPanel1.Orientation = System.Windows.Controls.Orientation.Vertical;
                        System.Windows.Controls.Label sLightName1 = new System.Windows.Controls.Label();
                        sLightName1.Content = szl;
                        sLightName1.FontSize = 18;
                        StackPanel1.Children.Add(sLightName1);
                        // WPF rejects a Name that is not a valid identifier by throwing, and the
                        // catch then ends the build, so szl values must be valid element names.
                        StackPanel1.Name = pub.l_dksb[i].szl;
                        // Collects the group's channels per controller address. For entries
                        // (ip1,1), (ip1,2), (ip2,1), the list ends as ip1:{1,2} and ip2:{1}, which
                        // lets a label click send one command thread per controller.
                        List<dk_Control> ll = new List<dk_Control>();
                        while (szl == pub.l_dksb[i].szl)
                        {
                            dk_Control dkctrl = new dk_Control();
                            System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                            BitmapImage iImage = new BitmapImage(new Uri(@"libs\Light.png", UriKind.Relative));
                            image.Source = iImage;
                            image.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                            // Later code splits this Tag on '|' and then on '_', so the part
                            // before the first underscore is read as the address and the part
                            // after it as the channel.
                            image.Tag = pub.l_dksb[i].ipdz + "_" + pub.l_dksb[i].tdh + "|" + pub.l_dksb[i].q_ipdz + "_" + pub.l_dksb[i].q_tdh + "|" + pub.l_dksb[i].status;
                            // Name is szl_szp, so the same naming rule applies here.
                            image.Name = pub.l_dksb[i].szl + "_" + pub.l_dksb[i].szp;
                            image.Height = 28;
                            // Each icon toggles its own channel; the group label, wired below,
                            // toggles every channel in the group.
                            image.MouseDown += new MouseButtonEventHandler(Img_MouseDown);
                            
                            StackPanel1.Children.Add(image);
                            dkctrl.Ipdz = pub.l_dksb[i].ipdz;
                            // Looks for an existing entry with the same address. If one is found,
                            // the channel is added to it; otherwise a new controller entry is
                            // started. Convert.ToInt16 throws on a channel that is not numeric,
                            // which ends the build through the catch.
                            if (ll.Count > 0)
                            {
                                int iL = 0;
                                bool bz = false;
                                for (; iL < ll.Count; iL++)
                                {
                                    if (ll[iL].Ipdz == pub.l_dksb[i].ipdz)
                                    {
                                        ll[iL].tdh.Add(Convert.ToInt16(pub.l_dksb[i].tdh));
                                        bz = true;
                                        break;
                                    }
                                    else
                                        bz = false;
                                }
                                if (!bz)
                                {
                                    dkctrl.Ipdz = pub.l_dksb[i].ipdz;
                                    dkctrl.tdh = new List<int>();
                                    dkctrl.tdh.Add(Convert.ToInt16(pub.l_dksb[i].tdh));
                                    ll.Add(dkctrl);
                                }
                            }
                            else
                            {
                                dkctrl.Ipdz = pub.l_dksb[i].ipdz;
                                dkctrl.tdh = new List<int>();
                                dkctrl.tdh.Add(Convert.ToInt16(pub.l_dksb[i].tdh));
                                ll.Add(dkctrl);
                            }
                            i++;
                            n1++;
                            // Stops the group at the end of the list; the outer loop's own check
                            // then ends panel creation.
                            if (i >= pub.l_dksb.Count) break;
                        }
                        // The group label carries the controller list that sLightName1_MouseDown
                        // reads back from its Tag.
                        sLightName1.Tag = ll;

                        sLightName1.MouseDown += sLightName1_MouseDown;
                        this.sp_dk.Children.Add(StackPanel1);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Toggles every channel in a group by starting one thread per controller from the label's
        /// Tag list. Controllers are therefore handled in parallel, while the channels of one
        /// controller are spaced 200 ms apart inside dk_Ctrl. These threads are not marked as
        /// background, so a running send keeps the process alive until it finishes. Mode 1 ignores
        /// the click.
        /// </summary>
        void sLightName1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (pub.dk_ms == 1)
                    return;
                System.Windows.Controls.Label LightName = (System.Windows.Controls.Label)sender;
                List<dk_Control> ll = new List<dk_Control>();
                ll = (List<dk_Control>)LightName.Tag;
                if (ll.Count > 0)
                {
                    for (int i = 0; i < ll.Count; i++)
                    {
                        Thread thd = new Thread(dk_Ctrl);
                        thd.Start(ll[i]);                        
                    }
                }

            }
            catch
            {
            }
        }
        /// <summary>
        /// Toggles each listed channel of one controller based on the stored status in pub.l_dksb.
        /// Status 1 sends WriteDO(channel, true) and stores 0. Any other value, including -1 for a
        /// channel not found, sends false and stores 1. This mapping does not depend on pub.dk_ms.
        /// When no TcpClient matches the address, the channel is skipped with no status change and
        /// no pause.
        /// </summary>
        void dk_Ctrl(object args)
        {
            try
            {
                dk_Control dkctrl = (dk_Control)args;
                if (dkctrl.tdh.Count > 0)
                {
                    for (int i = 0; i < dkctrl.tdh.Count; i++)
                    {
                        string ss = dkctrl.Ipdz;
                        int iStatus;
                        iStatus = Get_DK_Status(ss, dkctrl.tdh[i].ToString().Trim());
                        // The client is looked up again for each channel, so a connection that
                        // drops partway through skips only the remaining channels.
                        TcpClient tc = comm.getTCP(pub.l_tcp_dksb, dkctrl.Ipdz);
                        if (tc != null)
                        {
                            if (iStatus == 1)
                            {
                                byte[] x = dk.WriteDO(dkctrl.tdh[i], true);
                                pub.server_dksb.Send(tc, x);
                                Update_DK_Status(dkctrl.Ipdz, dkctrl.tdh[i].ToString().Trim(), 0);
                            }
                            else
                            {
                                byte[] x = dk.WriteDO(dkctrl.tdh[i], false);
                                pub.server_dksb.Send(tc, x);
                                Update_DK_Status(dkctrl.Ipdz, dkctrl.tdh[i].ToString().Trim(), 1);
                            }
                            // Pauses only between sends, not after the last one.
                            if (i < dkctrl.tdh.Count - 1)
                            {
                                Thread.Sleep(200);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Toggles one channel using the state stored in the icon's Tag rather than in pub.l_dksb.
        /// In mode 0, a stored "1" sends true and the state becomes 0; any other stored value sends
        /// false and the state becomes 1. In mode 2 the bit sent is inverted. Example in mode 0:
        /// Tag "ip_3|q|1" sends WriteDO(3, true) and the Tag ends with "|0". Without a client for
        /// the address, nothing changes.
        /// </summary>
        void Img_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (pub.dk_ms == 1)
                    return;
                System.Windows.Controls.Image img = (System.Windows.Controls.Image)sender;
                string[] str = img.Tag.ToString().Trim().Split('|');
                TcpClient tc = null;
                string str1 = str[0].Split('_')[0];
                string str2 = str[0].Split('_')[1];
                tc = comm.getTCP(pub.l_tcp_dksb, str1);
                bool s = false;
                if (tc != null)
                {
                    if (str[2] == "1")
                    {
                        if (pub.dk_ms == 0) s = true; else s = false;
                        byte[] data = dk.WriteDO(Convert.ToInt16(str2), s);
                        pub.server_dksb.Send(tc, data);
                        // The Tag is written here right away and then again by UpdateImg through
                        // Update_DK_Status, which also swaps the picture.
                        img.Tag = str[0] + "|" + str[1] + "|0";
                        Update_DK_Status(str1, str2, 0);
                    }
                    else
                    {
                        if (pub.dk_ms == 0) s = false; else s = true;
                        byte[] data = dk.WriteDO(Convert.ToInt16(str2), s);
                        pub.server_dksb.Send(tc, data);
                        img.Tag = str[0] + "|" + str[1] + "|1";
                        Update_DK_Status(str1, str2, 1);
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the status of the first pub.l_dksb entry whose address and channel strings both
        /// match, or -1 when none matches or the list is empty; errors also give -1.
        /// </summary>
        int Get_DK_Status(string ip, string tdh)
        {
            int iStatus = -1;
            try
            {
                if (pub.l_dksb.Count > 0)
                {
                    for (int i = 0; i < pub.l_dksb.Count; i++)
                    {
                        if (pub.l_dksb[i].ipdz == ip && pub.l_dksb[i].tdh == tdh)
                        {
                            iStatus = pub.l_dksb[i].status;
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            return iStatus;
        }
        /// <summary>
        /// Stores the new status on the first matching entry and queues UpdateImg on the UI
        /// dispatcher. BeginInvoke is used because dk_Ctrl calls this from worker threads. When no
        /// entry matches, neither the list nor the icon changes.
        /// </summary>
        void Update_DK_Status(string ip, string tdh, int status)
        {
            try
            {
                if (pub.l_dksb.Count > 0)
                {
                    for (int i = 0; i < pub.l_dksb.Count; i++)
                    {
                        if (pub.l_dksb[i].ipdz == ip && pub.l_dksb[i].tdh == tdh)
                        {
                            pub.l_dksb[i].status = status;
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
                            {
                                UpdateImg(ip, tdh, status);
                            }));
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Rewrites the Tag and the picture of the first icon whose address and channel match. In
        /// mode 1, status 1 shows Light_ON and anything else shows Light; in every other mode the
        /// mapping is reversed, so status 1 shows Light. Must run on the UI thread, which is why
        /// Update_DK_Status dispatches it.
        /// </summary>
        void UpdateImg(string ip, string tdh, int status)
        {
            try
            {
                foreach (UIElement ui in this.sp_dk.Children)
                {
                    if (ui is StackPanel)
                    {
                        bool bb = false;
                        StackPanel sp = (StackPanel)ui;
                        foreach (UIElement ui1 in sp.Children)
                        {
                            if (ui1 is System.Windows.Controls.Image)
                            {
                                System.Windows.Controls.Image img = (System.Windows.Controls.Image)ui1;
                                string[] str = img.Tag.ToString().Trim().Split('|');
                                string str1 = str[0].Split('_')[0];
                                string str2 = str[0].Split('_')[1];
                                if (ip == str1 && str2 == tdh)
                                {
                                    img.Tag = str[0] + "|" + str[1] + "|" + status;
                                    BitmapImage image = null;
                                    if (pub.dk_ms == 1)
                                    {
                                        if (status == 1)
                                        {
                                            image = new BitmapImage(new Uri(@"libs\Light_ON.png", UriKind.Relative));
                                        }
                                        else
                                        {
                                            image = new BitmapImage(new Uri(@"libs\Light.png", UriKind.Relative));
                                        }
                                    }
                                    else
                                    {
                                        if (status == 1)
                                        {
                                            image = new BitmapImage(new Uri(@"libs\Light.png", UriKind.Relative));
                                        }
                                        else
                                        {
                                            image = new BitmapImage(new Uri(@"libs\Light_ON.png", UriKind.Relative));
                                        }
                                    }

                                    img.Source = image;
                                    bb = true;
                                    break;
                                }
                            }
                        }
                        if (bb)
                            break;
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// 查找界面元素 childName:元素名称
        /// </summary>
        public T FindFirstVisualChild<T>(DependencyObject obj, string childName) where T : DependencyObject
        {
            // Depth-first, pre-order: each child's whole subtree is searched before its next
            // sibling, and the first element of type T with the given Name wins. Returns null when
            // nothing matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if ((child != null) && (child is T) && child.GetValue(Control.NameProperty).ToString() == childName)
                {
                    return (T)child;
                }
                T childOfChild = FindFirstVisualChild<T>(child, childName);
                if (childOfChild != null)
                {
                    return childOfChild;
                }
            }
            return null;
        }
        /// <summary>
        /// Sends a ReadDO request with the entry's dzh number and 4 to each controller, skipping an
        /// entry whose dzh equals the one just before it. Only consecutive repeats are skipped: dzh
        /// A, B, A sends three requests. It sleeps 200 ms after each distinct dzh even when no
        /// client exists. Then it starts t_tmp through the dispatcher, so this can run on a worker
        /// thread.
        /// </summary>
        void get_DK_Status()
        {
            try
            {
                string dzh = "";
                for (int i = 0; i < pub.l_dksb.Count; i++)
                {
                    if (dzh != pub.l_dksb[i].dzh)
                    {
                        TcpClient tc = null;
                        tc = comm.getTCP(pub.l_tcp_dksb, pub.l_dksb[i].ipdz);
                        if (tc != null)
                            pub.server_dksb.Send(tc, dk.ReadDO(Convert.ToInt16(pub.l_dksb[i].dzh), 4));
                        dzh = pub.l_dksb[i].dzh;
                        Thread.Sleep(200);
                    }
                }
            }
            catch
            {
            }
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
             {                 
                 if (!t_tmp.IsEnabled)
                     t_tmp.Start();  
             }));
        }
        /// <summary>
        /// Runs on a timer thread every 5 s. First it shows the infrared temperatures; then it
        /// fills each monitoring value label from the newest matching record. Both parts share one
        /// try, so an infrared failure also skips the monitoring refresh for that tick.
        /// </summary>
        private void TimerSend(Object e)
        {
            try
            {

                #region 红外测温
                if (pub.has_IRNET)
                {
                    VSNETTEMPVALUE_EX temp = new VSNETTEMPVALUE_EX();
                    temp = comm.GET_TEMPVALUE(pub.iRNet_Dev);
                    // "f2" rounds to two decimals: 23.456 is shown as "23.46". Average, minimum
                    // and maximum each go to their own label.
                    Dispatch.SetText(this, l_pjwd, temp.m_avgtempinfo.ToString("f2"));
                    Dispatch.SetText(this, l_zdwd, temp.m_mintempinfo.m_temp_value.ToString("f2"));
                    Dispatch.SetText(this, l_zgwd, temp.m_maxtempinfo.m_temp_value.ToString("f2"));
                }
                #endregion

                #region 监测
                if (this.Main.l_JC_Record.Count > 0)
                {
                    // Dispatcher.Invoke waits for the UI thread, so the timer thread is held until
                    // the labels are updated.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        foreach (System.Windows.UIElement ui in this.w_g_jc.Children)
                        {
                            // Only value labels carry a monitoring id in their Tag; the name
                            // labels from CreatePanel have Tag "" and are skipped.
                            if (ui is System.Windows.Controls.Label)
                                if ((ui as System.Windows.Controls.Label).Tag.ToString().Trim() != "")
                                {
                                    // Scans from the end of the list, so the last record added
                                    // with a matching jcsbId and yxj 3 is the one shown.
                                    for (int i = Main.l_JC_Record.Count - 1; i >= 0; i--)
                                    {
                                        if (Main.l_JC_Record[i].jcsbId == (ui as System.Windows.Controls.Label).Tag.ToString().Trim() && Main.l_JC_Record[i].yxj == 3)
                                        {
                                            (ui as System.Windows.Controls.Label).Content = Main.l_JC_Record[i].ms;
                                            break;
                                        }
                                    }
                                }
                        }
                    }));
                }
                #endregion
            }
            catch
            {
            }
        }


        /// <summary>
        /// Opens the drawing and scales it up so the page is at least 1080 wide, all on the UI
        /// thread through Dispatcher.Invoke. Zoom gets the cumulative factor: for width 1000, the
        /// steps are 1050 (factor 1.05) and then 1102.5 (factor 1.1025), where the loop stops. A
        /// page already 1080 or wider is not zoomed. Invoke passes exceptions from the delegate
        /// back to this thread, where they are logged under "qd".
        /// </summary>
        void qd(object path)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.m_drawingCtrl.Open(path.ToString().Trim());

                    double d = 1;
                    double s = this.m_drawingCtrl.Document.Pages[0].PageSize.Width;
                    while (s < 1080)
                    {
                        d *= 1.05;
                        s *= 1.05;
                        this.m_drawingCtrl.Zoom(d);
                    }
                    // Passes the converted pub.center and the current size of grid_dxf to the
                    // drawing control after zooming, so the grid must already be laid out.
                    m_drawingCtrl.getCneter(comm.Convert16(pub.center), new System.Windows.Point(grid_dxf.ActualWidth, grid_dxf.ActualHeight));
                    GC.Collect();
                }));
            }
            catch (Exception ex)
            {
                Log.log("qd", ex.Message);
            }
        }

        #region 摄像头
        /// <summary>
        /// Logs into the camera at Sel_Index and starts its preview in the PictureBox hosted by Pic
        /// in mode 1. An earlier login id is handed to comm.qhSXT first. Does nothing when no
        /// cameras are configured. Loaded runs it on a worker thread; a drawing double-click runs
        /// it on the UI thread.
        /// </summary>
        void Login()
        {
            if (pub.l_sxtxx.Count > 0)
            {
                try
                {
                    bool bll = false;
                    if (m_lUserID > -1)
                        comm.qhSXT(ref m_lUserID, ref m_lRealHandle);
                    CHCNetSDK.NET_DVR_USER_LOGIN_INFO lpLogInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                    CHCNetSDK.NET_DVR_DEVICEINFO_V40 lpDeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                    bll = comm.Login(ref m_lUserID, pub.l_sxtxx[Sel_Index].Ipdz, pub.l_sxtxx[Sel_Index].zh, pub.l_sxtxx[Sel_Index].mm, pub.l_sxtxx[Sel_Index].dkh, ref lpLogInfo, ref lpDeviceInfo);
                    if (bll)
                    {
                        IntPtr m_Handle = new IntPtr();
                        comm.Preview(this, (Pic.Child as System.Windows.Forms.PictureBox), m_lUserID, ref m_Handle, ref m_lRealHandle, 1);
                    }
                    else
                    {
                        // A failed login leaves the old preview handle in place and shows a
                        // message; exceptions are logged instead.
                        comm.ShowError("登录失败！");
                    }
                }
                catch (Exception ex2)
                {
                    Log.log("Page_Main.Login", ex2.Message);
                }
            }
        }
        /// <summary>
        /// Logs into the infrared device, drawing into the PictureBox hosted by Pic_RN. The
        /// PictureBox's Win32 handle is read on the UI thread through Invoke, since WinForms
        /// handles belong to the thread that created them. The handle returned by the call is kept
        /// in pub.IRNET_Handle, which Page_Unloaded uses to stop the client.
        /// </summary>
        void iRnet()
        {
            try
            {
                if (pub.has_IRNET)
                {
                    System.Windows.Forms.PictureBox m_Pic = (Pic_RN.Child as System.Windows.Forms.PictureBox);
                    IntPtr m_Handle = new IntPtr();
                    bool bll = false;
                    IntPtr Handle = IntPtr.Zero;
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        Handle = m_Pic.Handle;
                    }));
                    bll = comm.iR_Login(pub.iRNet_Dev, Handle, ref m_Handle);
                    pub.IRNET_Handle = m_Handle;
                }
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Stops preview and logs out only for ids that are not negative. The infrared stop has its own try so
        /// its failure does not skip the final collection.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Closing the drawing shares the outer try with the camera cleanup, so an
                // exception here skips StopPreview and Logout.
                m_drawingCtrl.Close();
                m_drawingCtrl.CurrentPage.Shaps.Clear();
                if (m_lRealHandle > -1)
                    comm.StopPreview(m_lRealHandle);
                if (m_lUserID > -1)
                    comm.Logout(m_lUserID);
                try
                {
                    if (pub.IRNET_Handle != IntPtr.Zero)
                        comm.ClientStop(pub.IRNET_Handle);
                }
                catch
                {
                }
                GC.Collect();
            }
            catch
            { }
        }
        #region 双击摄像头
        /// <summary>
        /// WinForms double-click on the camera picture box: opens the current camera in a modal
        /// video window, passing the existing login and preview ids and mode 2. An empty camera
        /// list throws on the index, and the catch ignores it.
        /// </summary>
        private void pic1_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                Preview(pub.l_sxtxx[Sel_Index], m_lUserID, m_lRealHandle, 2);
            }
            catch
            {
            }
        }
        /// <summary>
        /// ShowDialog blocks this handler until the window closes; the form gets the camera record
        /// and ids and makes no new login here.
        /// </summary>
        void Preview(sxtxx sxt, int m_luserId, int m_lrealHandle, int last)
        {
            try
            {
                Frm_Video1 frm = new Frm_Video1();
                frm.sxtxx = sxt;
                frm.m_lUserID = m_luserId;
                frm.m_lRealHandle = m_lrealHandle;
                frm.last = last;
                frm.ShowDialog();
            }
            catch
            {

            }
        }
        #endregion

        #region 监测控件双击
        /// <summary>
        /// Hit-tests the double-clicked point in canvas coordinates. If a shape is hit, its handle
        /// is converted by comm.jzzh and compared with each camera's ObjectId. A hit on a camera
        /// other than the current one switches Sel_Index and logs in again, synchronously on the UI
        /// thread. A hit on the current camera, on other shapes or on empty space does nothing.
        /// </summary>
        private void m_drawingCtrl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                vgs.DrawingCtrl _DrawingCtrl = sender as vgs.DrawingCtrl;
                System.Windows.Point pt = _DrawingCtrl.GetCanvasPosition(e);
                vgs.VgsHitTestResult res = _DrawingCtrl.HitTest(pt);
                if (res.Shap != null)
                {
                    string str = "";
                    str = comm.jzzh(res.Shap.Handle.ToString().Trim());
                    #region 摄像机
                    for (int i = 0; i < pub.l_sxtxx.Count; i++)
                    {
                        if (str == pub.l_sxtxx[i].ObjectId)
                        {
                            if (Sel_Index != i)
                            {
                                Sel_Index = i;
                                Login();
                            }
                            break;
                        }
                    }
                    #endregion
                }
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// For each monitored item with yxj 3, appends a name label (Tag "") and a blue value label
        /// (Tag = item ID) to w_g_jc, in that order. TimerSend relies on this Tag rule to tell
        /// value labels apart and match them with records by jcsbId.
        /// </summary>
        private void CreatePanel()
        {
            try
            {
                for (int iL = 0; iL < Main.l_jcsb.Count; iL++)
                {
                    if (Main.l_jcsb[iL].yxj == 3)
                    {
                        System.Windows.Controls.Label txtL = new System.Windows.Controls.Label();
                        txtL.Height = 25;
                        txtL.Tag = "";
                        txtL.Margin = new Thickness(5, 5, 5, 5);
                        txtL.Content = Main.l_jcsb[iL].csmc + ":";
                        this.w_g_jc.Children.Add(txtL);

                        System.Windows.Controls.Label txt = new System.Windows.Controls.Label();
                        txt.Tag = Main.l_jcsb[iL].ID;
                        txt.Foreground = new SolidColorBrush(Colors.Blue);
                        txt.Height = 25;
                        txt.Margin = new Thickness(0, 5, 10, 5);
                        this.w_g_jc.Children.Add(txt);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Index 0 or 1 asks Main to re-initialise the lights in that mode, but only when pub.dk_ms
        /// differs, so re-selecting the current mode does nothing. Index 2 just sets pub.dk_ms to 2
        /// with no re-initialisation. A cleared selection (-1) is ignored.
        /// </summary>
        private void t_dk_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                System.Windows.Controls.ComboBox t_dk = (System.Windows.Controls.ComboBox)sender;
                if (t_dk.SelectedIndex > -1)
                {
                    switch (t_dk.SelectedIndex)
                    {
                        case 0:
                            if (pub.dk_ms != 0)
                            {
                                Main.dk_Init_xt(pub.l_IP, pub.l_q_IP, 0);
                            }
                            break;
                        case 1:
                            if (pub.dk_ms != 1)
                            {
                                Main.dk_Init_xt(pub.l_IP, pub.l_q_IP, 1);
                            }
                            break;
                        case 2:
                            pub.dk_ms = 2;
                            break;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
