/*
 * Checks that the certificate in use can really decrypt. Random text is encrypted with the public
 * key of the Certificate handed in, the matching certificate is looked up in the current user's
 * personal store, and its private key must decrypt the text back. Certificate must be set before
 * RunTest, which Troubleshooter does from the RemsigTest result. Without an inserted card or a
 * certificate the test fails with a message instead of trying, and any exception during the round
 * trip becomes the ErrorMessage.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NLog;
using ChipCardApplication.Resources;
using System.Text;

namespace ChipCardApplication.Functionality.Troubleshooting.Tests
{
    internal class CertificateTest : ITest
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public string ResultMessage { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public bool HasIssues { get; set; }
        public X509Certificate2? Certificate { get; set; }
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
            _logger.Debug("Starting certificate test");
            // Cleared first so a message from an earlier run cannot make this run fail.
            ErrorMessage = "";
            if (!ReaderHelper.HasReaderCardInserted())
            {
                ErrorMessage = LocalizationController.NoCardCurrentlyInserted;
            }
            else if (Certificate != null)
            {
                // 245 ASCII characters become 245 UTF-8 bytes; PKCS#1 v1.5 padding allows the key
                // size in bytes minus 11, which is exactly 245 for a 2048-bit key, so a smaller
                // key makes Encrypt throw and the test fail.
                var dataToEncrypt = GenerateRandomAlphanumericString(245);
                byte[] dataToEncryptBytes = Encoding.UTF8.GetBytes(dataToEncrypt);
                try
                {
                    var encryptedData = EncryptWithCertificate(Certificate, dataToEncryptBytes);
                    var result = GetSmartCardCertificate(Certificate);
                    var decryptedData = DecryptWithCertificate(result, encryptedData);
                    // The decrypted text only has to contain the original, not equal it.
                    if (!Encoding.UTF8.GetString(decryptedData).Contains(dataToEncrypt))
                    {
                        ErrorMessage = LocalizationController.DecryptionFailed;
                    }
                }
                catch (Exception e)
                {
                    ErrorMessage = e.Message;
                }
            }
            else
            {
                ErrorMessage = LocalizationController.NoCertificateFound;
            }
            // Pass or fail depends only on whether some branch left an ErrorMessage.
            HasIssues = !string.IsNullOrEmpty(ErrorMessage);
            ResultMessage = "Certificate " + (HasIssues ? LocalizationController.TestFail : LocalizationController.TestSuccess);
            _logger.Debug($"Certificate test finished with the following ErrorMesage: [{ErrorMessage}], ResultMessage: [{ResultMessage}]");
        }

        private static X509Certificate2 GetSmartCardCertificate(X509Certificate2 certToFind)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // A store certificate matches when its issuer name contains the given issuer string
            // and its serial number is equal; the first match is used.
            var foundCert = store.Certificates.Cast<X509Certificate2>().Where(x => x.IssuerName.Name.Contains(certToFind.Issuer) && x.SerialNumber.Equals(certToFind.SerialNumber)).FirstOrDefault();
            if (foundCert == null)
            {
                _logger.Error("No certificate was found for the issuer name of  [" + certToFind.Issuer + "]");
                throw new Exception("No certificate holding the name [" + certToFind.Issuer + "] was found.");
            }
            return foundCert;
        }

        private static byte[] EncryptWithCertificate(X509Certificate2 cert, byte[] dataToEncrypt)
        {
            var publicKey = cert.GetRSAPublicKey();
            if (publicKey == null)
            {
                _logger.Error("Failed retrieving the public key from the certificate");
                throw new Exception("Failed retrieving the public key from the certificate");
            }
            // PKCS#1 v1.5 padding here must match the padding DecryptWithCertificate uses, or
            // decryption fails.
            return publicKey.Encrypt(dataToEncrypt, RSAEncryptionPadding.Pkcs1);
        }

        private static byte[] DecryptWithCertificate(X509Certificate2 cert, byte[] encryptedData)
        {
            var privateKey = cert.GetRSAPrivateKey();
            if (privateKey == null)
            {
                _logger.Error("Failed retrieving the public key from the certificate");
                throw new Exception("Failed to retrieve the private key from the certificate");
            }
            return privateKey.Decrypt(encryptedData, RSAEncryptionPadding.Pkcs1);
        }

        private static string GenerateRandomAlphanumericString(int length = 10)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // Characters are drawn from 26 uppercase letters and 10 digits, so the generated text
            // is pure ASCII.
            var random = new Random();

            return new string(Enumerable.Repeat(chars, length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
