/*
 * Starts the application: logs startup, loads listening ports from the app settings into AppState
 * and, in a handler taking StartupEventArgs, applies the theme, records the working directory in
 * AppState.FilePath, starts the two camera network SDKs and begins face-engine setup on a separate
 * thread. Engine setup reads the keys from the same settings, activates online, then initializes
 * an image engine whose handle lands in AppState.pImageEngine. Each stage logs and swallows its
 * own failures, so startup goes on with default ports or without an engine.
 */
using ArcSoftFace.SDKUtil;
using fenriFen.iRNet;
using System;
using System.Configuration;
using System.Windows;
using System.Threading;

namespace fenriFen
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // base.OnStartup raises the Startup event, so any Startup handlers run before the
            // startup log entry and before the ports are loaded.
            base.OnStartup(e);

            Log.WriteLogEntry("OnStartup()", "========= 程序启动 =========");

            // 读取配置文件
            LoadConfig();
        }

        private void OnAppStartup_UpdateThemeName(object sender, StartupEventArgs e)
        {
            try
            {
                DevExpress.Xpf.Core.ApplicationThemeHelper.UpdateApplicationThemeName();
                AppState.FilePath = System.Environment.CurrentDirectory;

                // Both SDK results are only logged; a failure in either one does not stop the
                // engine thread from starting.
                bool hcVal = CHCNetSDK.NET_DVR_Init();
                int irVal = IRNetSDK.IRNET_ClientStartup(0, IntPtr.Zero, null, IntPtr.Zero, IntPtr.Zero);
                Log.WriteLogEntry("OnAppStartup_UpdateThemeName()", $"NET_DVR_Init={hcVal}, IRNET_ClientStartup={irVal}");

                // The engine gets its own thread so online activation does not hold up the UI;
                // AppState.pImageEngine stays unset until that thread finishes.
                new Thread(InitEngines).Start();
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("OnAppStartup_UpdateThemeName()", ex.Message);
            }
        }

        private void InitEngines()
        {
            AppSettingsReader appSettings = new AppSettingsReader();
            //获取App Key 及sdkkey
            string appId = (string)appSettings.GetValue("APP_ID", typeof(String));
            string sdkkey64 = (string)appSettings.GetValue("SDKKEY64", typeof(String));
            string sdkkey32 = (string)appSettings.GetValue("SDKKEY32", typeof(String));
            bool is64CPU = System.Environment.Is64BitProcess;
            int retCode = 0;

            //在线激活引擎
            try
            {
                // Initialization follows whenever activation returns without throwing, whatever
                // code it returns.
                retCode = ASFFunctions.ASFActivation(appId, sdkkey32);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("InitEngines()", $"引擎激活失败. {ex.Message}");

                // The branch tests the exception's message text, so the DLL hint appears only when
                // the message contains that exact phrase.
                if (ex.Message.Contains("无法加载 DLL"))
                {
                    MessageBox.Show("请将sdk相关DLL放入bin对应的x86或x64下的文件夹中!" + ex.Message);
                }
                else
                {
                    MessageBox.Show("激活引擎失败!" + ex.Message);
                }

                return;
            }

            //初始化引擎
            try
            {
                uint detectMode = uint.MaxValue;
                //人脸检测角度
                int detectFaceOrientPriority = 1;
                //人脸数量最大值
                int detectFaceMaxNum = 16;
                //引擎初始化时需要初始化的检测功能组合
                int combinedMask = 5;

                // The SDK writes the engine handle into AppState.pImageEngine through ref; the
                // result code is logged in hex, with 0 reported as success.
                retCode = ASFFunctions.ASFInitEngine(detectMode, detectFaceOrientPriority, detectFaceMaxNum, combinedMask, 61, ref AppState.pImageEngine);
                Log.WriteLogEntry("InitEngines()", $"代码0x{retCode.ToString("X")}, 引擎初始化{(retCode == 0 ? "成功" : "失败")}");
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("InitEngines()", $"引擎初始化失败. {ex.Message}");
            }
        }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                int p = 0;
                // Each port falls back to its default when its key is missing or not an integer,
                // so PORT_JC="abc" gives 6001.
                AppState.port_jcsb = int.TryParse(ConfigurationManager.AppSettings["PORT_JC"], out p) ? p : 6001;
                AppState.port_dkcb = int.TryParse(ConfigurationManager.AppSettings["PORT_DK"], out p) ? p : 10000;
                AppState.port_ktsb = int.TryParse(ConfigurationManager.AppSettings["PORT_KT"], out p) ? p : 8001;
                AppState.port_sjsb = int.TryParse(ConfigurationManager.AppSettings["PORT_SJ"], out p) ? p : 8003;

                AppState.port_cdsb = int.TryParse(ConfigurationManager.AppSettings["PORT_CD"], out p) ? p : 8003;
                AppState.port_open = int.TryParse(ConfigurationManager.AppSettings["PORT_OPEN"], out p) ? p : 9990;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry("LoadConfig()", ex.Message);
            }
        }
    }
}
