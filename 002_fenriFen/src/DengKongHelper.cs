/*
 * Drives a set of relay (lamp) controllers over TCP and mirrors their state in a WPF panel.
 * CreateButtons builds one column per distinct NegativePole value, with a header button over one
 * CheckBox per SwitchDevice. SendCommand_ReadAllStatus polls every connection. The replies come
 * back through ReceiveData, which collects bytes per IP in a DKCache, pulls out 13-byte frames and
 * stores a four-letter status string. UpdateButtonStatus then copies those strings onto the
 * checkboxes. Clicks and SendCmd write relay outputs through DoCommandFrames.WriteDO and
 * AppState.server_dksb.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using vgs;

namespace fenriFen
{
    public class DengKongHelper
    {
        /// <summary>
        /// 灯控命令：全开、全关，及三种模式（软件自动、手动干预、强制关闭）
        /// </summary>
        public enum CommandType { ALL_ON, ALL_OFF, SOFT, MAN, FORCE_OFF }

        /// <summary>
        /// The mode last set by SendCmd (SOFT, MAN or FORCE_OFF).
        /// </summary>
        private CommandType mode = CommandType.SOFT;

        /// <summary>
        /// One cache per controller IP, added the first time that IP sends data and never removed.
        /// </summary>
        private List<DKCache> caches = new List<DKCache>();

        #region Init

        /// 给定一个parent控件（StackPanel）
        public void CreateButtons(StackPanel parent) {
            // Columns come out in the order in which each NegativePole value first appears in
            // AppState.SwitchDevices.
            GetColumns(AppState.SwitchDevices).ForEach(c => {
                CreateOneColumn(parent, c); // 创建一列灯控
            });
        }


        #endregion


        #region 刷新
        public void SendCommand_ReadAllStatus() {   // 定时给所有灯控器发送数据查询命令
            // The same fixed query frame goes to every connection in AppState.l_tcp_dksb.
            byte[] data = new byte[] {0xFE, 0x04, 0x03, 0xE8, 0x00, 0x04, 0x65, 0xB6 };
            AppState.l_tcp_dksb.ForEach(t => {
                AppState.server_dksb.Send(t, data);
            });
        }

        // 接收并解释灯控器返回的数据
        public void ReceiveData(string ip, byte[] data) {
            // Replies are kept apart by IP, so frames from different controllers never mix in one
            // buffer.
            if (!caches.Exists(c => c.ip == ip)) {
                caches.Add(new DKCache { ip = ip, buffer = new byte[1024], dataLength = 0 });
            }
            DKCache cache = caches.Find(c => c.ip == ip);
            ReceiveData(cache, data);
        }

        // 更新灯控按钮状态
        public void UpdateButtonStatus(StackPanel parent) {
            foreach (var sp in parent.Children) {   // 循环每一列控制单元
                if (sp.GetType() == typeof(StackPanel)) {
                    StackPanel parentSP = sp as StackPanel;
                    foreach (var button in parentSP.Children) { // 循环这一列控制单元下的控制按钮
                        if ( button.GetType() == typeof(CheckBox)) {
                            CheckBox cb = button as CheckBox;
                            SwitchDevice dksb = cb.Tag as SwitchDevice;
                            // If no reply has arrived from this controller yet, cache is null and
                            // the checkbox is cleared.
                            DKCache cache = caches.Find(c => c.ip == dksb.IpAddress);    // cache中的status数据类似“GKGK”的4个字符表示4个开闭值
                            int index = Convert.ToInt32(dksb.ChannelNo);
                            // A device counts as on only when its channel is 0 to 3 and that
                            // character of the cache status is 'K'. For example, a status of
                            // "KGKG" turns channels 0 and 2 on.
                            dksb.status = index >= 0 && index <= 3 && cache != null && cache.status != null && cache.status.Length >= 4 && cache.status.ToArray()[index] == 'K' ? 1 : 0;
                            cb.IsChecked = dksb.status == 1;
                        }
                    }
                }
            }
        }
        #endregion


        #region 事件
        /// <summary>
        /// Toggles every CheckBox in the clicked column by calling OnCheckBoxClick. It pauses 200
        /// ms between sends on the calling thread.
        /// </summary>
        protected void OnHeadClick(object sender, RoutedEventArgs e) {
            StackPanel hostSP = (sender as Button).Parent as StackPanel;
            foreach (var p in hostSP.Children) {
                if (p.GetType() == typeof(CheckBox)) {
                    OnCheckBoxClick(p, null);
                    System.Threading.Thread.Sleep(200);
                }
            }
        }
        protected void OnCheckBoxClick(object sender, RoutedEventArgs e) {
            CheckBox cb = sender as CheckBox;
            SwitchDevice d = cb.Tag as SwitchDevice;
            // Flips both the checkbox and d.status, so SendCommand writes the newly requested
            // state.
            cb.IsChecked = !cb.IsChecked;
            d.status = d.status == 1 ? 0 : 1;
            SendCommand(d);
        }
        
        /// <summary>
        /// Does nothing if the device's IP has no open connection.
        /// </summary>
        private void SendCommand(SwitchDevice d){
            TcpClient tc = CameraCommands.getTCP(AppState.l_tcp_dksb, d.IpAddress);
            if (tc != null) {
                byte[] dt = DoCommandFrames.WriteDO(Convert.ToInt32(d.ChannelNo), d.status == 1);
                AppState.server_dksb.Send(tc, dt);
                // After sending, the stored status is flipped back. The checkbox is brought back
                // into line with the device when UpdateButtonStatus next reads the device's reply.
                d.status = d.status == 1 ? 0 : 1;
            }
        }

        /// <summary>
        /// ALL_ON / ALL_OFF switch every relay; SOFT, MAN and FORCE_OFF set the mode, and
        /// FORCE_OFF also switches every relay off.
        /// </summary>
        public void SendCmd(CommandType cmd) {
            switch (cmd) {
                case CommandType.ALL_ON:
                    SwitchAll(true);
                    break;
                case CommandType.ALL_OFF:
                    SwitchAll(false);
                    break;
                default:
                    // The mode is only stored here and reported by PrintStatus; SOFT and MAN send
                    // nothing.
                    mode = cmd;
                    if (cmd == CommandType.FORCE_OFF) SwitchAll(false);
                    break;
            }
        }

        // 输出当前模式和各灯控器状态到日志
        public void PrintStatus() {
            // Logs caches in the order their IPs first replied.
            Log.WriteLogEntry("PrintStatus()", "mode=" + mode + " " + string.Join(" ", caches.Select(c => c.ip + "=" + c.status)));
        }

        #endregion


        #region 内部函数
        /// <summary>
        /// Sends one write per device, so a controller with four channels gets four frames. Devices
        /// without a connection are skipped, and a failing Send is swallowed so the rest still go
        /// out.
        /// </summary>
        private void SwitchAll(bool on) {
            AppState.SwitchDevices.ForEach(d => {
                TcpClient tc = CameraCommands.getTCP(AppState.l_tcp_dksb, d.IpAddress);
                try {
                    if (tc != null) AppState.server_dksb.Send(tc, DoCommandFrames.WriteDO(Convert.ToInt32(d.ChannelNo), on));
                } catch { }
            });
        }

        private List<string> GetColumns(List<SwitchDevice> lstAll) {
            List<string> lst = new List<string>();
            // Each group adds its key once, so the list holds every distinct NegativePole value.
            lstAll.GroupBy(p => p.NegativePole).Select(g => g).Distinct().ToList().ForEach(g => {
                lst.Add(g.Key);
            });
            return lst;
        }

        // 给定szl（层级，对应UI上的灯控器左侧一列按钮），创建一串按钮
        private void CreateOneColumn(StackPanel parent, string szl)
        {
            // 左侧一列子控件，包含上方一个其所有灯的按钮、下方依次排列的一列灯控
            StackPanel sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8, 0, 8, 0), Orientation = Orientation.Vertical };

            // 上方按钮
            Button btn = new Button();
            // The header button shows the column key, and clicking it toggles every lamp in that
            // column.
            btn.Content = szl;
            btn.FontSize = 14;
            btn.Click += OnHeadClick;
            sp.Children.Add(btn);

            // 下方一列灯控
            AppState.SwitchDevices.FindAll(d => d.NegativePole == szl).ForEach(d => {
                // Each checkbox holds its SwitchDevice in Tag; the click and refresh code reads it
                // back from there.
                CreateOneColumnButtons(sp, d);
            });
            parent.Children.Add(sp);
        }
        private void CreateOneColumnButtons(StackPanel parent, SwitchDevice dk) {
            CheckBox cb = new CheckBox();
            cb.Tag = dk;
            // Names follow cb_<ID> so that a lookup by name, such as UIHelper.FindOneChild, can
            // find them.
            cb.Name = string.Format("cb_{0}", dk.ID);
            cb.Click += OnCheckBoxClick;
            parent.Children.Add(cb);
        }
        #endregion

        #region 数据处理 协议
        /// <summary>
        /// Appends incoming bytes to the per-IP buffer and parses every complete frame that can be
        /// found in it.
        /// </summary>
        private void ReceiveData(DKCache cache, byte[] data)
        { // 有粘包（分包）的处理
            // 超过缓存大小的数据只保留最后1024字节
            int offset = 0;
            int count = data.Length;
            // A single chunk larger than the buffer keeps only its last 1024 bytes.
            if (count > 1024)
            {
                offset = count - 1024;
                count = 1024;
            }

            // 1、缓存将满时清空
            if (count + cache.dataLength >= 1024)
            {
                // If the new bytes would fill the buffer, the old contents are dropped. For
                // example, with dataLength 1000, a 30-byte chunk resets the buffer and is copied
                // to position 0.
                Array.Clear(cache.buffer, 0, 1024);
                cache.dataLength = 0;
            }

            // 2、拷贝进入本次数据
            Array.Copy(data, offset, cache.buffer, cache.dataLength, count);
            // dataLength always stays below 1024 after this, because of the reset above.
            cache.dataLength += count;

            // 3、查找到一个数据包，进行处理
            UpdateCacheStatus(cache);
        }
        private int UpdateCacheStatus(DKCache cache)
        {
            int count = 0;
            // Each pass finds the first valid frame, decodes it and erases it. The loop ends when
            // no frame is found or erasing fails.
            for (int index = FindOneDataPackage(cache); index >= 0; index = FindOneDataPackage(cache))
            { // 取出包
                // 处理这个数据包剩余数据中，还可能会有粘包等（为了严谨，如果这里卡死那就没有设计好）
                String dataFrame = Convert.ToString(cache.buffer[index + 7] & 0xff, 2).PadLeft(8, '0').Substring(4);
                // Reversing puts bit 0 first, then 1 becomes 'K' and 0 becomes 'G'. For example,
                // 0x05 becomes "00000101", then "0101", then "1010", then "KGKG". Only the last
                // frame in the buffer decides the status.
                cache.status = new string(dataFrame.Reverse().ToArray()).Replace('1', 'K').Replace('0', 'G');
                count++;
                // Erasing shifts the later bytes down, so the next search starts again from the
                // front.
                if (!EraseOnePackage(cache, index, 13)) {
                    break;
                }
            }
            return count;
        }
        private int FindOneDataPackage(DKCache cache) {
            // A frame is 13 bytes that start with this three-byte header.
            byte[] _frameHeader = new byte[] { 0xFE, 0x04, 0x08 };
            return FindOneDataPackage(cache, _frameHeader, 13);
        }
        private int FindOneDataPackage(DKCache cache, byte[] head, int size) {
            // Only positions with a full 13 bytes left are tried, so a header near the end waits
            // for more data.
            for (int index = 0, i = 0; index <= cache.dataLength - size; index++, i = index) {
                if (head.All(b => b == cache.buffer[i++])) { // 寻找包头
                    // The first header found decides the result. If its CRC does not match, the
                    // search returns -1 and does not scan further.
                    if (!ValidateCRC16(cache, index, size)) {
                        return -1;
                    }
                    return index; // else 返回包的首字节下标
                }
            }
            return -1; // 没有找到一个完整的数据包
        }
        private bool ValidateCRC16(DKCache cache, int index, int size) { // CRC16校验
            byte[] d = new byte[size - 2];
            Array.Copy(cache.buffer, index, d, 0, size - 2);
            // The CRC covers the first 11 bytes of the frame. It is stored low byte first and high
            // byte second in the last two bytes.
            ushort CRC16 = CameraCommands.CalculateCrc(d, size - 2);
            return (CRC16 & 0x0ff) == cache.buffer[index + size - 2] && (CRC16 >> 8) == cache.buffer[index + size - 1];
        }
        private bool EraseOnePackage(DKCache cache, int index, int length) { // 擦除一个包（在收到数据后处理完擦除已处理的数据包）
            // With index and length inside the buffer, the bytes after the frame move down over
            // it.
            if (index + length <= 1024) {
                // The number of bytes after the frame is dataLength minus the frame's end.
                byte[] s = new byte[cache.dataLength - index - length];
                Array.Copy(cache.buffer, index + length, s, 0, s.Length);
                Array.Copy(s, 0, cache.buffer, index, s.Length);
                cache.dataLength -= length;
                Array.Clear(cache.buffer, cache.dataLength, 1024 - cache.dataLength);
                return true;
            } 
            return false;
        }
        
        /// <summary>
        /// The buffer is a fixed 1024 bytes. dataLength is the count of valid bytes at its start,
        /// and status holds one 'K' or 'G' per channel.
        /// </summary>
        private class DKCache { // 收到数据的缓存结构
            public string ip;   // 对应发信方的IP（编号）
            public byte[] buffer;   // 数据缓存内存指针
            public int dataLength;  // 缓存的数据总长度
            public string status;   // 当前灯控状态 4个开关状态为一组，顺序排列，每组用四个ASCII表示
        }
        #endregion

    }
}
