/*
 * Provides a DXWindow test bench whose buttons turn text typed into b_send into protocol frames
 * and decoded values, printing the results to b_send_sc. Frames get an inserted check-nibble value
 * and a CheckSum suffix and are shown with 7E/0D delimiters. Other buttons decode status bytes and
 * sensor readings. getPic runs face detection and feature extraction over a folder of JPEGs on a
 * pool thread, collecting native feature pointers in imagesFeatureList through the UI dispatcher.
 */
using DevExpress.Xpf.Charts;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static ArcSoftFace.SDKUtil.ASFFunctions;

namespace fenriFen
{
    /// <summary>
    /// test.xaml 的交互逻辑
    /// </summary>
    public partial class test : DevExpress.Xpf.Core.DXWindow
    {
        /// <summary>
        /// Holds feature pointers returned by ExtractFeature. It is appended to only inside
        /// Dispatcher.Invoke, so all additions happen on the UI thread.
        /// </summary>
        List<IntPtr> imagesFeatureList = new List<IntPtr>();
        public test()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The params array lets callers pass any number of controls. A null or empty array returns
        /// without doing anything.
        /// </summary>
        private void ControlsEnable(bool isEnable, params System.Windows.Controls.Control[] controls)
        {
            if (controls == null || controls.Length == 0)
            {
                return;
            }
            foreach (System.Windows.Controls.Control control in controls)
            {
                control.IsEnabled = isEnable;
            }
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Computes the checksum of a fixed six-byte command and takes its first two characters;
        /// nothing is returned or displayed.
        /// </summary>
        private void zh()
        {
            try
            {
                string input = "21 01 60 50 00 00";
                input = input.Replace(" ", "");
                string Checkstreing_ = CameraCommands.CheckSum(input);
                byte[] asciiBytes = System.Text.Encoding.ASCII.GetBytes(input);
                string qt1 = Checkstreing_.Substring(0, 2);
            }
            catch
            {

            }
        }
        /// <summary>
        /// BinaryWriter writes a decimal as its 16-byte internal representation, so the result is
        /// always 16 bytes.
        /// </summary>
        public static byte[] DecimalToByteArray(decimal src)
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream))
                {
                    writer.Write(src);
                    return stream.ToArray();
                }
            }
        }
        /// <summary>
        /// Expects space-separated hex pairs with at least five tokens; fewer throws
        /// IndexOutOfRangeException, which this handler does not catch. The finished frame is shown
        /// twice: as spaced hex pairs and as the ASCII codes of those characters.
        /// </summary>
        private void b1_Click(object sender, RoutedEventArgs e)
        {
            if (b_send_sc.Text.Trim() != "")
                b_send_sc.AppendText("\r\n");
            string input = b_send.Text.Trim();
            string[] sbin = input.Split(' ');
            if (sbin[4] != "00")
            {
                // The fifth token is parsed as a decimal number, not hex, so "10" becomes 10. It
                // is then replaced by the four-hex-digit GetValue1 result.
                ushort v1 = (ushort)Convert.ToInt16(sbin[4]);
                string dec_ = GetValue1(v1);
                string sb = "";
                for (int i = 0; i < sbin.Length; i++)
                {
                    if (sb == "")
                        sb = sbin[i];
                    else
                    {
                        if (i == 4)
                        {
                            // The replacement is four characters, so after spaces are removed the
                            // frame holds two bytes' worth of hex where one token stood.
                            sb = sb + " " + dec_;
                        }
                        else
                            sb = sb + " " + sbin[i];
                    }
                }
                input = sb;
            }
            input = input.Replace(" ", "");

            string Checkstreing_ = CameraCommands.CheckSum(input);

            input += Checkstreing_;

            string _s = "", _s1 = "";
            // Regroups the joined string into two-character chunks for display. A trailing odd
            // character would make Substring(i, 2) throw.
            for (int i = 0; i < input.Length; i += 2)
            {
                if (_s == "")
                    _s = input.Substring(i, 2);
                else
                    _s = _s + " " + input.Substring(i, 2);
            }
            // Each character becomes its ASCII code; for example '2' is 0x32, shown as "32". Hex
            // digits all have codes of 0x30 or more, so each code prints as two digits despite the
            // unpadded lowercase output.
            byte[] asciiBytes = System.Text.Encoding.ASCII.GetBytes(input);
            for (int i = 0; i < asciiBytes.Length; i++)
                _s1 = _s1 + " " + Convert.ToString(asciiBytes[i], 16);


            // The 7E and 0D delimiters are added only to the displayed text, not to input or the
            // checksum.
            b_send_sc.AppendText("7E " + _s + " 0D\r\n");
            b_send_sc.AppendText("7E" + _s1 + " 0D");
        }



        /// <summary>
        /// Shows three encodings of the same decimal number: LCheckSum, GetValue and GetValue1.
        /// Convert.ToInt16 rejects values outside -32768..32767 with an uncaught exception.
        /// Negative values wrap when cast to ushort, so -1 becomes 65535.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            if (b_send_sc.Text.Trim() != "")
                b_send_sc.AppendText("\r\n");
            ushort v = (ushort)Convert.ToInt16(b_send.Text.Trim());

            string _s = "";
            string Checkstreing_ = CameraCommands.LCheckSum(v);

            for (int i = 0; i < Checkstreing_.Length; i += 2)
            {
                if (_s == "")
                    _s = Checkstreing_.Substring(i, 2);
                else
                    _s = _s + " " + Checkstreing_.Substring(i, 2);
            }
            b_send_sc.AppendText(_s + "\r\n");


            Checkstreing_ = GetValue(Convert.ToInt16(b_send.Text.Trim()));
            _s = "";
            for (int i = 0; i < Checkstreing_.Length; i += 2)
            {
                if (_s == "")
                    _s = Checkstreing_.Substring(i, 2);
                else
                    _s = _s + " " + Checkstreing_.Substring(i, 2);
            }

            b_send_sc.AppendText(_s + "\r\n");



            Checkstreing_ = GetValue1(v);
            _s = "";
            for (int i = 0; i < Checkstreing_.Length; i += 2)
            {
                if (_s == "")
                    _s = Checkstreing_.Substring(i, 2);
                else
                    _s = _s + " " + Checkstreing_.Substring(i, 2);
            }

            b_send_sc.AppendText(_s + "\r\n");
        }

        /// <summary>
        /// Sums the input's 3-bit groups and puts the negated sum in the top hex digit. For
        /// example, 10 gives "000000001010", whose groups 0,0,1,2 sum to 3; (~3+1)&amp;0xF = 13, so
        /// the result is 0xD00A, returned as "D00A". Inputs above 4095 give more than 12 binary
        /// digits, so more groups are summed and the check nibble overlaps the value's own high
        /// bits.
        /// </summary>
        private static string GetValue(int input)//异或
        {
            string dec = Convert.ToString(input, 2).PadLeft(12, '0');

            var i = 0;
            var sum = dec.GroupBy(v => i++ / 3).Select(c => Convert.ToInt32(string.Join("", c), 2)).Sum();
            var y = (~sum + 1) & 0xF;
            int z = (y << 12) + input;
            var tt = Convert.ToString(z, 16).ToUpper().PadLeft(4, '0');
            return tt;
        }

        /// <summary>
        /// Builds a four-hex-digit string by ORing a negated 4-bit sum into the top nibble of the
        /// input. For example, with s1 = 3 the top nibble becomes (~3+1)&amp;0x0F = 13, i.e. D.
        /// </summary>
        private static string GetValue1(ushort input)
        {


            var v1 = new stu { sum = input };
            // Adds the high and low hex digits of the stu fields a and b and keeps the total mod
            // 16, so s1 is 0..15.
            var s1 = (v1.a / 16 + v1.a % 16 + v1.b / 16 + v1.b % 16) % 16;


            // OR places the negated nibble sum in the top four bits; "X4" keeps leading zeros, so
            // every result comes out as four digits and the pairing loop splits it evenly.
            string s3 = ((ushort)(v1.sum | ((ushort)((~(ushort)s1 + 1) & 0x0F) << 12))).ToString("X4");

            return s3;
        }




        /// <summary>
        /// Reads tokens 8 and 9. The pair "30 30" (ASCII "00") is reported as normal, and anything
        /// else is shown raw. Input with fewer than nine tokens throws and is swallowed, so nothing
        /// is printed.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (b_send_sc.Text.Trim() != "")
                    b_send_sc.AppendText("\r\n");
                string input = b_send.Text.Trim();
                string[] sbin = input.Split(' ');
                if (sbin[7] == "30" && sbin[8] == "30")
                    b_send_sc.AppendText("status:正常\r\n");
                else
                    b_send_sc.AppendText("status:" + sbin[7].ToString() + sbin[8].ToString() + "\r\n");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Treats the bytes as three header bytes, then value pairs, then two trailing bytes. A
        /// 9-byte input decodes pairs at 3–4 and 5–6, while even lengths of 6 or more are rejected.
        /// Lengths of 5 or less pass the check (C# % stays non-positive there) but decode nothing.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            if (b_send_sc.Text.Trim() != "")
                b_send_sc.AppendText("\r\n");
            string input = b_send.Text.Trim();
            byte[] bs = SensorValueConverter.StrToHexByte(input);
            int l = bs.Length;

            if ((l - 5) % 2 == 1)
            {
                b_send_sc.AppendText("status:数据格式不对\r\n");
            }
            else
            {
                for (int i = 3; i < l - 2; i += 2)
                {
                    byte a = bs[i];
                    byte b = bs[i + 1];
                    double qt = 0.0;
                    qt = SensorValueConverter.GetCurrentValue(a, b);
                    b_send_sc.AppendText(qt.ToString() + "\r\n");
                }

            }
        }

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            byte ud = 5;
            string _s = CameraCommands.ByteToStr_E(ud);
            b_send_sc.AppendText(_s + "\r\n");
        }

        /// <summary>
        /// Scans a fixed folder for .jpg files, then does the rest on a pool thread in two passes.
        /// The first pass keeps the paths of images where a face is detected. The second pass
        /// rereads those files and extracts a feature from each.
        /// </summary>
        private void getPic()
        {
            try
            {
                List<string> imagePathListTemp = new List<string>();
                string path = @"E:\海康\CH-HCNetSDKV6.1.6.45_build20210302_win64_20210508181836\CH-HCNetSDKV6.1.6.45_build20210302_win64\Demo示例\3- C# 开发示例\4-报警布防监听\AlarmCSharpDemo\bin\picture\";
                List<string> imagePathList = new List<string>();
                if (Directory.Exists(path))
                {
                    DirectoryInfo root = new DirectoryInfo(path);
                    foreach (FileInfo f in root.GetFiles())
                    {
                        if (Path.GetExtension(f.Name).ToLower() == ".jpg")
                            imagePathListTemp.Add(f.FullName);
                    }
                    // The surrounding try/catch only covers the directory scan and the queuing;
                    // exceptions inside this queued work run on the pool thread outside it.
                    ThreadPool.QueueUserWorkItem((object param) =>
                    {
                        for (int i = 0; i < imagePathListTemp.Count; i++)
                        {
                            System.Drawing.Image image = ArcSoftFace.Utils.ImageUtil.readFromFile(imagePathListTemp[i]);
                            if (image == null)
                            {
                                continue;
                            }
                            if (image.Width > 1536 || image.Height > 1536)
                            {
                                image = ArcSoftFace.Utils.ImageUtil.ScaleImage(image, 1536, 1536);
                            }
                            if (image == null)
                            {
                                continue;
                            }
                            // Trims the width down to a multiple of 4 before detection; for
                            // example, a width of 1023 becomes 1020.
                            if (image.Width % 4 != 0)
                            {
                                image = ArcSoftFace.Utils.ImageUtil.ScaleImage(image, image.Width - image.Width % 4, image.Height);
                            }
                            ArcSoftFace.SDKModels.ASF_MultiFaceInfo multiFaceInfo = ArcSoftFace.Utils.FaceUtil.DetectFace(AppState.pImageEngine, image);
                            if (multiFaceInfo.faceNum > 0)
                            {
                                // Reads only the first rectangle at faceRects, so with several
                                // faces only the first one is cropped.
                                ArcSoftFace.SDKModels.MRECT mRECT = ArcSoftFace.Utils.MemoryUtil.PtrToStructure<ArcSoftFace.SDKModels.MRECT>(multiFaceInfo.faceRects);

                                image = ArcSoftFace.Utils.ImageUtil.CutImage(image, mRECT.left, mRECT.top, mRECT.right, mRECT.bottom);

                                // imagePathList is touched only by this worker thread, so no
                                // locking is used.
                                imagePathList.Add(imagePathListTemp[i]);
                            }
                            else
                            {
                                if (image != null)
                                {
                                    image.Dispose();
                                }
                            }
                        }
                        for (int i = 0; i < imagePathList.Count; i++)
                        {
                            ArcSoftFace.SDKModels.ASF_SingleFaceInfo singleFaceInfo = new ArcSoftFace.SDKModels.ASF_SingleFaceInfo();
                            System.Drawing.Image image = ArcSoftFace.Utils.ImageUtil.readFromFile(imagePathList[i]);
                            if (image == null)
                            {
                                continue;
                            }
                            IntPtr feature = ArcSoftFace.Utils.FaceUtil.ExtractFeature(AppState.pImageEngine, image, out singleFaceInfo);
                            // Invoke is synchronous, so the captured loop variable i still holds
                            // this iteration's value when the text is built. The number printed
                            // indexes imagePathList, not the original file list.
                            Dispatcher.Invoke(new Action(delegate
                            {
                                // A face rectangle with zero left and right is treated as no face,
                                // and that feature pointer is not added to imagesFeatureList.
                                if (singleFaceInfo.faceRect.left == 0 && singleFaceInfo.faceRect.right == 0)
                                {
                                    b_send_sc.AppendText(string.Format("{0}号未检测到人脸\r\n", i));
                                }
                                else
                                {
                                    b_send_sc.AppendText(string.Format("已提取{0}号人脸特征值，[left:{1},right:{2},top:{3},bottom:{4},orient:{5}]\r\n", i, singleFaceInfo.faceRect.left, singleFaceInfo.faceRect.right, singleFaceInfo.faceRect.top, singleFaceInfo.faceRect.bottom, singleFaceInfo.faceOrient));
                                    imagesFeatureList.Add(feature);
                                }
                            }));
                            if (image != null)
                            {
                                image.Dispose();
                            }
                        }
                    });
                }
            }
            catch { }
        }
        /// <summary>
        /// Each click queues another full pass, so repeated clicks append more features to
        /// imagesFeatureList.
        /// </summary>
        private void button4_Click(object sender, RoutedEventArgs e)
        {
           
            getPic();
        }

        private void button5_Click(object sender, RoutedEventArgs e)
        {
           
        }
    }
}
