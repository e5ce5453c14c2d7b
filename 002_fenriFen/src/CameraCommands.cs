/*
 * Static helpers shared across the program: combo boxes filled from database queries and message
 * boxes; number, hash, hex, CRC and address conversions; image loading and encoding with a face
 * check; ffmpeg runs; and device calls. The device calls cover Hikvision camera login, preview,
 * recording, snapshots and pan/tilt/zoom through CHCNetSDK, one temperature read from an infrared
 * camera, relay switching over TCP, and framing of air-conditioner commands. They read shared
 * state from AppState: the face engine, the camera and switch lists, the relay server with its
 * connections, and the pulse setting. A camera session runs Login, then Preview, optional
 * StartRecord/StopRecord, then StopPreview and Logout. An air-con frame is built by GetKTSendByte
 * from GetValue1 and CheckSum.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ArcSoftFace.SDKModels;
using ArcSoftFace.Utils;
using fenriFen;
using fenriFen.iRNet;

/// <summary>
/// 公共方法（旧名 comm）：下拉框、提示框、编码转换、设备（海康、红外、调电库、空调）、人脸、视频。
/// </summary>
public static class CameraCommands
{
    #region 界面
    /// <summary>
    /// 用 select text,value from table where 1=1 extraWhere 填充下拉框，SelectedValue 取 Value；first 非空时先加一项 (first, "0")。
    /// </summary>
    public static void LoadComm(ComboBox cb, string table, string text, string value, string extraWhere, string first = "")
    {
        cb.Items.Clear();
        // With this path, SelectedValue returns the Value property of the chosen item rather than
        // the item itself.
        cb.SelectedValuePath = "Value";
        // The leading item carries "0", so a selected value of "0" means the placeholder was
        // picked.
        if (first != "") cb.Items.Add(new ComboxItem(first, "0"));
        // extraWhere is appended after "where 1=1", so it must be empty or start with "and"/"or".
        // Both columns are trimmed before they go into the item.
        DatabaseHelper.DBAPI.QueryEach($"select {text},{value} from {table} where 1=1 {extraWhere}",
            r => cb.Items.Add(new ComboxItem(r[0].ToString().Trim(), r[1].ToString().Trim())));
    }

    public static void ShowError(string msg) => MessageBox.Show(msg, "错误", MessageBoxButton.OK, MessageBoxImage.Error);

    public static void ShowWarning(string msg) => MessageBox.Show(msg, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// True only for Yes; closing the box counts as No.
    /// </summary>
    public static bool ShowAsk(string msg, string caption) => MessageBox.Show(msg, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>操作记录：库中无日志表，写入程序日志。</summary>
    public static void saveLog(int type, string action, string table, string text, int x) => Log.WriteLogEntry($"saveLog({type},{table},{x})", $"{AppState.u_name} {action}: {text}");
    #endregion

    #region 转换
    /// <summary>
    /// double.TryParse follows the current culture: "12.5" passes, "12a" fails.
    /// </summary>
    public static bool IsNum(string s) => double.TryParse(s, out _);

    /// <summary>A unique number of 19 digits: Frm_ZYD reads the work-order number (its first 10) with Convert.ToInt64.</summary>
    public static string GetGuid() => (BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0) % 9000000000000000000UL + 1000000000000000000UL).ToString();

    /// <summary>UTF-8 的 MD5，32 位大写十六进制。</summary>
    public static string MD5_JM(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>
    /// Puts sep between the parts only when s already holds text, so "a" followed by "b" with ","
    /// gives "a,b".
    /// </summary>
    public static void str_Add(ref string s, string add, string sep) => s = s == "" ? add : s + sep + add;

    /// <summary>十进制 ObjectId 转图元句柄（十六进制）；无效时返回 ""。</summary>
    public static string Convert16(string dec) => long.TryParse(dec, out long v) ? v.ToString("X") : "";

    /// <summary>图元句柄（十六进制）转十进制 ObjectId。</summary>
    public static string jzzh(string hex) => Convert.ToInt64(hex, 16).ToString();

    /// <summary>
    /// Throws on odd length or on non-hex characters; "A00101A2" gives A0 01 01 A2.
    /// </summary>
    public static byte[] Hex2Bytes(string hex) => Convert.FromHexString(hex);

    /// <summary>Modbus CRC16，结果低字节先发。</summary>
    public static ushort CalculateCrc(byte[] buf, int len)
    {
        // Modbus CRC16 starts from 0xFFFF and uses the reflected polynomial 0xA001. Only the first
        // len bytes count: for 01 03 00 00 00 0A the result is 0xCDC5, sent as C5 CD.
        ushort crc = 0xFFFF;
        for (int i = 0; i < len; i++)
        {
            // The byte is folded into the low byte, then shifted out bit by bit, least significant
            // bit first.
            crc ^= buf[i];
            for (int j = 0; j < 8; j++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    /// <summary>发给采集终端的数据前加来源 IP（4 字节）。</summary>
    public static byte[] Combine_IP(string ip, byte[] data)
    {
        byte[] addr = IPAddress.Parse(ip).GetAddressBytes();
        byte[] rst = new byte[addr.Length + data.Length];
        addr.CopyTo(rst, 0);
        data.CopyTo(rst, addr.Length);
        return rst;
    }
    #endregion

    #region 文件、图片
    public static byte[] FileContent(string path) => File.ReadAllBytes(path);

    public static void CreateDirectory(string path) => Log.CreateDirectory(path);

    /// <summary>
    /// The file goes to the process as a single argument, so a path with spaces needs no quotes.
    /// </summary>
    public static void RunExe(string exe, string file) => Process.Start(exe, new[] { file });

    /// <summary>ffmpeg 按参数执行并等待结束（合并/转换视频）。</summary>
    public static void CombineMp4WithoutTxt(string args)
    {
        // ffmpeg is found through PATH. The calling thread blocks until it exits, and its exit
        // code is not checked.
        using (Process p = Process.Start(new ProcessStartInfo("ffmpeg", args) { UseShellExecute = false, CreateNoWindow = true }))
            p.WaitForExit();
    }

    public static BitmapImage ToBitmapImage(Stream ms)
    {
        BitmapImage bi = new BitmapImage();
        bi.BeginInit();
        // OnLoad decodes the whole stream inside EndInit, so the caller may close the stream once
        // this returns.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.StreamSource = ms;
        bi.EndInit();
        return bi;
    }

    public static byte[] BitmapImageToByte(BitmapImage bi)
    {
        // Re-encodes as JPEG, so the bytes are lossy even when the source was not.
        JpegBitmapEncoder enc = new JpegBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bi));
        using (MemoryStream ms = new MemoryStream())
        {
            enc.Save(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// The stream is left open because a GDI+ image needs its source stream for as long as the
    /// image lives.
    /// </summary>
    public static System.Drawing.Image BytesToImage(byte[] data) => System.Drawing.Image.FromStream(new MemoryStream(data));
    #endregion

    #region 人脸（同 test.xaml.cs getPic）
    public static bool IsFaceImg(string path)
    {
        System.Drawing.Image image = ImageUtil.readFromFile(path);
        // False when the file cannot be read, because readFromFile returns null then.
        return image != null && IsFaceImg(image);
    }

    public static bool IsFaceImg(System.Drawing.Image image)
    {
        // Fits the image inside 1536×1536 with its aspect ratio kept: 3000×2000 becomes 1536×1024.
        if (image.Width > 1536 || image.Height > 1536) image = ImageUtil.ScaleImage(image, 1536, 1536);
        // Cuts the width down to a multiple of 4, and the height shrinks in proportion: 1538×1000
        // becomes 1536×999.
        if (image.Width % 4 != 0) image = ImageUtil.ScaleImage(image, image.Width - image.Width % 4, image.Height);
        return FaceUtil.DetectFace(AppState.pImageEngine, image).faceNum > 0;
    }

    /// <summary>图片文件的人脸特征值。</summary>
    public static IntPtr StrToIntPtr(string path) => FaceUtil.ExtractFeature(AppState.pImageEngine, ImageUtil.readFromFile(path), out ASF_SingleFaceInfo _);
    #endregion

    #region 海康摄像机
    public static bool Login(ref int userId, string ip, string user, string pwd, string port, ref CHCNetSDK.NET_DVR_USER_LOGIN_INFO login, ref CHCNetSDK.NET_DVR_DEVICEINFO_V40 device)
    {
        login.sDeviceAddress = ip;
        // Throws when the port is not a number from 0 to 65535.
        login.wPort = Convert.ToUInt16(port);
        login.sUserName = user;
        login.sPassword = pwd;
        userId = CHCNetSDK.NET_DVR_Login_V40(ref login, ref device);
        // A negative user id from the SDK counts as failure; userId is written either way.
        return userId >= 0;
    }

    public static bool Logout(int userId) => CHCNetSDK.NET_DVR_Logout(userId);

    /// <summary>预览到 pic（在 owner 的界面线程取窗口句柄），streamType 0 主码流、1 子码流。</summary>
    public static void Preview(DispatcherObject owner, System.Windows.Forms.PictureBox pic, int userId, ref IntPtr hWnd, ref int realHandle, int channel, int streamType = 0)
    {
        // Dispatcher.Invoke reads the control's handle on the owner's UI thread and blocks until
        // it is read, so Preview can be called from a worker thread.
        hWnd = owner.Dispatcher.Invoke(() => pic.Handle);
        CHCNetSDK.NET_DVR_PREVIEWINFO info = new CHCNetSDK.NET_DVR_PREVIEWINFO { hPlayWnd = hWnd, lChannel = channel, dwStreamType = (uint)streamType, bBlocked = true };
        realHandle = CHCNetSDK.NET_DVR_RealPlay_V40(userId, ref info, null, IntPtr.Zero);
    }

    /// <summary>
    /// Always previews the main stream, because streamType keeps its default of 0.
    /// </summary>
    public static void Preview_Record(DispatcherObject owner, System.Windows.Forms.PictureBox pic, int userId, ref IntPtr hWnd, ref int realHandle, int channel) => Preview(owner, pic, userId, ref hWnd, ref realHandle, channel);

    public static bool StopPreview(int realHandle) => CHCNetSDK.NET_DVR_StopRealPlay(realHandle);

    public static bool StartRecord(int userId, int realHandle, string path, int channel)
    {
        // The key-frame request's result is ignored; only the result of starting the save to path
        // is returned.
        CHCNetSDK.NET_DVR_MakeKeyFrame(userId, channel);
        return CHCNetSDK.NET_DVR_SaveRealData(realHandle, path);
    }

    public static bool StopRecord(int realHandle) => CHCNetSDK.NET_DVR_StopSaveRealData(realHandle);

    public static bool CaptureJPEG(int userId, string path, int channel)
    {
        CHCNetSDK.NET_DVR_JPEGPARA para = new CHCNetSDK.NET_DVR_JPEGPARA { wPicSize = 0xff, wPicQuality = 0 };
        return CHCNetSDK.NET_DVR_CaptureJPEGPicture(userId, channel, ref para, path);
    }

    /// <summary>云台位置（通道 1），值为 SDK 的十六进制原值文本，如 0x1234 (123.4°) 记为 "1234"。</summary>
    public static bool PtzGet(int userId, ref string pan, ref string tilt, ref string zoom)
    {
        CHCNetSDK.NET_DVR_PTZPOS pos = new CHCNetSDK.NET_DVR_PTZPOS();
        int size = Marshal.SizeOf(pos);
        uint ret = 0;
        // The unmanaged buffer is freed in finally, including on the early return when the read
        // fails.
        IntPtr p = Marshal.AllocHGlobal(size);
        try
        {
            // Always reads channel 1; on failure pan, tilt and zoom keep their old values.
            if (!CHCNetSDK.NET_DVR_GetDVRConfig(userId, CHCNetSDK.NET_DVR_GET_PTZPOS, 1, p, (uint)size, ref ret)) return false;
            pos = Marshal.PtrToStructure<CHCNetSDK.NET_DVR_PTZPOS>(p);
        }
        finally { Marshal.FreeHGlobal(p); }
        // Unpadded hex, so a raw 0x0450 comes back as "450".
        pan = pos.wPanPos.ToString("X");
        tilt = pos.wTiltPos.ToString("X");
        zoom = pos.wZoomPos.ToString("X");
        return true;
    }

    public static bool PtzSet(int userId, string pan, string tilt, string zoom)
    {
        // Parses the hex text from PtzGet back into raw values, so "1234" becomes 0x1234; invalid
        // hex throws.
        CHCNetSDK.NET_DVR_PTZPOS pos = new CHCNetSDK.NET_DVR_PTZPOS { wAction = 1, wPanPos = Convert.ToUInt16(pan, 16), wTiltPos = Convert.ToUInt16(tilt, 16), wZoomPos = Convert.ToUInt16(zoom, 16) };
        int size = Marshal.SizeOf(pos);
        IntPtr p = Marshal.AllocHGlobal(size);
        try
        {
            // false because the freshly allocated buffer holds no earlier structure to release.
            Marshal.StructureToPtr(pos, p, false);
            return CHCNetSDK.NET_DVR_SetDVRConfig(userId, CHCNetSDK.NET_DVR_SET_PTZPOS, 1, p, (uint)size);
        }
        finally { Marshal.FreeHGlobal(p); }
    }
    #endregion

    #region 红外热像仪
    public static bool iR_Login(DeviceCfg dev, IntPtr hWnd, ref IntPtr handle)
    {
        CHANNEL_CLIENTINFO info = new CHANNEL_CLIENTINFO { m_sername = dev.devname, m_username = dev.usr, m_password = dev.pwd, m_hVideohWnd = hWnd, m_playstart = 1 };
        handle = IRNetSDK.IRNET_ClientStart(dev.devip, ref info, (short)dev.port);
        // A zero handle means the client could not be started.
        return handle != IntPtr.Zero;
    }

    public static void ClientStop(IntPtr handle) => IRNetSDK.IRNET_ClientStop(handle);

    /// <summary>读一次全图最高、最低、平均温度。</summary>
    public static VSNETTEMPVALUE_EX GET_TEMPVALUE(DeviceCfg dev)
    {
        VSNETTEMPVALUE_EX v = new VSNETTEMPVALUE_EX();
        IntPtr h = IRNetSDK.IRNET_ClientMessageOpen(dev.devname, dev.devip, dev.usr, dev.pwd, dev.port);
        // If the message channel cannot be opened, the freshly constructed value comes back
        // unfilled.
        if (h == IntPtr.Zero) return v;
        // The result of the request is ignored, and the channel is closed after this single read.
        IRNetSDK.IRNET_ClientMessageOpt(h, (int)MessageOpt.MESSAGE_CMD_GET_TEMPVALUE_EX, 0, out v);
        IRNetSDK.IRNET_ClientMessageClose(h);
        return v;
    }
    #endregion

    #region 调电库（同 TaskRunner.dk_Control / GetRelayIds / GetRelayDevices）
    /// <summary>按远端 IP 找连接，找不到返回 null。</summary>
    public static TcpClient getTCP(List<TcpClient> clients, string ip) => clients.Find(t => t.Client != null && ((IPEndPoint)t.Client.RemoteEndPoint).Address.ToString() == ip);

    /// <summary>
    /// Never null: a missing camera list, an unknown camera or a null relay list all give an empty
    /// list.
    /// </summary>
    public static List<int> getdkID(string sxtId) => AppState.CameraInfos?.Find(c => c.sxtId == sxtId)?.l_dklb ?? new List<int>();

    public static List<SwitchDevice> getdksb(List<int> ids)
    {
        List<SwitchDevice> l = new List<SwitchDevice>();
        try
        {
            foreach (int id in ids)
            {
                // Ids with no matching device are skipped, and a repeated id adds the device
                // again. If an ID fails to convert, the catch returns what was collected so far.
                SwitchDevice d = AppState.SwitchDevices.Find(s => Convert.ToInt32(s.ID) == id);
                if (d != null) l.Add(d);
            }
        }
        catch { }
        return l;
    }

    /// <summary>
    /// status 0 关、其他开：q_ipdz 与本单元 IP 相同则照写，不同则取反；SwitchPulseMs 非 0 时全部再取反，为 1 时不发送。
    /// </summary>
    public static void dk_Control(SwitchDevice dksb, int status)
    {
        try
        {
            // A setting of 1 sends nothing. Any other non-zero value inverts the result below.
            if (AppState.SwitchPulseMs == 1) return;
            TcpClient tcp = getTCP(AppState.l_tcp_dksb, dksb.IpAddress);
            // Nothing is sent when the relay unit has no live connection from its IP.
            if (tcp == null) return;
            // For example, status 1 with q_ipdz equal to the unit IP gives true == true, so on;
            // with a different q_ipdz it gives true == false, so off.
            bool on = (status != 0) == (dksb.q_ipdz == dksb.IpAddress);
            if (AppState.SwitchPulseMs != 0) on = !on;
            // The channel number goes to WriteDO, where channel 2 on gives FE 05 00 02 FF 00 plus
            // its CRC. Parse and send errors are swallowed.
            AppState.server_dksb.Send(tcp, DoCommandFrames.WriteDO(Convert.ToInt16(dksb.ChannelNo), on));
        }
        catch { }
    }
    #endregion

    #region 空调（电总协议，同 page_ktkz.xaml.cs getSendByte）
    /// <summary>
    /// 0x7E + ASCII("21" 地址 "60" 命令 LENGTH INFO CHKSUM) + 0x0D；com 的第一段为 INFO 长度，非 "00" 时换成带校验的 LENGTH。
    /// </summary>
    public static byte[] GetKTSendByte(int tdh, string gnm, string com = "00 00")
    {
        // Example: tdh 1, gnm "42" and com "00 00" give the parts 21, 01, 60, 42, 00, 00.
        string[] arr = ("21 " + tdh.ToString("X2") + " 60 " + gnm.PadLeft(2, '0') + " " + com).Split(' ');
        // The INFO length is read as decimal text: "02" becomes 2, and GetValue1(2) gives "E002".
        if (arr[4] != "00") arr[4] = GetValue1((ushort)Convert.ToInt16(arr[4]));
        string command = string.Join("", arr);
        // For "210160420000" the checksum is FDB0, so the frame reads "~210160420000FDB0" followed
        // by CR.
        command += CheckSum(command);
        byte[] b = Encoding.ASCII.GetBytes(command);
        byte[] bt = new byte[b.Length + 2];
        // The ASCII body sits between a 0x7E start byte and a 0x0D end byte.
        bt[0] = 0x7E;
        Array.Copy(b, 0, bt, 1, b.Length);
        bt[b.Length + 1] = 0x0D;
        return bt;
    }

    /// <summary>LENGTH：高 4 位为低 12 位各半字节和的补码（同 test.xaml.cs GetValue1）。</summary>
    public static string GetValue1(ushort len)
    {
        // Adds the four nibbles; for len 2 the sum is 2.
        int s = (len & 0xF) + (len >> 4 & 0xF) + (len >> 8 & 0xF) + (len >> 12 & 0xF);
        // -s & 0xF is the complement modulo 16: 2 gives 14, so 0xE002. When the sum is a multiple
        // of 16, the top nibble is 0 and fewer than four digits come back; LCheckSum pads them.
        return ((ushort)(len | ((-s & 0xF) << 12))).ToString("X");
    }

    /// <summary>CHKSUM：各字符 ASCII 和模 65536 取补，4 位十六进制。</summary>
    public static string CheckSum(string s)
    {
        int sum = 0;
        // For "210160420000" the character codes add up to 592, which is 0x250.
        foreach (char c in s) sum += c;
        // 65536 − 592 = 64944, which is "FDB0". X4 keeps small results at four digits.
        return ((-sum) & 0xFFFF).ToString("X4");
    }

    /// <summary>时间 "H:m"（如 7:5、07:05）有效时归一为 "HH:mm" 放入 time。</summary>
    public static bool IsTime(string s, ref string time)
    {
        // Parsed with the invariant culture: "7:5" gives "07:05", while "25:00" fails and leaves
        // time unchanged.
        if (!DateTime.TryParseExact(s, "H:m", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime t)) return false;
        time = t.ToString("HH:mm");
        return true;
    }

    /// <summary>LENGTH 字段（LCHKSUM + LENID），4 位十六进制（同 GetValue1）。</summary>
    public static string LCheckSum(ushort len) => GetValue1(len).PadLeft(4, '0');

    /// <summary>一个字节的 ASCII 十六进制两字符，如 5 为 "05"。</summary>
    public static string ByteToStr_E(byte b) => b.ToString("X2");

    #endregion
}
