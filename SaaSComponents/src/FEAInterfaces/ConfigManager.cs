using System.Collections.Concurrent;
using System.Configuration;

namespace FEAInterfaces
{
    public interface IConfigManager
    {
        string get_AppSetting(string Name);
        void set_AppSetting(string Name, string Value);
    }

    /// <summary>
    /// Reads the appSettings of the host program's config file; a value set here stands in place
    /// of the file's for the rest of the process
    /// </summary>
    public class ConfigManagerClass : IConfigManager
    {
        static readonly ConcurrentDictionary<string, string> sSetValues = new ConcurrentDictionary<string, string>();

        public string get_AppSetting(string Name)
        {
            string value;
            return sSetValues.TryGetValue(Name, out value) ? value : ConfigurationManager.AppSettings[Name];
        }

        public void set_AppSetting(string Name, string Value)
        {
            sSetValues[Name] = Value;
        }
    }
}
