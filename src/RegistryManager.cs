/*
 * Stores and reads values for the add-in under HKEY_CURRENT_USER\Software, in a subkey named after
 * the product and the assembly's file version, so each built version keeps its own values.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TortaTo
{
    internal class RegistryManager
    {
        public static void SetRegistryKey(string keyName, object value)
        {
           RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software", true);
            rk.CreateSubKey("EvveVio");
            RegistryKey rkm = rk.OpenSubKey("EvveVio", true);
            string product_version_key = "Attributor " + ProductVersion();
            rkm.CreateSubKey(product_version_key);
            RegistryKey rkmm = rkm.OpenSubKey(product_version_key, true);
            rkmm.SetValue(keyName, value);
        }

        /// <summary>
        /// Returns retVal when any level of the path or the value itself is missing, so a new
        /// version starts from the default.
        /// </summary>
        public static object GetRegistryKey(string keyName, object retVal)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software", true);
            if (rk == null)
            {
                return retVal;
            }

            rk = rk.OpenSubKey("EvveVio", true);
            string product_version_key = "Attributor " + ProductVersion();
            if (rk == null)
            {
                return retVal;
            }
            rk = rk.OpenSubKey(product_version_key, true);
            if (rk == null)
            {
                return retVal;
            }
            return rk.GetValue(keyName, retVal);
        }

        public static string ProductVersion()
        {
            // FileVersion is read from the executing assembly's file, so the registry path changes
            // whenever that version changes.
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        public static string GetProduct()
        {
            return "AutoCAD";
        }

    }
}
