/*
 * Checks and sets the OpenSC MiniDriverDebug flag in HKLM, and opens the application and
 * minidriver logs in Notepad; TurnOnMdLogging creates the key when absent and stores int 1 as a
 * DWORD.
 */
using System;
using Microsoft.Win32;

namespace ChipCardApplication.Functionality
{
    class Logging
    {
        public static bool IsMdLoggingOn()
        {
            object value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\OpenSC Project\\OpenSC",
                "MiniDriverDebug", false);

            // GetValue returns null for a missing key and the false default for a missing value,
            // so only a stored DWORD of 1 counts as on.
            return value != null && !value.Equals(false) && value.Equals(1);
        }

        public static void TurnOnMdLogging()
        {
            using RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\OpenSC Project\\OpenSC");
            key.SetValue("MiniDriverDebug", 1);
        }

        public static void OpenAppLog()
        {
            System.Diagnostics.Process.Start("notepad.exe", "C:\\RemSig\\Logs\\log.log");
        }

        public static void OpenMdLog()
        {
            System.Diagnostics.Process.Start("notepad.exe", "C:\\tmp\\md.log");
        }
    }
}
