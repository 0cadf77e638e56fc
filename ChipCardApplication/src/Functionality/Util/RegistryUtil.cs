/*
 * Reads and writes values under the RemSig registry path from AppSettings, treating a missing
 * value and an empty one alike.
 */
using Microsoft.Win32;

namespace ChipCardApplication.Functionality.Util
{
    public static class RegistryUtil
    {
        public static bool ExistsRemSigRegistryValue(string key)
        {
            return !String.IsNullOrEmpty(GetRemsigRegistryValue(key));
        }

        public static string GetRemsigRegistryValue(string key)
        {
            // Registry.GetValue returns the false default when the value is absent and null when
            // the key is absent; both cases, and an empty string, yield "".
            var value = Registry.GetValue(AppSettings.RemSigRegistry, key, false);
            if (value == null || value.Equals(false) || value.Equals(""))
            {
                return "";
            }
            return value.ToString();
        }
        public static void SetRemsigRegistryValue(string key, string value)
        {
            Registry.SetValue(AppSettings.RemSigRegistry, key, value);
        }
    }
}
