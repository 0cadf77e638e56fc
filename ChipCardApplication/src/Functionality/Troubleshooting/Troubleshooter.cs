/*
 * Runs a default or supplied list of ITest checks in order, collects one numbered line per test
 * into ErrorMessage and ORs together their HasIssues flags, and can then run repairs on the tests
 * that reported issues. The RemsigTest's Certificate is captured after that test runs and handed
 * to any CertificateTest that follows it, so list order matters.
 */
using ChipCardApplication.Functionality.Troubleshooting.Tests;
using NLog;
using System.Security.Cryptography.X509Certificates;

namespace ChipCardApplication.Functionality.Troubleshooting
{
    public class Troubleshooter
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public bool HasIssues { get; private set; }
        public bool IsRunning = false;
        /// <summary>
        /// Ran and IsRunning are plain fields written by whichever thread runs RunTests, which lets
        /// callers poll the progress of RunTestsAsync.
        /// </summary>
        public bool Ran = false;
        public string ErrorMessage;
        private X509Certificate2 _certificate = null;
        public List<ITest> Tests;



        public Troubleshooter(string username)
        {
            ResetIssues();
            Tests = new List<ITest>();
            Tests.Add(new RegistryTest(username));
            Tests.Add(new MiniDriverTest());
            Tests.Add(new RemsigTest());
            Tests.Add(new ConnectionTest());
            Tests.Add(new ServicesTest());
            Tests.Add(new VCRTest());
            Tests.Add(new CertificateTest());
            Ran = false;
            ErrorMessage = string.Empty;
        }

        public Troubleshooter(List<ITest> tests)
        {
            ResetIssues();
            Tests = tests;
            Ran = false;
            ErrorMessage = string.Empty;
        }

        private void ResetIssues()
        {
            HasIssues = false;
            ErrorMessage = "";
        }

        // Functions
        public void RunTests()
        {
            _logger.Debug("Starting RunTests");
            IsRunning = true;
            ResetIssues();
            int issueCounter = 1;
            foreach (var test in Tests)
            {
                // _certificate is set only after a RemsigTest has run, so a CertificateTest placed
                // before it gets null on the first run and the previous run's certificate
                // afterwards.
                if (test is CertificateTest)
                {
                    (test as CertificateTest).Certificate = _certificate;
                }
                test.RunTest();
                // Every test adds a line, passing or not, for example "1. Registry " followed by
                // the pass or fail text.
                ErrorMessage += issueCounter++ + ". " + test.ResultMessage + "\n";
                HasIssues = HasIssues || test.HasIssues;
                if (test is RemsigTest)
                {
                    _certificate = (test as RemsigTest).Certificate;
                }
            }
            IsRunning = false;
            Ran = true;
            _logger.Debug($"Tests finished with errorMessage:[{ErrorMessage}]");
        }

        public void RunTestsAsync()
        {
            Thread runTest = new Thread(new ThreadStart(RunTests));
            // A background thread does not keep the process alive if the application exits
            // mid-run.
            runTest.IsBackground = true;
            runTest.Start();
        }

        public void RunRepairs()
        {
            _logger.Debug("Starting Repairs");
            foreach (var test in Tests)
            {
                if (test.HasIssues)
                {
                    test.RunRepairs();
                }
            }
            _logger.Debug("Finished Repairs");
        }
    }
}
