/*
 * Checks that the smart card minidriver is registered, can be loaded and has its logging on.
 * RunTest runs these checks in order and stops at the first one that fails, so ErrorMessage holds
 * at most one localized message. HasIssues and ResultMessage are then derived from whether that
 * message is empty. RunRepairs only logs.
 */
using ChipCardApplication.Libraries;
using ChipCardApplication.Resources;
using Microsoft.Win32;
using NLog;

namespace ChipCardApplication.Functionality.Troubleshooting.Tests
{
    internal class MiniDriverTest : ITest
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public string ResultMessage { get; private set; }
        public string ErrorMessage { get; private set; }
        public bool HasIssues { get; private set; }

        public MiniDriverTest()
        {
            ResultMessage = string.Empty;
            ErrorMessage = string.Empty;
        }
        /// <summary>
        /// Finds the minidriver's file through its registry entry, loads and frees it, then checks
        /// that its logging is on.
        /// </summary>
        public void RunTest()
        {
            _logger.Debug("Running MiniDriver test");
            ErrorMessage = "";
            try
            {
                // A missing value and a value that is not a string both come out as null through
                // the as-cast, so they are reported with the same no-registry message.
                var driverFile = Registry.GetValue(AppSettings.MiniDriverRegistry, AppSettings.MiniDriverRegistryValue, null) as string;
                if (string.IsNullOrEmpty(driverFile))
                {
                    ErrorMessage = LocalizationController.MinidriverNoRegistry;
                }
                else
                {
                    IntPtr module = LibraryLoader.LoadLibrary(driverFile);
                    if (module == IntPtr.Zero)
                    {
                        ErrorMessage = LocalizationController.MinidriverLoadFail;
                    }
                    else
                    {
                        // The handle is released as soon as the load succeeds, because the test
                        // only needs to know that the file can be loaded, not to call into it.
                        LibraryLoader.FreeLibrary(module);
                        if (!Logging.IsMdLoggingOn())
                        {
                            ErrorMessage = LocalizationController.MinidriverLoggingOff;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, such as one from the registry read, is folded into the localized
                // failure text together with its message.
                ErrorMessage = string.Format(LocalizationController.MinidriverTestFail, e.Message);
            }
            HasIssues = !string.IsNullOrEmpty(ErrorMessage);
            ResultMessage = "MiniDriver " + (HasIssues ? LocalizationController.TestFail : LocalizationController.TestSuccess);
            _logger.Debug($"Finished MiniDriver test with: HasIssues equal to [{HasIssues}]");
        }

        public void RunRepairs()
        {
            _logger.Debug("Repairs for this issue are not available");
        }

        public override string ToString()
        {
            return ResultMessage;
        }
    }
}
