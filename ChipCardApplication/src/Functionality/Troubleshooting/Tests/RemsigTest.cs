/*
 * Asks the native RemSig library for the user's default certificate, using the endpoint,
 * identifier and token stored in the registry. RunTest reads the three settings and calls
 * TestRemsig, which wraps the init, fetch and free sequence of native calls. RunTest then maps the
 * returned RemsigTestResults to HasIssues and a localized ErrorMessage. On success the managed
 * copy of the certificate is exposed through Certificate, and RunRepairs only logs.
 */
using ChipCardApplication.Functionality.Util;
using ChipCardApplication.Libraries;
using ChipCardApplication.Resources;
using NLog;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ChipCardApplication.Functionality.Troubleshooting.Tests
{
    /// <summary>
    /// Result of one TestRemsig call. Certificate is set only together with
    /// RemsigTestResult.Success and stays null for InitFail and CertificateFail.
    /// </summary>
    public class RemsigTestResults
    {
        public X509Certificate2? Certificate;
        public RemsigTestResult Result;
        public RemsigTestResults()
        {
        }
    }
    internal class RemsigTest : ITest
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public string ResultMessage { get; private set; }
        public string ErrorMessage { get; private set; }
        public bool HasIssues { get; private set; }

        public X509Certificate2? Certificate { get; private set; }
        public RemsigTest()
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

        /// <summary>
        /// Reads the stored settings and asks the native library for the default certificate; on
        /// success that certificate is kept for the later certificate test.
        /// </summary>
        public void RunTest()
        {
            _logger.Debug("Testing remsig api");
            ErrorMessage = "";
            // Cleared before the run so that a failure never leaves a certificate from an earlier
            // successful run visible to callers.
            Certificate = null;
            try
            {
                var endpoint = RegistryUtil.GetRemsigRegistryValue("RemSigEndpoint");
                var name = RegistryUtil.GetRemsigRegistryValue("PersonIdentifier");
                var seed = RegistryUtil.GetRemsigRegistryValue("SecretToken");
                var remsigTestResult = TestRemsig(endpoint, name, seed);
                HasIssues = remsigTestResult.Result != RemsigTestResult.Success;
                if (HasIssues)
                {
                    // Only InitFail gets its own message; every other non-success result, here
                    // CertificateFail, is reported as a certificate failure.
                    if (remsigTestResult.Result == RemsigTestResult.InitFail)
                    {
                        ErrorMessage = LocalizationController.RemsigInitFail;
                    }
                    else
                    {
                        ErrorMessage = LocalizationController.RemsigCertFail;
                    }
                }
                else
                {
                    Certificate = remsigTestResult.Certificate;
                }
            }
            catch (Exception e)
            {
                // Exceptions from reading the settings or from the native calls end up here, and
                // the raw exception message is shown instead of a localized text.
                ErrorMessage = e.Message;
                HasIssues = true;
                _logger.Error(e.Message);
            }
            ResultMessage = HasIssues ? "RemSig API " + LocalizationController.TestFail : "RemSig API " + LocalizationController.TestSuccess;
            _logger.Debug($"Testing remsig api finished with: HasIssues equal to [{HasIssues}]");
        }

        /// <summary>
        /// The context is freed on every path once it is initialized, the certificate once it is
        /// fetched.
        /// </summary>
        private RemsigTestResults TestRemsig(string endpoint, string name, string seed)
        {
            IntPtr context = new IntPtr();
            RemSig.RemsigCertificate cert = new RemSig.RemsigCertificate();
            // The native calls report success as zero and failure as any other value. When init
            // fails there is no context to free, so the method returns at once.
            if (RemSig.remsig_init_context(ref context) != 0)
            {
                _logger.Error("Failed to initialize remsig context for endpoint:" + endpoint + " name:" + name);
                return new RemsigTestResults { Result = RemsigTestResult.InitFail };
            }
            if (RemSig.remsig_get_default_certificate(context, endpoint, name, seed, ref cert) != 0)
            {
                _logger.Error("Failed to get default certificate for endpoint:" + endpoint + " name:" + name);
                RemSig.remsig_free_context(context);
                return new RemsigTestResults { Result = RemsigTestResult.CertificateFail };
            }

            // The certificate bytes are copied into managed memory before the native buffer is
            // freed.
            X509Certificate2 certificate;
            try
            {
                certificate = ExtractCertificate(cert);
            }
            finally
            {
                // If ExtractCertificate throws, for example on bytes that are not a valid
                // certificate, the native buffers are still freed and the exception reaches the
                // catch in RunTest.
                RemSig.remsig_free_cert_content(context, ref cert);
                RemSig.remsig_free_context(context);
            }

            return new RemsigTestResults { Result = RemsigTestResult.Success, Certificate = certificate };
        }

        private X509Certificate2 ExtractCertificate(RemSig.RemsigCertificate cert)
        {
            // cert.len bytes are copied from the native pointer, so len must match the allocated
            // buffer.
            byte[] bytes = new byte[(int)cert.len];
            Marshal.Copy(cert.value, bytes, 0, bytes.Length);
            return new X509Certificate2(bytes);
        }
    }
}
