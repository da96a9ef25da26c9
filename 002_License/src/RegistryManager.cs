using Microsoft.Win32;
using System.Linq;

namespace License
{
    /// <summary>
    /// Resolves paths of subkey names relative to Base, opening every key for read and write.
    /// </summary>
    public class RegistryManager
    {
        public RegistryKey Base {
            get; set;
        }

        public RegistryManager(RegistryKey baseKey)
        {
            Base = baseKey;
        }

        /// <summary>
        /// Löscht einen Wert im {keys[0]}/{keys[1]}/... Pfad
        /// </summary>
        /// <param name="keys"> Die Registry Keys, der letzte ist der Value Name</param>
        public bool DeleteValue(params string[] keys)
        {
            // All names but the last form the path, and the last is the value name. A single name
            // means a value directly on Base. An empty array throws.
            var folder = keys.Take(keys.Length - 1).ToArray();
            if (RegistryKeyExists(folder))
            {
                RegistryKey key = GetRegistryKey(folder);
                if (key != null)
                {
                    // This throws if the value does not exist.
                    key.DeleteValue(keys.Last());
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Löscht einen Registry Key im {keys[0]}/{keys[1]}/... Pfad
        /// </summary>
        /// <param name="keys"> Die Registry Keys, der letzte wird gelöscht</param>
        public bool DeleteRegistryKey(params string[] keys)
        {
            var folder = keys.Take(keys.Length - 1).ToArray();
            if (RegistryKeyExists(folder))
            {
                RegistryKey key = GetRegistryKey(folder);
                if (key != null)
                {
                    // Removes the subkey and all its children, and throws if it does not exist.
                    key.DeleteSubKeyTree(keys.Last());
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Setzt einen Registry Wert im Pfad Base/{keys[0]}/{keys[1]}/... Pfad
        /// </summary>
        /// <param name="keys">Die Registry Keys, der letzte ist der Value Name</param>
        public bool WriteValue(object data, params string[] keys)
        {
            var folder = keys.Take(keys.Length - 1).ToArray();
            if (RegistryKeyExists(folder))
            {
                RegistryKey key = GetRegistryKey(folder);
                if (key != null)
                {
                    // The registry type follows the data type: int is stored as DWORD, string as
                    // String, and bool as the string "True" or "False".
                    key.SetValue(keys.Last(), data);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Liest einen Registry Wert im Base/{keys[0]}/{keys[1]}/... Pfad
        /// </summary>
        /// <param name="keys">Die Registry Keys, der letzte ist der Value Name</param>
        public object GetValue(params string[] keys)
        {
            var folder = keys.Take(keys.Length - 1).ToArray();
            if (RegistryKeyExists(folder))
            {
                RegistryKey key = GetRegistryKey(folder);
                if (key != null)
                {
                    return key.GetValue(keys.Last());
                }
            }
            return null;
        }

        /// <summary>
        /// Erstellt einen Registry Key im /{keys[0]}/{keys[1]}/... Pfad
        /// </summary>
        /// <param name="keys">Die Registry Keys, der letzte ist der Folder Name</param>
        public RegistryKey CreateRegistryKey(params string[] keys)
        {
            // This returns null both when the key already exists and when the parent is missing.
            if (!RegistryKeyExists(keys))
            {
                RegistryKey baseKey = GetRegistryKey(keys.Take(keys.Length - 1).ToArray());
                if (baseKey != null)
                {
                    return baseKey.CreateSubKey(keys.Last(), RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
            }
            return null;
        }

        /// <summary>
        /// Holt einen Registry Key aus /{keys[0]}/{keys[1]}/... Pfad
        /// </summary>
        /// <param name="keys">Die Registry Keys, der letzte ist der Folder Name</param>
        public RegistryKey GetRegistryKey(params string[] keys)
        {
            RegistryKey current = Base;
            foreach (var key in keys)
            {
                // Without write access this throws instead of returning null.
                RegistryKey subKey = current.OpenSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (subKey == null)
                {
                    return null;
                }
                current = subKey;
            }
            return current;
        }

        /// <summary>
        /// Überprüft ob ein Registry Pfad existiert, keys[0]/keys[1]/...
        /// </summary>
        /// <param name="keys">Die Registry Keys in die rekursiv gegangen werden soll</param>
        public bool RegistryKeyExists(params string[] keys)
        {
            // An empty path means Base itself and returns true.
            RegistryKey current = Base;
            foreach (var key in keys)
            {
                RegistryKey subKey = current.OpenSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (subKey == null)
                {
                    return false;
                }
                current = subKey;
            }
            return true;
        }
    }
}
