using ChipCardApplication.Resources;
using NLog;

namespace ChipCardApplication.Functionality.Troubleshooting.Tests
{
    internal partial class MiniDriverTest : ITest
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
