/*
 * Reads and writes named values under a key in HKEY_LOCAL_MACHINE, defaulting the key path. Reads
 * open the key and return null or 0 when the key or value is absent, while writes create the key
 * when needed.
 */
using System;
using Microsoft.Win32;

namespace SydeRio
{
    /// <summary>
    /// Settings under HKEY_LOCAL_MACHINE. A null key path means Constants.RegistryPath; a missing
    /// value reads as null or 0.
    /// </summary>
    internal static class CalbeTorConfig
    {
        /// <summary>
        /// OpenSubKey yields null for a missing key, and the null-conditional calls carry that
        /// through to a null result.
        /// </summary>
        public static string GetStringRegistryValue(string name, string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path ?? Constants.RegistryPath))
            {
                return key?.GetValue(name)?.ToString();
            }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it, and the value is stored as REG_SZ.
        /// </summary>
        public static void SetStringRegistryValue(string name, string value, string path)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path ?? Constants.RegistryPath))
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }

        public static int GetIntRegistryValue(string name, string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path ?? Constants.RegistryPath))
            {
                // A missing key or value converts 0. A REG_SZ of "12" would parse as 12, while
                // non-numeric text throws.
                return Convert.ToInt32(key?.GetValue(name) ?? 0);
            }
        }

        public static void SetIntRegistryValue(string name, int value, string path)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path ?? Constants.RegistryPath))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Stored as a DWORD of 1 or 0, so GetIntRegistryValue reads it back.
        /// </summary>
        public static void SetBoolRegistryValue(string name, bool value, string path)
        {
            SetIntRegistryValue(name, value ? 1 : 0, path);
        }
    }
}
