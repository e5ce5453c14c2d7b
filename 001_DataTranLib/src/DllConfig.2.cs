/*
 * Reads the appSettings section of a separate .config file beside an assembly, reopening and
 * parsing that file on every access of AppSettings.
 */
using System.Configuration;
using System.Reflection;

namespace DataTranLib
{
    /// <summary>
    /// 本程序集的配置信息
    /// </summary>
    class DllConfig
    {
        /// <summary>
        /// 本程序集的配置信息
        /// </summary>
        public static KeyValueConfigurationCollection AppSettings 
        {
            get 
            {
                // The file is the calling assembly's location with ".config" appended, so
                // DataTranLib.dll maps to DataTranLib.dll.config.
                string confFile = string.Format("{0}.config", Assembly.GetCallingAssembly().Location);
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = confFile }, ConfigurationUserLevel.None);
                return config.AppSettings.Settings;
            }
        }
    }
}
