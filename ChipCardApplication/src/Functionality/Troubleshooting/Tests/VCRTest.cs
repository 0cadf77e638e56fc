/*
 * Passes when ReaderHelper can read both port attributes from a known reader and fails otherwise;
 * no repair is offered.
 */
using ChipCardApplication.Resources;
using NLog;

namespace ChipCardApplication.Functionality.Troubleshooting.Tests
{
    internal class VCRTest : ITest
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public string ResultMessage { get; private set; }
        public string ErrorMessage { get; private set; }
        public bool HasIssues { get; private set; }

        public VCRTest()
        {
            ResultMessage = string.Empty;
            ErrorMessage = string.Empty;
        }
        public override string ToString()
        {
            return ResultMessage;
        }
        public void RunRepairs()
        {
            _logger.Debug("Repairs for this issue are not available");
        }

        public void RunTest()
        {
            _logger.Debug("Running VCR test");
            var connectionInfo = ReaderHelper.GetConnectionParameters();
            // A null result covers every failure path of GetConnectionParameters, from no PC/SC
            // context to no known reader to malformed attributes, so the message cannot tell them
            // apart.
            HasIssues = connectionInfo == null;
            ErrorMessage = HasIssues ? LocalizationController.NoVCRFound : "";
            ResultMessage = HasIssues ? "Virtual card reader " + LocalizationController.TestFail : "Virtual card reader " + LocalizationController.TestSuccess;
            _logger.Debug($"Finished VCR test with: HasIssues equal to [{HasIssues}]");
        }
    }

}
