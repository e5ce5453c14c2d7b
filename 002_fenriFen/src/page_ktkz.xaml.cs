/*
 * Drives an air-conditioner control page over a TCP server on port 8001, which every instance of
 * the page shares through pub. The constructor either attaches this page to the running server or
 * creates and starts it. It then starts a timer that asks for the indoor temperature every ten
 * seconds while the unit shows as on. User actions and the timer build framed ASCII-hex commands
 * with getSendByte and send them to the first client in pub.l_tcp_ktsb. Replies arrive in
 * server_ktsb_PlaintextReceived, which matches them to the selected channel ktId, branches on
 * frame length, updates labels through the dispatcher and sends follow-up requests.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MySql.Data.MySqlClient;
using System.Threading;
using System.Windows.Threading;
using System.Net.Sockets;

namespace fenriFen
{
    /// <summary>
    /// Page_ktkz.xaml 的交互逻辑
    /// </summary>
    ///
    public partial class Page_ktkz : Page
    {
        /// <summary>
        /// Channel number (tdh) of the selected device. It stays -1 until Co_SelectionChanged finds
        /// one, which keeps TimerUp from polling, and each reply's channel digit is compared with
        /// it.
        /// </summary>
        int ktId = -1;
        System.Threading.Timer Mytimer;
        /// <summary>
        /// Record ID the page was opened with; LoadComm preselects the combo entry carrying this
        /// ID.
        /// </summary>
        string ID = "";
        /// <summary>
        /// Set to 1 by l_ON_Click so that the next 18-byte acknowledgement asks for the work state
        /// (43) instead of the set temperature (47). Each such acknowledgement resets it to 0.
        /// </summary>
        int hqkg = 0;
        public Page_ktkz(string ktId1)
        {
            InitializeComponent();
            ID = ktId1;
            // If a server exists but is not running, this page adds no handler and nothing
            // restarts the server.
            if (pub.server_ktsb != null)
            {
                if (pub.server_ktsb.IsRunning)
                {
                    // Only the datagram handler is added here. The connect handler stays the one
                    // registered by the page that created the server, and it maintains the shared
                    // client list.
                    pub.server_ktsb.DatagramReceived += server_ktsb_PlaintextReceived;
                }
            }
            else
            {
                pub.server_ktsb = new AsyncTcpServer(8001);
                pub.server_ktsb.Encoding = System.Text.Encoding.UTF8;
                pub.server_ktsb.ClientConnected += server_ktsb_Connected;
                pub.server_ktsb.DatagramReceived += server_ktsb_PlaintextReceived;
                pub.server_ktsb.Start();
                // Shared list of device connections; every send on this page goes to its first
                // entry.
                pub.l_tcp_ktsb = new List<TcpClient>();
            }
            try
            {
                // Created with dueTime -1, which leaves it disabled. Change(0, 10000) then fires
                // TimerUp at once and every 10 seconds on a thread-pool thread.
                Mytimer = new System.Threading.Timer(new System.Threading.TimerCallback(TimerUp), null, -1, 10000);
                Mytimer.Change(0, 10000);
            }
            catch
            { }
        }
        public void server_ktsb_Connected(object sender, TcpClientConnectedEventArgs e)
        {
            try
            {
                if (e.TcpClient != null)
                {
                    if (pub.l_tcp_ktsb.Count == 0)
                        pub.l_tcp_ktsb.Add(e.TcpClient);
                    else
                    {
                        bool bycz = true;
                        for (int i = 0; i < pub.l_tcp_ktsb.Count; i++)
                        {
                            if (((System.Net.IPEndPoint)e.TcpClient.Client.RemoteEndPoint).Address.ToString().Trim() == ((System.Net.IPEndPoint)pub.l_tcp_ktsb[i].Client.RemoteEndPoint).Address.ToString().Trim())
                            {
                                try
                                {
                                    pub.l_tcp_ktsb[i].Close();
                                    pub.l_tcp_ktsb[i] = null;
                                }
                                catch
                                { }
                                pub.l_tcp_ktsb.RemoveAt(i);
                                pub.l_tcp_ktsb.Add(e.TcpClient);
                                bycz = true;
                                break;
                            }
                            else
                                bycz = false;
                        }
                        // bycz is false only when the loop ran to the end without finding the IP,
                        // since a match sets it true and breaks.
                        if (!bycz)
                            pub.l_tcp_ktsb.Add(e.TcpClient);
                    }
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Runs on a timer thread, so the status label is read through Dispatcher.Invoke, which
        /// blocks until the UI thread returns the text. It requests the indoor temperature only
        /// when a device is selected and the label reads 开.
        /// </summary>
        private void TimerUp(object state)
        {
            try
            {
                string zt_str = "";
                this.Dispatcher.Invoke(new Action(
                        delegate
                        {
                            zt_str = zt.Content.ToString().Trim();
                        }));
                if (ktId > -1 && zt_str == "开")
                    SendByte_getSNTemp();
            }
            catch
            { }
        }
        /// <summary>
        /// Builds one frame: 0x7E, then the ASCII text of the hex fields and their checksum, then
        /// 0x0D. For example, tdh 3 and gnm "42" give the text "21036042" + "0000" + checksum. tdh
        /// is written as two hex digits, so 10 gives "0A".
        /// </summary>
        public byte[] getSendByte(int tdh, string gnm, string com = "00 00")
        {
            // Any exception inside leaves bt null, and that null is what gets returned.
            byte[] bt = null;
            try
            {
                // Fields are 21, the channel as two hex digits, 60, the function code, then com:
                // two fields by default, four for the set-temperature command. gnm is only
                // left-padded, so "7" becomes "07".
                string command = "21 " + tdh.ToString("X2") + " 60 " + gnm.ToString().PadLeft(2, '0') + " " + com;
                string[] arr1 = command.Split(' ');

                //基准温度处理
                if (arr1[4] != "00")
                {
                    ushort shortValue = (ushort)Convert.ToInt16(arr1[4]);
                    string s1 = comm.GetValue1(shortValue);
                    string c_s = "";
                    for (int j = 0; j < arr1.Length; j++)
                    {
                        if (c_s == "")
                            c_s = arr1[j];
                        else
                        {
                            if (j == 4)
                            {
                                c_s = c_s + " " + s1;
                            }
                            else
                                c_s = c_s + " " + arr1[j];
                        }
                    }
                    command = c_s;
                }

                // Spaces are stripped before the checksum, so the checksum is computed over the
                // joined hex text alone.
                command = command.Replace(" ", "");
                string checknum = comm.CheckSum(command);
                command = command + checknum;
                byte[] b = System.Text.Encoding.ASCII.GetBytes(command);
                // The frame is two bytes longer than the text: 0x7E at index 0 and 0x0D at the
                // last index.
                bt = new byte[b.Length + 2];
                bt[0] = 0x7E;
                bt[b.Length + 1] = 0x0d;
                Array.Copy(b, 0, bt, 1, b.Length);
            }
            catch
            { }
            return bt;
        }
        /// <summary>
        /// Called on the server's thread for each datagram from any connected device, so every UI
        /// change goes through the dispatcher or Dispatch.SetText. Exceptions, such as from a frame
        /// too short for the offsets read, are logged.
        /// </summary>
        public void server_ktsb_PlaintextReceived(object sender, TcpDatagramReceivedEventArgs<byte[]> e)
        {
            try
            {
                string SJB = "";
                SJB = ((System.Net.IPEndPoint)e.TcpClient.Client.RemoteEndPoint).Address.ToString().Trim();
                // When pub.cjIp is set and a collector client is connected, each incoming datagram
                // is forwarded together with the sender IP before any frame check, including
                // frames that fail later checks.
                if (pub.cjIp != "")
                {
                    if (pub.l_tcp_cjzd.Count > 0)
                        pub.server_cjzd.SendAll(comm.Combine_IP(SJB, e.Datagram));
                }

                if (e.Datagram[0] == 0x7E && e.Datagram[e.Datagram.Length - 1] == 0x0D)//帧头帧尾
                {
                    // Offsets 7 and 8 must both be ASCII '0' for a success reply; anything else is
                    // reported as a failed command.
                    if (e.Datagram[7] == 0x30 && e.Datagram[8] == 0x30)//成功应答
                    {
                        // Only the single ASCII hex character at offset 4 is parsed as the
                        // channel, e.g. '3' -> 3. Replies for a channel other than ktId are
                        // ignored, so pages for different devices can share one server.
                        byte[] id = new byte[1]; Array.Copy(e.Datagram, 4, id, 0, 1);
                        int tdh = int.Parse(System.Text.Encoding.ASCII.GetString(id), System.Globalization.NumberStyles.HexNumber);
                        if (tdh != ktId)
                            return;
                        // The branch is chosen by total frame length: 22 is a work-state reply, 30
                        // an indoor temperature, 18 a plain acknowledgement, and more than 37 a
                        // reply carrying the set temperature.
                        if (e.Datagram.Length == 22)
                        {
                            // Offset 14 holding ASCII '1' means on; any other value is handled as
                            // off.
                            if (e.Datagram[14] == 0x31)//工作状态
                            {
                                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                    new ThreadStart(delegate
                                    {
                                        zt.Content = "开";
                                        l_ON.Content = "关";
                                        l_ON.IsEnabled = true;
                                        b_sd.IsEnabled = true;
                                        // This sleep runs inside the dispatched delegate, so it
                                        // holds the UI thread for 300 ms before the set
                                        // temperature is requested.
                                        System.Threading.Thread.Sleep(300);
                                        SendByte_getTemp();
                                    }));
                            }
                            else //关
                            {
                                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                    new ThreadStart(delegate
                                    {
                                        zt.Content = "关";
                                        l_ON.Content = "开";
                                        l_ON.IsEnabled = true;
                                        b_sd.IsEnabled = false;
                                    }));
                            }
                        }
                        else if (e.Datagram.Length == 30)//发送温度结果  说明成功了
                        {
                            byte[] sn_temp = new byte[4];
                            Array.Copy(e.Datagram, 13, sn_temp, 0, 4);
                            string sn = System.Text.Encoding.ASCII.GetString(sn_temp);
                            // Four ASCII hex digits in tenths of a degree: "00FB" -> 251 -> 25.1.
                            // A whole value prints without decimals, e.g. "00FA" shows as 25℃.
                            double sn_tmp = System.Math.Round((int.Parse(sn, System.Globalization.NumberStyles.HexNumber) / 10.0), 1, MidpointRounding.AwayFromZero);
                            Dispatch.SetText(this, snwd, sn_tmp + "℃");
                        }
                        else if (e.Datagram.Length == 18)//第一个制冷命令，后面要获取工作状态
                        {
                            // The 300 ms sleeps in this branch run on the server's receive thread.
                            if (hqkg == 1)
                            {
                                System.Threading.Thread.Sleep(300);
                                byte[] bt_jd = getSendByte(ktId, "43");
                                pub.server_ktsb.Send(pub.l_tcp_ktsb[0], bt_jd);
                                hqkg = 0;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(300);
                                SendByte_getTemp();
                                hqkg = 0;
                            }
                        }
                        else if (e.Datagram.Length > 37)//工作状态   获取当前温度
                        {
                            byte[] temp = new byte[4];
                            // Same tenths encoding as the indoor reading, but read from offset 37,
                            // e.g. "0104" -> 260 -> 26℃.
                            Array.Copy(e.Datagram, 37, temp, 0, 4);
                            string tempss = System.Text.Encoding.ASCII.GetString(temp);
                            double tempss1 = System.Math.Round((int.Parse(tempss, System.Globalization.NumberStyles.HexNumber) / 10.0), 1, MidpointRounding.AwayFromZero);
                            Dispatch.SetText(this, l_Temperature, tempss1 + "℃");
                        }
                    }
                    else//失败应答
                    {
                        Monitor.MonitorCenter("空调指令失败！");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.log("server_ktsb_PlaintextReceived接收", ex.Message);
            }
        }
        //增加温度
        private void b_zj_Click(object sender, RoutedEventArgs e)
        {
            // Only edits the label; nothing is sent until b_sd_Click. The text must be a whole
            // number once ℃ is removed. A value like 25.5 throws, and the label stays as it is.
            // The value is capped at 30, so 30℃ stays 30℃.
            int temp = 0;
            try
            {
                if (l_Temperature.Content.ToString().Trim() != "")
                {
                    temp = System.Convert.ToInt16(l_Temperature.Content.ToString().Trim().Replace("℃", ""));
                    temp++;
                    if (temp > 30)
                        temp = 30;
                    Dispatch.SetText(this, l_Temperature, temp.ToString() + "℃");
                }
            }
            catch
            {
                temp = 25;
            }
        }
        //降低温度
        private void b_jd_Click(object sender, RoutedEventArgs e)
        {
            // Mirror of b_zj_Click with a floor of 16, so 16℃ stays 16℃.
            int temp = 0;
            try
            {
                if (l_Temperature.Content.ToString().Trim() != "")
                {
                    temp = System.Convert.ToInt16(l_Temperature.Content.ToString().Trim().Replace("℃", ""));
                    temp--;
                    if (temp < 16)
                        temp = 16;
                    Dispatch.SetText(this, l_Temperature, temp.ToString() + "℃");
                }
            }
            catch
            {
                temp = 25;
            }
        }
        //设定Y当前温度
        private void b_sd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int temp = 0;
                // Whole degrees become tenths, then at least four hex digits split into two
                // fields: 26℃ -> 260 -> "104" -> "0104" -> "01" "04". These are sent after "06 86"
                // with function 49.
                temp = System.Convert.ToInt16(l_Temperature.Content.ToString().Trim().Replace("℃", "")) * 10;
                string temp1 = temp.ToString("X2").PadLeft(4, '0');
                byte[] bt = getSendByte(ktId, "49", "06 86 " + temp1.Substring(0, 2) + " " + temp1.Substring(2, 2));
                // Goes to the first connected device. With no connection the index throws, and the
                // click does nothing.
                pub.server_ktsb.Send(pub.l_tcp_ktsb[0], bt);
            }
            catch
            { }
        }

        /// <summary>
        /// Fills the device combo first. The on/off and set buttons are enabled only when at least
        /// one device connection exists; otherwise the status label reads 断电.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadComm();
                if (pub.l_tcp_ktsb.Count == 0)
                {
                    zt.Content = "断电";
                    l_ON.IsEnabled = false;
                    b_sd.IsEnabled = false;
                }
                else
                {
                    l_ON.IsEnabled = true;
                    b_sd.IsEnabled = true;
                }
            }
            catch
            { }
        }

        private ComboBox getComboBox()//获取combobox
        {
            ComboBox cb = new ComboBox() ;
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new ThreadStart(delegate
                    {
                    cb = FindFirstVisualChild<ComboBox>(g_kt, "t_kt");
            }));
            return cb;
        }
        /// <summary>
        /// Depth-first, pre-order walk over VisualTreeHelper children, returning the first element
        /// of type T whose Name equals childName, or null when none matches.
        /// </summary>
        public T FindFirstVisualChild<T>(DependencyObject obj, string childName) where T : DependencyObject
        {
            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(obj); i < count; ++i)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T && child.GetValue(NameProperty).ToString() == childName)
                {
                    return (T)child;
                }

                var result = FindFirstVisualChild<T>(child, childName);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Fills t_kt from pub.l_ktsb with name/ID pairs. It preselects the entry whose ID equals
        /// ID, or the first entry when none does.
        /// </summary>
        private void LoadComm()
        {
            try
            {
                ComboBox cb = FindFirstVisualChild<ComboBox>(g_kt, "t_kt");                
                if (cb.Items.Count > 0)
                    cb.Items.Clear();
                int index = 0;
                if (pub.l_ktsb.Count > 0)
                {
                    for (int i = 0; i < pub.l_ktsb.Count; i++)
                    {
                        cb.Items.Add(new ComboxItem(pub.l_ktsb[i].sbmc, pub.l_ktsb[i].ID));
                        if (ID == pub.l_ktsb[i].ID)
                            index = i;
                    }
                    // The handler is attached before SelectedIndex is set, so the assignment
                    // raises SelectionChanged and sends the first work-state request. With an
                    // empty device list nothing is attached, and ktId stays -1.
                    cb.SelectionChanged += Co_SelectionChanged;
                    cb.SelectedIndex = index;
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Maps the chosen item's ID to its channel number tdh; if no device matches, ktId keeps
        /// its previous value. It then asks that channel for its work state, and the 22-byte reply
        /// sets the on/off controls.
        /// </summary>
        private void Co_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox cb = (ComboBox)sender;
                string index = ((ComboxItem)cb.Items[cb.SelectedIndex]).Value.ToString().Trim();
                for (int i = 0; i < pub.l_ktsb.Count; i++)
                {
                    if (pub.l_ktsb[i].ID == index)
                    {
                        ktId = pub.l_ktsb[i].tdh;
                        break;
                    }
                }
                byte[] bt = getSendByte(ktId, "43");//首先请求工作状态
                if (pub.l_tcp_ktsb.Count > 0)
                    pub.server_ktsb.Send(pub.l_tcp_ktsb[0], bt);
            }
            catch
            { }
        }
        /// <summary>
        /// 获取当前温度
        /// </summary>
        private void SendByte_getTemp()
        {
            try
            {
                // The answer is the frame longer than 37 bytes, handled in
                // server_ktsb_PlaintextReceived. With no connection, the send throws and is
                // ignored.
                byte[] bt = getSendByte(ktId, "47");//获取当前温度
                pub.server_ktsb.Send(pub.l_tcp_ktsb[0], bt);
            }
            catch
            {
            }
        }
        /// <summary>
        /// 获取室内温度
        /// </summary>
        private void SendByte_getSNTemp()
        {
            try
            {
                // TimerUp also sends this request. The answer is the 30-byte frame shown in snwd.
                byte[] bt = getSendByte(ktId, "42");//获取室内温度
                pub.server_ktsb.Send(pub.l_tcp_ktsb[0], bt);
            }
            catch
            {
            }
        }
        //开关机
        private void l_ON_Click(object sender, RoutedEventArgs e)
        {
            // Labels change at once, without waiting for the device, and the next 22-byte
            // work-state reply overwrites them. The status text decides the command: function 45
            // with "02 10" turns the unit on, with "02 1F" off. hqkg is set even when the status
            // is neither 开 nor 关, in which case nothing is sent.
            try
            {
                if (zt.Content.ToString().Trim() == "关")
                {
                    byte[] bt = getSendByte(ktId, "45", "02 10");//开机
                    pub.server_ktsb.Send(pub.l_tcp_ktsb[0], bt);
                    zt.Content = "开";
                    b_sd.IsEnabled = false;
                    l_ON.Content = "关";
                }
                else if (zt.Content.ToString().Trim() == "开")
                {
                    byte[] bt = getSendByte(ktId, "45", "02 1F");//关机
                    pub.server_ktsb.Send(pub.l_tcp_ktsb[0], bt);
                    zt.Content = "关";
                    b_sd.IsEnabled = true;
                    l_ON.Content = "开";
                }
                hqkg = 1;
            }
            catch
            { }
        }

        /// <summary>
        /// Manual request for the indoor temperature, the same request TimerUp sends.
        /// </summary>
        private void b_sd_Click1(object sender, RoutedEventArgs e)
        {
            SendByte_getSNTemp();
        }

        /// <summary>
        /// Manual request for the set temperature.
        /// </summary>
        private void b_sd_Click_2(object sender, RoutedEventArgs e)
        {
            SendByte_getTemp();
        }
    }
}
