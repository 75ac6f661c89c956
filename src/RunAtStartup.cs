/*
 * Manages a per-user Run registry value that starts the executable in tray mode at sign-in. IsOn
 * reports whether the value exists, Set writes or removes it, and Repair rewrites an existing
 * value that differs from the current executable.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SysaRio
{
    internal static class RunAtStartup
    {
        private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "SysaRio";

        /// <summary>
        /// Quoting keeps a path with spaces intact; --tray is part of the compared string, so
        /// Repair also rewrites a value that lacks it.
        /// </summary>
        private static string Expected() { return "\"" + Application.ExecutablePath + "\" --tray"; }

        // "Not in a readable state" is the user's setting, not a reason to fail
        // the call, and an unhandled exception here kills the tray host.
        public static bool IsOn()
        {
            // Any value counts as on, even one that points elsewhere.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath)) return k != null && k.GetValue(ValueName) != null; }
            catch (System.Security.SecurityException) { return false; }
        }

        /// <summary>
        /// Registry failures are rethrown as ApiException carrying the system message; the false
        /// argument ignores an already missing value on removal.
        /// </summary>
        public static void Set(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
                {
                    if (on) k.SetValue(ValueName, Expected());
                    else k.DeleteValue(ValueName, false);
                }
            }
            catch (UnauthorizedAccessException e) { throw new ApiException("Không ghi được cài đặt mở cùng Windows (" + e.Message + ")."); }
            catch (System.Security.SecurityException e) { throw new ApiException("Không ghi được cài đặt mở cùng Windows (" + e.Message + ")."); }
            catch (System.IO.IOException e) { throw new ApiException("Không ghi được cài đặt mở cùng Windows (" + e.Message + ")."); }
        }

        // Quiet, because this runs at every start: a wrong key is already
        // wrong, and a failed rewrite cannot make it righter.
        public static void Repair()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath, true))
                {
                    // A missing Run key means nothing was registered, so nothing is created.
                    if (k == null) return;
                    string cur = k.GetValue(ValueName) as string;
                    // Only an existing value is rewritten, so Repair never turns the setting on;
                    // the comparison ignores case, as Windows paths do.
                    if (cur != null && !string.Equals(cur, Expected(), StringComparison.OrdinalIgnoreCase)) k.SetValue(ValueName, Expected());
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            catch (System.IO.IOException) { }
        }
    }
}
