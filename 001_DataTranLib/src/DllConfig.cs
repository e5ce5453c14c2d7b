/*
 * Reads the appSettings of a config file named after the calling assembly's full path plus
 * ".config" (a .dll gives .dll.config), and reopens that file on every access so edits are picked
 * up.
 */
using System.Configuration;
using System.Reflection;

namespace DataTranLib
{
    class DllConfig
    {
        public static KeyValueConfigurationCollection AppSettings
        {
            get
            {
                var configFile = string.Format("{0}.config", Assembly.GetCallingAssembly().Location);
                var exeConfigFileMap = new ExeConfigurationFileMap {ExeConfigFilename = configFile};
                var dllConfig = ConfigurationManager.OpenMappedExeConfiguration(exeConfigFileMap, ConfigurationUserLevel.None);
                return dllConfig.AppSettings.Settings;
            }
        }

    }
}
