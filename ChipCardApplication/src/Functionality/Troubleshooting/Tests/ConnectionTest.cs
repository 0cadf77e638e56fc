/*
 * Checks that the RemSig service answers its health endpoint over HTTP. RunTest builds a GET to
 * the configured endpoint plus the health path and waits for the response. It then sets HasIssues,
 * ErrorMessage and ResultMessage from the status code or from any exception. ToString returns the
 * result text, and RunRepairs only logs.
 */
using NLog;
using ChipCardApplication.Resources;
using System.Net;

namespace ChipCardApplication.Functionality.Troubleshooting.Tests
{
    internal class ConnectionTest : ITest
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Joined as plain text to AppSettings.RemSigEndpoint before the Uri is built, so the two
        /// must form a valid absolute URI. An invalid one throws in the Uri constructor and is
        /// reported through the catch.
        /// </summary>
        private const string _remSigApi = "/actuator/health";
        public string ResultMessage { get; private set; } = string.Empty;
        public string ErrorMessage { get; private set; } = string.Empty;
        public bool HasIssues { get; private set; }

        public override string ToString()
        {
            return ResultMessage;
        }
        public void RunRepairs()
        {
            _logger.Debug("Repairs for this issue are not available");
        }

        /// <summary>
        /// Passes only on exactly 200 from the health endpoint; any other status or a transport
        /// exception is a failure.
        /// </summary>
        public void RunTest()
        {
            _logger.Debug("Running Connection test");
            HttpClient client = new HttpClient();
            try
            {
                var request = new HttpRequestMessage()
                {
                    RequestUri = new Uri(AppSettings.RemSigEndpoint + _remSigApi),
                    Method = HttpMethod.Get,
                };
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                // Result blocks until the response arrives. A transport failure surfaces as an
                // AggregateException, and its message becomes ErrorMessage in the catch.
                var response = client.SendAsync(request).Result;

                HasIssues = response.StatusCode != HttpStatusCode.OK;
                ErrorMessage = HasIssues ? LocalizationController.RemsigInacessible : "";
                ResultMessage = HasIssues ? "Connection " + LocalizationController.TestFail : "Connection " + LocalizationController.TestSuccess;
            }
            catch (Exception ex)
            {
                ResultMessage = "Connection " + LocalizationController.TestFail;
                ErrorMessage = ex.Message;
                HasIssues = true;
            }
            _logger.Debug($"Finished connection test with: HasIssues equal to [{HasIssues}]");
        }
    }
}
