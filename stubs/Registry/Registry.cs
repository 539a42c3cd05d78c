/*
 * Stand-in for the Windows registry (the framework's Microsoft.Win32.Registry) on Linux, with only
 * the members that the project calls. Keys are folders and values are files holding their text,
 * one folder per hive under the folder that CDM_REGISTRY_ROOT names (default: "registry" in the
 * working folder). The default value is the file "(Default)". Names match without regard to case,
 * and repeated backslashes count as one, as on Windows.
 */
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Win32
{
    public enum RegistryValueKind
    {
        None = -1,
        Unknown = 0,
        String = 1,
        ExpandString = 2,
        Binary = 3,
        DWord = 4,
        MultiString = 7,
        QWord = 11
    }

    public static class Registry
    {
        public static readonly RegistryKey ClassesRoot = new RegistryKey("HKEY_CLASSES_ROOT", "HKEY_CLASSES_ROOT");
        public static readonly RegistryKey CurrentUser = new RegistryKey("HKEY_CURRENT_USER", "HKEY_CURRENT_USER");
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE", "HKEY_LOCAL_MACHINE");
        public static readonly RegistryKey Users = new RegistryKey("HKEY_USERS", "HKEY_USERS");

        public static object? GetValue(string keyName, string? valueName, object? defaultValue)
        {
            int separator = keyName.IndexOf('\\');
            string hiveName = separator < 0 ? keyName : keyName.Substring(0, separator);
            RegistryKey hive = new[] { ClassesRoot, CurrentUser, LocalMachine, Users }
                .FirstOrDefault(root => root.Name.Equals(hiveName, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Registry key name must start with a valid base key name.", nameof(keyName));

            using RegistryKey? key = separator < 0 ? hive : hive.OpenSubKey(keyName.Substring(separator + 1));
            return key == null ? null : key.GetValue(valueName) ?? defaultValue;
        }
    }

    public sealed class RegistryKey : MarshalByRefObject, IDisposable
    {
        private const string DefaultValueFile = "(Default)";

        // The key's folder, relative to the registry root, in the case it has on disk.
        private readonly string _folder;

        internal RegistryKey(string name, string folder)
        {
            Name = name;
            _folder = folder;
        }

        public string Name { get; }

        private string FullPath => Path.Combine(Environment.GetEnvironmentVariable("CDM_REGISTRY_ROOT") ?? "registry", _folder);

        public RegistryKey? OpenSubKey(string name)
        {
            return OpenSubKey(name, false);
        }

        public RegistryKey? OpenSubKey(string name, bool writable)
        {
            return Resolve(name, false);
        }

        public RegistryKey CreateSubKey(string subkey)
        {
            return CreateSubKey(subkey, true);
        }

        public RegistryKey CreateSubKey(string subkey, bool writable)
        {
            return Resolve(subkey, true)!;
        }

        public void DeleteSubKeyTree(string subkey)
        {
            DeleteSubKeyTree(subkey, true);
        }

        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            RegistryKey? key = Resolve(subkey, false);
            if (key == null || key._folder == _folder)
            {
                if (throwOnMissingSubKey)
                {
                    throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.", nameof(subkey));
                }

                return;
            }

            Directory.Delete(key.FullPath, true);
        }

        public string[] GetSubKeyNames()
        {
            return Directory.Exists(FullPath) ? Directory.GetDirectories(FullPath).Select(folder => Path.GetFileName(folder)).ToArray() : Array.Empty<string>();
        }

        public string[] GetValueNames()
        {
            return Directory.GetFiles(FullPath).Select(file => Path.GetFileName(file) == DefaultValueFile ? "" : Path.GetFileName(file)).ToArray();
        }

        public object? GetValue(string? name)
        {
            string? file = FindEntry(Directory.GetFiles, ValueFileName(name));
            return file == null ? null : File.ReadAllText(file);
        }

        public void SetValue(string? name, object value, RegistryValueKind valueKind)
        {
            string file = FindEntry(Directory.GetFiles, ValueFileName(name)) ?? Path.Combine(FullPath, ValueFileName(name));
            File.WriteAllText(file, Convert.ToString(value));
        }

        public void DeleteValue(string name)
        {
            DeleteValue(name, true);
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            string? file = FindEntry(Directory.GetFiles, ValueFileName(name));
            if (file == null)
            {
                if (throwOnMissingValue)
                {
                    throw new ArgumentException("No value exists with that name.", nameof(name));
                }

                return;
            }

            File.Delete(file);
        }

        public void Dispose()
        {
        }

        private static string ValueFileName(string? name)
        {
            return string.IsNullOrEmpty(name) ? DefaultValueFile : name;
        }

        private string? FindEntry(Func<string, string[]> list, string name)
        {
            return Directory.Exists(FullPath)
                ? list(FullPath).FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase))
                : null;
        }

        // Opens (or, with create, creates) the key at a path below this one.
        private RegistryKey? Resolve(string path, bool create)
        {
            var key = this;
            foreach (string segment in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                string? folder = key.FindEntry(Directory.GetDirectories, segment);
                if (folder == null && !create)
                {
                    return null;
                }

                folder ??= Directory.CreateDirectory(Path.Combine(key.FullPath, segment)).FullName;
                key = new RegistryKey(key.Name + "\\" + Path.GetFileName(folder), Path.Combine(key._folder, Path.GetFileName(folder)));
            }

            if (create)
            {
                Directory.CreateDirectory(key.FullPath);
            }

            return key == this ? new RegistryKey(Name, _folder) : key;
        }
    }
}
