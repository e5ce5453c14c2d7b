/*
 * Sets up the application at startup: it applies the theme and records the working directory in
 * pub.FilePath. It then starts two device SDKs and activates and initializes the face engine. The
 * engine handle is written into pub.pImageEngine for other code to read later. Startup failures
 * are swallowed, while activation failures are reported to the user in a message box.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Windows;
using ArcSoftFace.SDKModels;
using DevExpress.Xpf.Core;
using WPF_Test;
using static ArcSoftFace.SDKUtil.ASFFunctions;

namespace fenriFen
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Runs the startup steps in order. The empty catch means an exception in any step silently
        /// skips every step after it, including engine initialization.
        /// </summary>
        private void OnAppStartup_UpdateThemeName(object sender, StartupEventArgs e)
        {
            try
            {
                ApplicationThemeHelper.UpdateApplicationThemeName();
                pub.FilePath = System.Environment.CurrentDirectory;
                CHCNetSDK.NET_DVR_Init();
                iRNet.IRNetSDK.IRNET_ClientStartup(0,IntPtr.Zero,null,IntPtr.Zero,IntPtr.Zero);

                InitEngines();
            }
            catch { }
        }
        private void InitEngines()
        {
            AppSettingsReader app = new AppSettingsReader();
            // AppSettingsReader.GetValue throws if a key is absent from the config file. That
            // exception leaves this method and is swallowed by the startup handler's catch.
            string APP_ID = (string)app.GetValue("APP_ID", typeof(string));
            string SDKKEY64 = (string)app.GetValue("SDKKEY64", typeof(string));
            string SDKKEY32 = (string)app.GetValue("SDKKEY32", typeof(string));
            bool is64CPU = Environment.Is64BitProcess;
            int retCode = 0;
            try
            {
                retCode = ArcSoftFace.SDKUtil.ASFFunctions.ASFActivation(APP_ID, SDKKEY32);//如果Key和使用的SDK不匹配的情况下，会导致激活失败。
            }
            catch (Exception ex)
            {
                // Tells a missing native DLL apart from other activation failures by matching the
                // exception's localized message text, so the hint only appears when that exact
                // wording occurs.
                if (ex.Message.Contains("无法加载 DLL"))
                {
                    MessageBox.Show("请将sdk相关DLL放入bin对应的x86或x64下的文件夹中!" + ex.Message);
                }
                else
                {
                    MessageBox.Show("激活引擎失败!" + ex.Message);
                }
                // Returning here leaves pub.pImageEngine untouched, so the engine is never
                // initialized after a failed activation.
                return;//如果激活失败，结束引擎初始化，释放引擎。
            }
            //初始化引擎
            uint detectMode = ASF_DetectMode.ASF_DETECT_MODE_IMAGE;
            //Video模式下检测脸部的角度优先值
            int detectFaceOrientPriority = ASF_OrientPriority.ASF_OP_0_ONLY;
            //人脸在图片中所占比例，如果需要调整检测人脸尺寸请修改此值，有效数值为2-32
            int detectFaceScaleVal = 16;
            //最大需要检测的人脸个数
            int detectFaceMaxNum = 5;
            //引擎初始化时需要初始化的检测功能组合
            int combinedMask = 61;
            // The handle comes back through the ref argument straight into the shared
            // pub.pImageEngine field.
            retCode = ArcSoftFace.SDKUtil.ASFFunctions.ASFInitEngine(detectMode, detectFaceOrientPriority, detectFaceScaleVal, detectFaceMaxNum, combinedMask, ref pub.pImageEngine);

        }
    }
}
