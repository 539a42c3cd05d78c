/*
 * Declares registry access addressed by key path strings: existence checks, reads, writes, key
 * creation and deletion, and enumeration of subkeys and value names. It also declares a key handle
 * with name-based get and set. Nullable return types mark where a key or value may be absent.
 */
using Microsoft.Win32;
using System;

namespace InstallerCustomActions.Helpers
{
    public interface IRegistryHelper
    {
        bool KeyExists(string keyPath);
        string? GetValue(string keyPath, string valueName);
        void SetValue(string keyPath, string valueName, object value, RegistryValueKind valueKind);
        void CreateKey(string keyPath);
        IRegistryKey? OpenSubKey(string keyPath, bool writable);
        IRegistryKey? CreateSubKey(string keyPath);
        void DeleteSubKeyTree(string keyPath);
        string[] GetSubKeyNames(string keyPath);
        bool DeleteRegistryKey(string keyPath);
        object? GetRegistryValue(string keyPath, string valueName);
        string[] GetValueNames(string keyPath);
        void DeleteRegistryValue(string keyPath, string valueName);
    }

    /// <summary>
    /// Extends IDisposable, so a handle from OpenSubKey or CreateSubKey should be disposed, for
    /// example with a using block.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        object? GetValue(string name);
        void SetValue(string name, object value, RegistryValueKind valueKind);
    }
}
