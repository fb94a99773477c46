/*
 * Wraps one per-user registry key, opened or created once when the class is first used, for
 * setting, reading and deleting named string values.
 */
using Microsoft.Win32;

namespace Updater.Utils
{
    public static class WinReg
    {
        public static RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Contoso Works™\FairlyPlay");

        public static void DeleteWinReg(string name)
        {
            key.DeleteValue(name);
        }
        public static void SetWinReg(string name, string value)
        {
            key.SetValue(name, value);
        }
        /// <summary>
        /// Empty strings and non-string values return defaultvalue, just like a missing value.
        /// </summary>
        public static string GetWinReg(string name, string defaultvalue = "")
        {
            object get = key.GetValue(name);
            if (!string.IsNullOrEmpty(get as string))
                return (string)get;
            else
                return defaultvalue;
        }
    }
}
