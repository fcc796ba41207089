using System.Configuration;

namespace NorveVo.Core.Tests;

/// <summary>Writes an appSettings value into the tests' own configuration file (testhost.dll.config).</summary>
internal static class TestConfig
{
    public static void SetAppSetting(string key, string value)
    {
        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        // Removing the key first leaves it holding only the new value.
        config.AppSettings.Settings.Remove(key);
        config.AppSettings.Settings.Add(key, value);
        config.Save(ConfigurationSaveMode.Modified);
        // Without this, ConfigurationManager.AppSettings keeps serving the values cached before
        // the save.
        ConfigurationManager.RefreshSection("appSettings");
    }
}
