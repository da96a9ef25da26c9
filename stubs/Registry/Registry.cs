// Stand-in für die Windows Registry: Schlüssel sind Verzeichnisse unter REGISTRY_DIR (sonst ~/.registry),
// die Werte eines Schlüssels liegen in der Datei values.json in seinem Verzeichnis.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Microsoft.Win32
{
    public enum RegistryKeyPermissionCheck
    {
        ReadWriteSubTree = 2
    }

    public static class Registry
    {
        public static RegistryKey LocalMachine => Root("HKEY_LOCAL_MACHINE");
        public static RegistryKey CurrentUser => Root("HKEY_CURRENT_USER");

        private static RegistryKey Root(string name)
        {
            string dir = Environment.GetEnvironmentVariable("REGISTRY_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry");

            var root = new RegistryKey(name, Path.Combine(dir, name));
            root.CreateSubKey("SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree);
            return root;
        }
    }

    public class RegistryKey
    {
        private readonly string _folder;

        public string Name { get; }

        internal RegistryKey(string name, string folder)
        {
            Name = name;
            _folder = folder;
        }

        private string ValuesFile => Path.Combine(_folder, "values.json");

        public RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck)
        {
            return Directory.Exists(Path.Combine(_folder, name)) ? new RegistryKey(Name + "\\" + name, Path.Combine(_folder, name)) : null;
        }

        public RegistryKey CreateSubKey(string subkey, RegistryKeyPermissionCheck permissionCheck)
        {
            Directory.CreateDirectory(Path.Combine(_folder, subkey));
            return OpenSubKey(subkey, permissionCheck);
        }

        /// <summary>
        /// Wie Windows nach Namen sortiert
        /// </summary>
        public string[] GetSubKeyNames()
        {
            return Directory.GetDirectories(_folder).Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public void DeleteSubKeyTree(string subkey)
        {
            // A missing subkey throws DirectoryNotFoundException here, whereas .NET's
            // RegistryKey.DeleteSubKeyTree throws ArgumentException.
            Directory.Delete(Path.Combine(_folder, subkey), true);
        }

        /// <summary>
        /// Ein int bleibt ein int, jeder andere Wert wird als Text gespeichert (wie Windows ein bool als "True")
        /// </summary>
        public void SetValue(string name, object value)
        {
            var values = ReadValues();
            // A null value throws NullReferenceException here, unlike .NET, which throws
            // ArgumentNullException, and arrays are stored as ToString() text instead of
            // multi-string or binary values.
            values[name] = value is int number ? JsonSerializer.SerializeToElement(number) : JsonSerializer.SerializeToElement(value.ToString());
            File.WriteAllText(ValuesFile, JsonSerializer.Serialize(values));
        }

        public object GetValue(string name)
        {
            if (!ReadValues().TryGetValue(name, out JsonElement value))
                return null;
            return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetString();
        }

        public void DeleteValue(string name)
        {
            var values = ReadValues();
            // A missing value is silently ignored, unlike .NET's DeleteValue(name), which throws
            // ArgumentException.
            values.Remove(name);
            File.WriteAllText(ValuesFile, JsonSerializer.Serialize(values));
        }

        private Dictionary<string, JsonElement> ReadValues()
        {
            return File.Exists(ValuesFile) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(ValuesFile)) : new Dictionary<string, JsonElement>();
        }
    }
}
