/*
 * Saves and reads generic entries in the Windows credential store through the imported CredWrite,
 * CredRead and CredFree wrappers, with the password held as UTF-16 bytes. StoreCredential copies
 * the password into unmanaged memory, writes it with local-machine persistence, then zeroes and
 * frees that copy; GetCredential reads it back by target name.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using static ChipCardApplication.Libraries.Credentials;
using NLog;

class CredentialManager
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public static void StoreCredential(string targetName, string userName, string password)
    {
        _logger.Debug("Starting StoreCredential");
        CREDENTIAL credential = new CREDENTIAL
        {
            Type = CredentialType.Generic,
            TargetName = targetName,
            UserName = userName,
            CredentialBlob = Marshal.SecureStringToCoTaskMemUnicode(ConvertToSecureString(password)),
            CredentialBlobSize = (uint)(password.Length * 2),
            Persist = CredentialPersist.LocalMachine,
        };

        bool result = CredWrite(ref credential, 0);

        if (result)
        {
            _logger.Debug("Credential saved successfully!");
        }
        else
        {
            _logger.Error("Failed to save credential.");
        }

        // Runs whether or not the write succeeded, zeroing the unmanaged password copy before
        // freeing it.
        Marshal.ZeroFreeCoTaskMemUnicode(credential.CredentialBlob);
    }

    public static (string Username, string Password) GetCredential(string targetName)
    {
        _logger.Debug("Starting GetCredential");
        IntPtr credPtr;

        bool result = CredRead(targetName, CredentialType.Generic, 0, out credPtr);

        if (result)
        {
            CREDENTIAL credential = (CREDENTIAL)Marshal.PtrToStructure(credPtr, typeof(CREDENTIAL));

            string username = credential.UserName;
            // Halves the byte size to get the char count, so 10 bytes read back as 5 chars.
            string password = Marshal.PtrToStringUni(credential.CredentialBlob, (int)(credential.CredentialBlobSize / 2));

            _logger.Debug("Credential retrieved successfully!");
            // Frees CredRead's buffer only after its fields are copied into managed strings.
            CredFree(credPtr);

            return (username, password);
        }
        else
        {
            _logger.Error("Failed to retrieve credential.");
            throw new Exception("Credential not found.");
        }
    }

    private static SecureString ConvertToSecureString(string password)
    {
        SecureString securePassword = new SecureString();

        foreach (char c in password)
        {
            securePassword.AppendChar(c);
        }

        return securePassword;
    }
}
