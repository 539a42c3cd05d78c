/*
 * Reads and writes the Windows registry. A path that starts with HKLM\, HKCU\ or
 * HKEY_CLASSES_ROOT\ goes to that hive, any other path to the base key given to the constructor
 * (HKEY_LOCAL_MACHINE by default). A key that does not exist reads as absent.
 */
using Microsoft.Win32;
using System;

namespace InstallerCustomActions.Helpers
{
    public class RegistryHelper : IRegistryHelper
    {
        private readonly RegistryKey _baseKey;

        public RegistryHelper() : this(Registry.LocalMachine)
        {
        }

        public RegistryHelper(RegistryKey baseKey)
        {
            _baseKey = baseKey ?? throw new ArgumentNullException(nameof(baseKey));
        }

        public bool KeyExists(string keyPath)
        {
            using (var key = Open(keyPath, false))
            {
                return key != null;
            }
        }

        public string? GetValue(string keyPath, string valueName)
        {
            return GetRegistryValue(keyPath, valueName)?.ToString();
        }

        public void SetValue(string keyPath, string valueName, object value, RegistryValueKind valueKind)
        {
            using (var key = Root(keyPath, out string subKeyPath).CreateSubKey(subKeyPath, true))
            {
                key.SetValue(valueName, value, valueKind);
            }
        }

        public void CreateKey(string keyPath)
        {
            Root(keyPath, out string subKeyPath).CreateSubKey(subKeyPath, true)?.Dispose();
        }

        public IRegistryKey? OpenSubKey(string keyPath, bool writable)
        {
            var key = Open(keyPath, writable);
            return key == null ? null : new RegistryKeyWrapper(key);
        }

        public IRegistryKey? CreateSubKey(string keyPath)
        {
            var key = Root(keyPath, out string subKeyPath).CreateSubKey(subKeyPath, true);
            return key == null ? null : new RegistryKeyWrapper(key);
        }

        public void DeleteSubKeyTree(string keyPath)
        {
            Root(keyPath, out string subKeyPath).DeleteSubKeyTree(subKeyPath, false);
        }

        public string[] GetSubKeyNames(string keyPath)
        {
            using (var key = Open(keyPath, false))
            {
                return key?.GetSubKeyNames() ?? Array.Empty<string>();
            }
        }

        public bool DeleteRegistryKey(string keyPath)
        {
            if (!KeyExists(keyPath))
            {
                return false;
            }

            DeleteSubKeyTree(keyPath);
            return true;
        }

        public object? GetRegistryValue(string keyPath, string valueName)
        {
            using (var key = Open(keyPath, false))
            {
                return key?.GetValue(valueName);
            }
        }

        public string[] GetValueNames(string keyPath)
        {
            using (var key = Open(keyPath, false))
            {
                return key?.GetValueNames() ?? Array.Empty<string>();
            }
        }

        public void DeleteRegistryValue(string keyPath, string valueName)
        {
            using (var key = Open(keyPath, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        private RegistryKey? Open(string keyPath, bool writable)
        {
            return Root(keyPath, out string subKeyPath).OpenSubKey(subKeyPath, writable);
        }

        private RegistryKey Root(string keyPath, out string subKeyPath)
        {
            foreach (var (prefix, hive) in new[]
            {
                ("HKLM\\", Registry.LocalMachine),
                ("HKCU\\", Registry.CurrentUser),
                ("HKEY_CLASSES_ROOT\\", Registry.ClassesRoot),
            })
            {
                if (keyPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    subKeyPath = keyPath.Substring(prefix.Length);
                    return hive;
                }
            }

            subKeyPath = keyPath;
            return _baseKey;
        }
    }

    public class RegistryKeyWrapper : IRegistryKey
    {
        private readonly RegistryKey _key;

        public RegistryKeyWrapper(RegistryKey key)
        {
            _key = key;
        }

        public object? GetValue(string name)
        {
            return _key.GetValue(name);
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            _key.SetValue(name, value, valueKind);
        }

        public void Dispose()
        {
            _key.Dispose();
        }
    }
}
