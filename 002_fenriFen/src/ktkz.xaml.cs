/*
 * Runs an air-conditioner control page that talks to channel controllers through one shared TCP
 * server held in AppState. Outgoing frames are built by getSendByte and sent to a stored client
 * connection. Incoming frames arrive in server_ktsb_PlaintextReceived, which records the channel
 * state and, for the selected channel only, updates the power label and the temperature labels. A
 * thread-pool timer and Page_Loaded each start LoadKTZT, which polls every configured device in
 * turn. The combo box sets ktId, and for group items also lstKTID, and later sends go to those
 * channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using MySql.Data.MySqlClient;
using vgs;
using System.Windows.Threading;

namespace fenriFen
{
    /// <summary>
    /// 功能：空调开关控制
    /// </summary>
    public partial class Page_ktkz : Page
    {
        /// <summary>
        /// Starts disabled and is switched on in the constructor; its callback TimerUp runs on a
        /// thread-pool thread, not the UI thread.
        /// </summary>
        Timer Mytimer;
        /// <summary>
        /// 空调设备编号
        /// </summary>
        int ktId = -1;
        /// <summary>
        /// Channel numbers of the currently selected group; empty when a single device is selected,
        /// which makes l_ON_Click send to ktId alone.
        /// </summary>
        List<int> lstKTID = new List<int>();
        /// <summary>
        /// Device ID passed to the constructor; LoadComm uses it to choose the combo item selected
        /// at start, falling back to index 0 when nothing matches.
        /// </summary>
        string ID="";
        /// <summary>
        /// Set to 1 after a power toggle; the next 18-byte reply then triggers a status query
        /// ("43") instead of a temperature query, and the flag goes back to 0 either way.
        /// </summary>
        int hqkg = 0;//获取空调开关

        /// <summary>
        /// Wires this page into the shared server, creating and starting the server and its client
        /// list on first use, and then starts the 10-second polling timer.
        /// </summary>
        public Page_ktkz(string ktId1)
        {
            InitializeComponent();
            ID = ktId1;
            
            // When the server already exists, only the receive handler is added, and only if the
            // server is running. Each page constructed this way adds its own handler, so every
            // such page sees every datagram.
            if (AppState.server_ktsb != null)
            {
                if (AppState.server_ktsb.IsRunning)
                {
                    AppState.server_ktsb.DatagramReceived += new EventHandler<TcpDatagramReceivedEventArgs<byte[]>>(server_ktsb_PlaintextReceived);
                }
            }
            else
            {
                // First use: the connect handler is attached only here, so it is registered once
                // for the shared server.
                AppState.server_ktsb = new AsyncTcpServer(AppState.port_ktsb);
                AppState.server_ktsb.Encoding = Encoding.UTF8;
                AppState.server_ktsb.ClientConnected += new EventHandler<TcpClientConnectedEventArgs>(server_ktsb_Connected);
                AppState.server_ktsb.DatagramReceived += new EventHandler<TcpDatagramReceivedEventArgs<byte[]>>(server_ktsb_PlaintextReceived);
                AppState.server_ktsb.Start();
                // The client list is created after Start, so a client that connects in between
                // reaches server_ktsb_Connected while the list is still null, and the catch
                // swallows the error.
                AppState.l_tcp_ktsb = new List<TcpClient>();
            }
            //每10S巡查一遍空调状态
            try
            {
                // A due time of -1 creates the timer stopped; Change(0, 10000) then fires TimerUp
                // at once and every 10 seconds after that.
                Mytimer = new System.Threading.Timer(new TimerCallback(TimerUp), null, -1, 10000);
                Mytimer.Change(0, 10000);
            }
            catch { }
        }
        /// <summary>
        /// 集中器连接
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void server_ktsb_Connected(object sender, TcpClientConnectedEventArgs e)
        {
            try
            {
                if (e.TcpClient != null)
                {
                    // Keeps at most one connection per remote IP address. For example, with list
                    // [A, B], a new connection from B's address closes and drops B and appends it,
                    // giving [A, B']; a new address C gives [A, B, C].
                    if (AppState.l_tcp_ktsb.Count == 0)
                        AppState.l_tcp_ktsb.Add(e.TcpClient);
                    else
                    {
                        Boolean bValue = true;
                        for (int i = 0; i < AppState.l_tcp_ktsb.Count; i++)
                        {
                            // Only the address is compared, not the port, so a reconnect from the
                            // same host replaces the older entry.
                            if (((IPEndPoint)e.TcpClient.Client.RemoteEndPoint).Address.ToString().Trim() == ((IPEndPoint)AppState.l_tcp_ktsb[i].Client.RemoteEndPoint).Address.ToString().Trim())
                            {
                                try
                                {
                                    AppState.l_tcp_ktsb[i].Close();
                                    AppState.l_tcp_ktsb[i] = null;
                                }
                                catch { }
                                AppState.l_tcp_ktsb.RemoveAt(i);
                                AppState.l_tcp_ktsb.Add(e.TcpClient);
                                bValue = true;
                                break;
                            }
                            else
                                bValue = false;
                        }
                        // bValue ends false only when no entry matched, because a match sets it
                        // true and breaks out of the loop.
                        if (bValue == false) { AppState.l_tcp_ktsb.Add(e.TcpClient); }
                    }
                }
            }
            catch
            {
            }
            finally
            {
            }
        }


        /// <summary>
        /// 定期巡查
        /// </summary>
        /// <param name="state"></param>
        private void TimerUp(object state)
        {
            try
            {
                string zT = "";
                // The label belongs to the UI thread, so it is read through a synchronous
                // Dispatcher.Invoke before it is compared.
                this.Dispatcher.Invoke(new Action(() => { zT = powerStateLabel.Content.ToString().Trim(); }));
                // Room temperature ("42") is requested only when a channel is selected and the
                // page shows it as on.
                if (this.ktId > -1 && zT == "开") this.SendByte_getSNTemp();
                // Each tick starts a fresh sweep thread. With more than five devices, one sweep
                // (about 2 s per device) lasts longer than the 10-second period.
                new Thread(new ThreadStart(LoadKTZT)).Start();

            }
            catch { }
        }

        /// <summary>
        /// Builds the frame for channel tdh with function code gnm and data bytes com, which
        /// default to "00 00"; every outgoing command on this page goes through here.
        /// </summary>
        public byte[] getSendByte(int tdh, string gnm, string com = "00 00")
        {
            return CameraCommands.GetKTSendByte(tdh, gnm, com);
        }
        /// <summary>
        /// 接收通信指令
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void server_ktsb_PlaintextReceived(object sender, TcpDatagramReceivedEventArgs<byte[]> e)
        {
            try
            {
                string ip = "";
                ip = ((IPEndPoint)e.TcpClient.Client.RemoteEndPoint).Address.ToString().Trim();
                // When a site IP is configured and site clients exist, the raw datagram, combined
                // with the sender's IP, is relayed to the server_cjzd clients. This happens before
                // any frame check, so malformed frames are relayed too.
                if (AppState.SiteIp != "")
                {
                    if (AppState.SiteClients.Count > 0) AppState.server_cjzd.SendAll(CameraCommands.Combine_IP(ip, e.Datagram));
                }
                // A frame is handled only when it starts with 0x7E and ends with 0x0D; anything
                // else is ignored silently.
                if (e.Datagram[0] == 0x7e && e.Datagram[e.Datagram.Length - 1] == 0x0d)
                {
                    // Bytes 7 and 8 must both be ASCII '0' (0x30); any other value is logged and
                    // reported as a failed command.
                    if (e.Datagram[7] == 0x30 && e.Datagram[8] == 0x30)
                    {
                        byte[] buff_w = new byte[1];
                        Array.Copy(e.Datagram, 4, buff_w, 0, 1);
                        // Byte 4 is one ASCII hex digit giving the channel number, so dev ranges
                        // from 0 to 15; for example '0x41' ('A') gives 10.
                        int dev = int.Parse(System.Text.Encoding.ASCII.GetString(buff_w), NumberStyles.HexNumber);
                        try
                        {
                            // The shared channel state is updated for every channel before the
                            // ktId filter, so replies for unselected channels still update
                            // AppState. In a 22-byte frame, byte 14 equal to '1' (0x31) means on.
                            if (e.Datagram.Length == 22) AppState.ChannelStates[dev] = new ChannelState() { ChannelNo = dev, IsOn = (e.Datagram[14] == 0x31 ? true : false) };
                        }
                        catch (Exception ex) { Log.WriteLogEntry("server_ktsb_PlaintextReceived()", ex.Message); }
                        
                        // Past this point the reply is applied to the UI only if it belongs to the
                        // channel currently selected.
                        if (dev != ktId) return;
                        if (e.Datagram.Length == 22)
                        {
                            if (e.Datagram[14] == 0x31)
                            {
                                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                    new ThreadStart(() =>
                                    {
                                        powerStateLabel.Content = "开";
                                        powerToggleButton.Content = "关";
                                        powerToggleButton.IsEnabled = true;

                                        fanSpeedButton.IsEnabled = true;
                                        // This sleep runs inside the dispatcher callback, so it
                                        // blocks the UI thread for 300 ms before the temperature
                                        // query ("47") is sent.
                                        Thread.Sleep(300);
                                        this.SendByte_getTemp();

                                    }));
                            }
                            else
                            {
                                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                    new ThreadStart(() =>
                                    {
                                        powerStateLabel.Content = "关";
                                        powerToggleButton.Content = "开";
                                        powerToggleButton.IsEnabled = true;

                                        fanSpeedButton.IsEnabled = false;
                                    }));
                            }
                        }
                        else if (e.Datagram.Length == 30)
                        {
                            byte[] buff_f = new byte[4];
                            Array.Copy(e.Datagram, 13, buff_f, 0, 4);
                            string fWd = System.Text.Encoding.ASCII.GetString(buff_f);
                            // Bytes 13 to 16 are four ASCII hex digits in tenths of a degree; for
                            // example "00FA" gives 250, which becomes 25.0℃.
                            double fwd = Math.Round(int.Parse(fWd, NumberStyles.HexNumber) / 10.0, 1, MidpointRounding.AwayFromZero);
                            Dispatch.SetText(this, this.snowTempLabel, fwd + "℃");
                        }
                        else if (e.Datagram.Length == 18)
                        {
                            // An 18-byte reply leads to a follow-up query after 300 ms on the
                            // receiving thread: a status query if a power toggle just happened,
                            // otherwise a temperature query.
                            if (hqkg == 1)
                            {
                                Thread.Sleep(300);
                                byte[] b = getSendByte(this.ktId, "43");
                                AppState.server_ktsb.Send(AppState.l_tcp_ktsb[0], b);
                                hqkg = 0;
                            }
                            else
                            {
                                Thread.Sleep(300);
                                this.SendByte_getTemp();
                                hqkg = 0;
                            }

                        }
                        else if (e.Datagram.Length > 37)
                        {
                            // In frames longer than 37 bytes, bytes 37 to 40 hold the value in
                            // tenths of a degree, decoded the same way, and it is written into the
                            // set-point label that the +/- buttons edit.
                            byte[] buff_d = new byte[4];
                            Array.Copy(e.Datagram, 37, buff_d, 0, 4);
                            string wd = System.Text.Encoding.ASCII.GetString(buff_d);
                            double wd1 = Math.Round(int.Parse(wd, NumberStyles.HexNumber) / 10.0, 1, MidpointRounding.AwayFromZero);
                            Dispatch.SetText(this, this.l_Temperature, wd1 + "℃");
                        }
                    }
                    else
                    {
                        // Besides the log entry, this failure is also passed to
                        // Monitor.MonitorCenter.
                        Log.WriteLogEntry("server_ktsb_PlaintextReceived()", "空调指令失败!");
                        Monitor.MonitorCenter("空调指令失败！");
                    }
                }
            }
            catch (Exception ex)
            {
               
                Log.WriteLogEntry("server_ktsb_PlaintextReceived接收", ex.Message);
            }
            finally
            { }
        }

        /// <summary>
        /// +
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void b_zj_Click(object sender, RoutedEventArgs e)
        {
            int wdint = 0;
            try
            {
                if (l_Temperature.Content.ToString().Trim() != "")
                {
                    // Only the label changes here; nothing is sent until b_sd_Click. A decimal
                    // reading such as "25.5℃" fails Convert.ToInt16, and the catch leaves the
                    // label as it was.
                    wdint = Convert.ToInt16(l_Temperature.Content.ToString().Trim().Replace("℃", null));
                    wdint++;
                    // The upper limit is 30; b_jd_Click uses 16 as the lower limit.
                    if (wdint > 30) wdint = 30;
                    Dispatch.SetText(this, l_Temperature, wdint + "℃");
                }
            }
            catch
            {
                wdint = 25;
            }
            finally { }
        }

        /// <summary>
        /// -
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void b_jd_Click(object sender, RoutedEventArgs e)
        {
            int wdint = 0;
            try
            {
                if (l_Temperature.Content.ToString().Trim() != "")
                {
                    wdint = Convert.ToInt16(l_Temperature.Content.ToString().Trim().Replace("℃", null));
                    wdint--;
                    if (wdint < 16) wdint = 16;
                    Dispatch.SetText(this, l_Temperature, wdint + "℃");
                }
            }
            catch
            {
                wdint = 25;
            }
            finally { }
        }

        /// <summary>
        /// 设置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void b_sd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int wd = 0;
                // The whole-degree value is sent in tenths, as two data bytes. For example, 26
                // gives 260, X2 gives "104", and PadLeft gives "0104", which is sent as "06 86 01
                // 04".
                wd = Convert.ToInt16(l_Temperature.Content.ToString().Trim().Replace("℃", null)) * 10;
                string wd1 = wd.ToString("X2").PadLeft(4, '0');
                byte[] b = getSendByte(this.ktId, "49", "06 86 " + wd1.Substring(0, 2) + " " + wd1.Substring(2, 2));

                // Sends to the first stored connection; with no connection the indexer throws and
                // the empty catch drops the command.
                AppState.server_ktsb.Send(AppState.l_tcp_ktsb[0], b);
            }
            catch { }
            finally { }
        }

        /// <summary>
        /// 加载空调设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadComm();
                // With no controller connected, the state shows 断电 and both buttons are disabled;
                // otherwise they are enabled until a status reply updates them.
                if (AppState.l_tcp_ktsb.Count == 0)
                {
                    powerStateLabel.Content = "断电";
                    powerToggleButton.IsEnabled = false;
                    fanSpeedButton.IsEnabled = false;
                }
                else
                {
                    powerToggleButton.IsEnabled = true;
                    fanSpeedButton.IsEnabled = true;
                }

                // The polling sweep sleeps between devices, so it runs on its own thread to keep
                // the UI responsive.
                new Thread(new ThreadStart(LoadKTZT)).Start();
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("ktkz.Page_Loaded()", ex.Message);
            }
            finally { }
        }

        /// <summary>
        /// 获取指定对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="childName"></param>
        /// <returns></returns>
        public T FindFirstVisualChild<T>(DependencyObject obj, string childName) where T : DependencyObject
        {
            // Depth-first search through the visual tree: each child is tested before its own
            // children, and the first element of type T whose Name equals childName is returned,
            // or null if none matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T && child.GetValue(FrameworkElement.NameProperty).ToString() == childName)
                {
                    return (T)child;
                }
                T childOfChildren = FindFirstVisualChild<T>(child, childName);
                if (childOfChildren != null)
                {
                    return childOfChildren;
                }
            }
            return null;
        }

        /// <summary>
        /// 巡查空调状态
        /// </summary>
        private void LoadKTZT()
        {
            try
            {
                // Each configured device gets a status query ("43") for its channel number, sent
                // to the most recently added connection that still reports Connected.
                for (int i = 0; i < AppState.ControlDevices.Count; i++)
                {
                    byte[] b = this.getSendByte(AppState.ControlDevices[i].ChannelNo, "43");
                    if (AppState.l_tcp_ktsb.Count > 0)
                    {
                        for (int j = AppState.l_tcp_ktsb.Count - 1; j >= 0; j--)
                        {
                            if (AppState.l_tcp_ktsb[j].Connected)
                            {
                                AppState.server_ktsb.Send(AppState.l_tcp_ktsb[j], b);
                                break;
                            }
                        }
                        // At most one disconnected client is closed and removed for each device,
                        // which keeps the reverse index valid after RemoveAt.
                        for (int j = AppState.l_tcp_ktsb.Count - 1; j >= 0; j--)
                        {
                            try
                            {
                                if (AppState.l_tcp_ktsb[j].Connected == false)
                                {
                                    AppState.l_tcp_ktsb[j].Close();
                                    AppState.l_tcp_ktsb.RemoveAt(j);
                                    break;
                                }
                            }
                            catch (Exception ex) { Log.WriteLogEntry("LoadKTZT()", ex.Message); }
                        }
                        // The 2-second pause comes only when a connection exists; with an empty
                        // list the loop runs through all devices without sending or waiting.
                        Thread.Sleep(2000);
                    }
                }
            }
            catch (Exception ex)
            { Log.WriteLogEntry("ktkz.LoadKTZT()", ex.Message); }
        }
        /// <summary>
        /// 加载空调
        /// </summary>
        private void LoadComm()
        {
            try
            {
                // The combo box is looked up by name inside groupBox; if it is missing, co is null
                // and the exception is logged.
                ComboBox co = this.FindFirstVisualChild<ComboBox>(this.groupBox, "t_kt");
                if (co.Items.Count > 0) co.Items.Clear();
                int sum = 0;
                if (AppState.ControlDevices.Count > 0)
                {
                    for (int i = 0; i < AppState.ControlDevices.Count; i++)
                    {
                        co.Items.Add((new ComboxItem(AppState.ControlDevices[i].DeviceName, AppState.ControlDevices[i].ID)));
                        // Remembers the index of the device whose ID matches the constructor's ID,
                        // for the initial selection.
                        if (ID == AppState.ControlDevices[i].ID) sum = i;
                    }
                    // The handler is attached before SelectedIndex is set, so the initial
                    // selection runs Co_SelectionChanged and sets ktId and sends a first status
                    // query.
                    co.SelectionChanged += new SelectionChangedEventHandler(Co_SelectionChanged);
                    co.SelectedIndex = sum;
                    // Adds one item per group number fzh, whose value is the comma-joined channel
                    // numbers tdh from ktsbb; for example group 2 with channels 3 and 5 becomes
                    // "分组2" with "3,5".
                    string sql = @"select fzh, group_concat(tdh, '' separator ',') ids from ktsbb group by fzh;";
                    int s=DatabaseHelper.DBAPI.QueryEach(sql, new Action<MySqlDataReader>(sr => co.Items.Add(new ComboxItem($"分组{sr["fzh"]}", sr["ids"]?.ToString()))));
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Page_ktkz.LoadComm()", ex.Message);
            }
        }


        /// <summary>
        /// 空调下拉
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Co_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var sen = (ComboBox)sender;
                var txt = (sen.SelectedItem as ComboxItem).Text;
                var id = sen.SelectedValue.ToString();
                // A group item selects its first channel (for "3,5", ktId is 3); a device item
                // selects the ChannelNo of the device whose ID equals the selected value.
                ktId = txt.Contains("分组") ? Convert.ToInt32(id.Split(',')[0]) : AppState.ControlDevices.Find(kt => kt.ID == id).ChannelNo;
                lstKTID.Clear();
                if (txt.Contains("分组"))
                {
                    // Only group items fill lstKTID, so picking a single device afterwards clears
                    // the group and power commands go to ktId alone.
                    id.Split(',').ToList().ForEach(n => lstKTID.Add(Convert.ToInt32(n)));
                }
                // Asks for the status of the newly selected channel, so the reply handler can
                // refresh the labels for it.
                byte[] b = this.getSendByte(this.ktId, "43");
                if (AppState.l_tcp_ktsb.Count>0)
                    AppState.server_ktsb.Send(AppState.l_tcp_ktsb[0], b);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("Page_ktkz.Co_SelectionChanged()", ex.Message);
            }
        }

        /// <summary>
        /// 获取温度
        /// </summary>
        private void SendByte_getTemp()
        {
            try
            {
                byte[] b_sendtemp = getSendByte(this.ktId, "47");
                AppState.server_ktsb.Send(AppState.l_tcp_ktsb[0], b_sendtemp);
            }
            catch { }
            finally { }
        }

        /// <summary>
        /// 获取室内温度
        /// </summary>
        private void SendByte_getSNTemp()
        {
            try
            {
                byte[] b_sendsntemp = getSendByte(this.ktId, "42");
                AppState.server_ktsb.Send(AppState.l_tcp_ktsb[0], b_sendsntemp);
            }
            catch { }
            finally { }
        }


        /// <summary>
        /// 开关空调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void l_ON_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (powerStateLabel.Content.ToString().Trim() == "关")
                {
                    // A group sends to each channel in turn with a 1-second pause, all on the UI
                    // thread, so a group of four blocks the page for about 4 seconds.
                    if(lstKTID.Count>0)
                    {
                        foreach(var n in lstKTID)
                        {
                            byte[] b = this.getSendByte(n, "45", "02 10");
                            AppState.server_ktsb.Send(AppState.l_tcp_ktsb[0], b);
                            Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        byte[] b = this.getSendByte(this.ktId, "45", "02 10");
                        AppState.server_ktsb.Send(AppState.l_tcp_ktsb[0], b);
                    }
                    // The labels are then changed here, without waiting for the device's reply;
                    // the next 22-byte status reply for this channel sets them again.
                    System.Threading.Thread.Sleep(200);
                    powerStateLabel.Content = "开";
                    fanSpeedButton.IsEnabled = false;
                    powerToggleButton.Content = "关";
                }
                else
                {
                    if (powerStateLabel.Content.ToString().Trim() == "开")
                    {
                        if (lstKTID.Count > 0)
                        {
                            foreach (var n in lstKTID)
                            {
                                byte[] b = this.getSendByte(n, "45", "02 1F");
                                AppState.server_ktsb.Send(AppState.l_tcp_ktsb[0], b);
                                Thread.Sleep(1000);
                            }
                        }
                        else
                        {
                            byte[] b = this.getSendByte(this.ktId, "45", "02 1F");
                            AppState.server_ktsb.Send(AppState.l_tcp_ktsb[0], b);
                            Thread.Sleep(100);
                        }
                        System.Threading.Thread.Sleep(200);
                        powerStateLabel.Content = "关";
                        fanSpeedButton.IsEnabled = true;
                        powerToggleButton.Content = "开";
                    }
                }
                // Set even when the label showed neither 开 nor 关 and nothing was sent; it changes
                // how the next 18-byte reply is followed up.
                hqkg = 1;
            }
            catch (Exception ex)
            { Log.WriteLogEntry($"{nameof(Page_ktkz)}.l_ON_Click()", ex.Message); }
        }
    }
}
