/*
 * Writes one appSettings value to the running executable's config file and reloads that section,
 * so later ConfigurationManager reads see the new value.
 */
using System.Configuration;
using System.Linq.Expressions;
using System.Windows.Forms;

namespace QuickApp
{
    public static class General
    {
        public static void ChangeAppSetting(string appSettingName, string value)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The key must already exist, because the indexer returns null for a missing key and
            // this assignment then throws.
            configuration.AppSettings.Settings[appSettingName].Value = value;
            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

    }
}
