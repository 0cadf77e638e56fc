/*
 * Checks that the Windows Smart Card service is running. RunTest opens a controller for the
 * service, reads its status and sets HasIssues. It then derives ResultMessage and a single
 * localized ErrorMessage from that flag. ToString returns the result text, and RunRepairs only
 * logs.
 */
using NLog;
using ChipCardApplication.Resources;
using System.ServiceProcess;

namespace ChipCardApplication.Functionality.Troubleshooting.Tests
{
    internal class ServicesTest : ITest
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Both messages start empty, so callers see empty text until RunTest has run; HasIssues
        /// starts false.
        /// </summary>
        public ServicesTest()
        {
            ResultMessage = string.Empty;
            ErrorMessage = string.Empty;
        }
        public string ResultMessage { get; private set; }
        public string ErrorMessage { get; private set; }
        public bool HasIssues { get; private set; }

        public void RunRepairs()
        {
            _logger.Debug("Repairs for this issue are not available");
        }

        public override string ToString()
        {
            return ResultMessage;
        }

        public void RunTest()
        {
            _logger.Debug("Running Services test");
            // "Smart Card" is the display name of the Windows smart card service; Status throws if
            // no such service exists, which counts as not running.
            using ServiceController smartCardService = new ServiceController("Smart Card");
            if (smartCardService != null)
            {
                try
                {
                    // Any state other than Running, including StartPending, counts as an issue.
                    HasIssues = smartCardService.Status != ServiceControllerStatus.Running;
                }
                catch (InvalidOperationException e)
                {
                    HasIssues = true;
                    _logger.Error(e.Message);
                }
            }
            else
            {
                HasIssues = false;
            }
            ResultMessage = HasIssues ? "Smart Card service " + LocalizationController.TestFail : "Smart Card service " + LocalizationController.TestSuccess;
            // Every failing state, whether stopped, pending or unreadable, maps to the same
            // not-running message, and a passing run clears the text left by an earlier run.
            ErrorMessage = HasIssues ? LocalizationController.SmartCardServiceNoRun : "";
            _logger.Debug($"Finished Services test with: HasIssues equal to [{HasIssues}]");
        }
    }
}
