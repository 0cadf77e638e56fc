/*
 * Checks that the RemSig values exist in the registry and can write them back. RunTest resets the
 * issue flags, fills them and ErrorMessage from lookups through RegistryUtil, and sets HasIssues
 * from the flags. RunRepairs relies on those flags, so it only acts after a run that found
 * something. A repair does not re-run the check, so HasIssues stays set until RunTest is called
 * again.
 */
using ChipCardApplication.Functionality.Util;
using ChipCardApplication.Resources;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using NLog;

namespace ChipCardApplication.Functionality.Troubleshooting.Tests
{
    /// <summary>
    /// One flag per missing registry item; the constructor sets all four to the same value.
    /// </summary>
    internal struct RegistryIssues
    {
        public bool remSigMissing;
        public bool secretTokenMissing;
        public bool identifierMissing;
        public bool endpointMissing;
        public RegistryIssues(bool initialValue)
        {
            this.remSigMissing = initialValue;
            this.secretTokenMissing = initialValue;
            this.identifierMissing = initialValue;
            this.endpointMissing = initialValue;
        }
    }
    internal class RegistryTest : ITest
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public string ResultMessage { get; private set; }
        public string ErrorMessage { get; private set; }
        public bool HasIssues { get; private set; }
        /// <summary>
        /// Rebuilt on every RunTest, so flags from an earlier run never carry over.
        /// </summary>
        RegistryIssues _registryIssues;
        public RegistryTest(string username)
        {
            _registryIssues = new RegistryIssues(false);
            _username = username;
            ResultMessage = string.Empty;
            ErrorMessage = string.Empty;
        }

        public override string ToString()
        {
            return ResultMessage;
        }
        private string _username;
        public void RunRepairs()
        {
            if (HasIssues)
            {
                _logger.Debug("Repairing registry issues");
                using RegistryKey remSigKey = Registry.CurrentUser.CreateSubKey("Software\\RemSig");
                // A missing SecretToken reports only remSigMissing, so the identifier is looked up.
                if (_registryIssues.identifierMissing || _registryIssues.remSigMissing && !RegistryUtil.ExistsRemSigRegistryValue("PersonIdentifier"))
                {
                    // InputBox returns an empty string when the dialog is cancelled, and that
                    // empty value is then written as the identifier.
                    string id = Interaction.InputBox("Insert your identifier", "RemSig");
                    remSigKey.SetValue("PersonIdentifier", id);
                    _username = id;
                }
                // Endpoint and token are written on every repair, overwriting any existing values
                // with those from AppSettings.
                remSigKey.SetValue("RemSigEndpoint", AppSettings.RemSigEndpoint);
                remSigKey.SetValue("SecretToken", AppSettings.RemSigSecretToken);
                _logger.Debug("Finished fixing registry issues");
            }
        }

        public void RunTest()
        {
            _logger.Debug("Running registry test");
            _registryIssues = new RegistryIssues(false);
            CredentialsRegistryTest();
            // Any one of the four flags is enough to fail the test.
            HasIssues = _registryIssues.endpointMissing || _registryIssues.identifierMissing || _registryIssues.remSigMissing || _registryIssues.secretTokenMissing;
            ResultMessage = HasIssues ? "Registry " + LocalizationController.TestFail : "Registry " + LocalizationController.TestSuccess;
            _logger.Debug($"Finished registry test with: EndpointMissing [{_registryIssues.endpointMissing}]" +
                $"\nIdentifierMissing [{_registryIssues.identifierMissing}]" +
                $"\nRemsigMissing [{_registryIssues.remSigMissing}]" +
                $"\nSecretTokenMissing [{_registryIssues.secretTokenMissing}]"
                );
        }

        private void CredentialsRegistryTest()
        {
            _logger.Debug("Running CredentialsRegistry test");
            ErrorMessage = "";
            // The other values are examined only when SecretToken exists; without it only
            // remSigMissing is set, and ErrorMessage holds the single RemsigMissing text.
            if (RegistryUtil.ExistsRemSigRegistryValue("SecretToken"))
            {
                if (!RegistryUtil.ExistsRemSigRegistryValue("SecretToken"))
                {
                    ErrorMessage += LocalizationController.SecretTokenMissing + "\n";
                    _registryIssues.secretTokenMissing = true;
                }
                // Each missing value appends its own message, so two missing values give two
                // entries in ErrorMessage.
                if (!RegistryUtil.ExistsRemSigRegistryValue("PersonIdentifier"))
                {
                    ErrorMessage += LocalizationController.IdentifierMissing + "\n";
                    _registryIssues.identifierMissing = true;
                }
                if (!RegistryUtil.ExistsRemSigRegistryValue("RemSigEndpoint"))
                {
                    ErrorMessage += LocalizationController.EndpointMissing;
                    _registryIssues.endpointMissing = true;
                }
            }
            else
            {
                ErrorMessage = LocalizationController.RemsigMissing;
                _registryIssues.remSigMissing = true;
            }
        }
    }
}
