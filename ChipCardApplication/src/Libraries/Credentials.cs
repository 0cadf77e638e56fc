/*
 * Declares the Windows Credential Manager calls in advapi32 with the types they marshal. A filled
 * CREDENTIAL goes by reference to CredWrite to store a secret. CredRead hands back an unmanaged
 * pointer that the caller converts to CREDENTIAL and later releases with CredFree.
 */
using System;
using System.Runtime.InteropServices;

namespace ChipCardApplication.Libraries
{
    public class Credentials
    {
        // ---- constants and enums

        public enum CredentialType : uint
        {
            /// <summary>
            /// These values go to the native API as they are, so they must match its credential
            /// type constants.
            /// </summary>
            Generic = 1,
            DomainPassword = 2,
            DomainCertificate = 3,
        }

        public enum CredentialPersist : uint
        {
            /// <summary>
            /// Session keeps the credential only for the current logon session; the other two keep
            /// it across logons.
            /// </summary>
            Session = 1,
            LocalMachine = 2,
            Enterprise = 3,
        }

        /// <summary>
        /// Layout of the native CREDENTIALW; the blob is counted in bytes, not characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CREDENTIAL
        {
            public uint Flags;
            public CredentialType Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            /// <summary>
            /// A five-character UTF-16 secret gives 10 here, not 5.
            /// </summary>
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public CredentialPersist Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error explain a false return.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

        /// <summary>
        /// On success the buffer belongs to the caller until it is handed to CredFree.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credential);

        /// <summary>
        /// Call this once for each successful CredRead, after the data has been copied out.
        /// </summary>
        [DllImport("advapi32")]
        public static extern void CredFree(IntPtr buffer);
    }
}
