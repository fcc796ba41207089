/*
 * Loads, saves and deletes the tenant storage settings kept as a local JSON file. Load returns
 * null when the file is missing or cannot be read or parsed. Save creates the folder first and
 * writes indented camelCase JSON.
 */
using System.IO;
using System.Text.Json;

namespace WorkshopSuite.Services
{
    public static class TenantStorageConfigStore
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
        {
            WriteIndented = true
        };

        public static TenantStorageConfiguration? Load(string path)
        {
            if (!File.Exists(path))
                return null;

            try
            {
                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<TenantStorageConfiguration>(json, Options);
            }
            catch
            {
                return null;
            }
        }

        public static void Save(string path, TenantStorageConfiguration config)
        {
            // Creating the directory first lets Save work on a fresh install where the folder does
            // not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.Serialize(config, Options);
            File.WriteAllText(path, json);
        }

        public static void Delete(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
