/*
 * Binds the native remsig library used for remote signing. remsig_init_context writes a context
 * handle through its ref argument, and every other function takes that handle as its first
 * parameter. Signing and default-certificate lookup fill a RemsigData or RemsigCertificate passed
 * by ref. Each of those has its own free-content function taking the same context, while
 * remsig_free_context takes the handle alone.
 */
using System;
using System.Runtime.InteropServices;

namespace ChipCardApplication.Libraries
{
    public class RemSig
    {
        [DllImport("Resources/remsig.dll", SetLastError = true)]
        public static extern int remsig_sign(IntPtr context, string endpoint,
            string person_id, int cert_index, string seed,
            string password, string data, int data_len,
            ref RemsigData signature);

        [DllImport("Resources/remsig.dll", SetLastError = true)]
        public static extern void remsig_free_context(IntPtr context);

        [DllImport("Resources/remsig.dll", SetLastError = true)]
        public static extern void remsig_free_cert_content(IntPtr context,
            ref RemsigCertificate cert);

        [DllImport("Resources/remsig.dll", SetLastError = true)]
        public static extern int remsig_init_context(ref IntPtr context);

        [DllImport("Resources/remsig.dll", SetLastError = true)]
        public static extern int remsig_free_data_content(IntPtr context, ref RemsigData data);

        [DllImport("Resources/remsig.dll", SetLastError = true)]
        public static extern int remsig_get_default_certificate(IntPtr context, string endpoint,
            string person_id, string seed, ref RemsigCertificate cert);

        /// <summary>
        /// Holds a pointer to native bytes plus their count; ToString prints only the count, for
        /// example "(256)", never the bytes themselves.
        /// </summary>
        public struct RemsigData
        {
            public IntPtr data;
            public int length;

            public override string ToString()
            {
                return $"({length})";
            }
        }

        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
        public struct RemsigCertificate
        {
            /// <summary>
            /// Every field, including the length and flag, is declared pointer-sized, so each takes
            /// 8 bytes in a 64-bit process and 4 in a 32-bit one.
            /// </summary>
            public IntPtr value;
            public IntPtr len;
            public IntPtr index;
            public IntPtr disabled;
            public IntPtr id;
        }
    }
}
