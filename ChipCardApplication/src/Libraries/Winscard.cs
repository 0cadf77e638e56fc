/*
 * Declares the PC/SC smart-card calls from winscard.dll, with enums that mirror their numeric
 * constants. A caller establishes a context, lists readers into a byte buffer, connects to a named
 * reader to get a card handle and the negotiated protocol, reads attributes through that handle,
 * and disconnects with a disposition. Each call returns a uint status in which zero means success.
 */
using System;
using System.Runtime.InteropServices;

namespace ChipCardApplication.Libraries
{
    public class Winscard
    {
        // ---- constants and enums

        public enum Scope : uint
        {
            SCARD_SCOPE_USER = 0,
            SCARD_SCOPE_TERMINAL = 1,
            SCARD_SCOPE_SYSTEM = 2
        }

        public enum Share : uint
        {
            SCARD_SHARE_EXCLUSIVE = 1,
            SCARD_SHARE_SHARED = 2,
            SCARD_SHARE_DIRECT = 3
        }

        public enum Disposition : uint
        {
            SCARD_LEAVE_CARD = 0,
            SCARD_RESET_CARD = 1,
            SCARD_UNPOWER_CARD = 2,
            SCARD_EJECT_CARD = 3
        }

        public enum Protocol : uint
        {
            SCARD_PROTOCOL_UNDEFINED = 0,
            SCARD_PROTOCOL_T0 = 1,
            SCARD_PROTOCOL_T1 = 2,
            /// <summary>
            /// Combines T0 (1) and T1 (2) into 3, so the card may negotiate either protocol.
            /// </summary>
            SCARD_PROTOCOL_T0orT1 = SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1,
            SCARD_PROTOCOL_RAW = 65536,
        }

        [DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
        public static extern uint SCardConnect(IntPtr context, string reader, Share ShareMode,
            Protocol PreferredProtocols, out IntPtr cardHandle, out Protocol ActiveProtocol);

        [DllImport("winscard.dll")]
        public static extern uint SCardDisconnect(IntPtr hCard, Disposition Disposition);

        [DllImport("winscard.dll")]
        public static extern uint SCardGetAttrib(IntPtr hCard, uint AttrId, byte[] Attrib, ref int AttribLen);

        /// <summary>
        /// Names come back as ANSI strings separated by nulls and ending in a double null; a null
        /// mszReaders buffer makes the call report the needed length.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        public static extern uint SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll")]
        public static extern uint SCardEstablishContext(Scope Scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

        [DllImport("winscard.dll")]
        public static extern uint SCardIsValidContext(IntPtr context);
    }
}
