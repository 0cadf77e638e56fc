/*
 * Finds a known PC/SC reader and queries it, either for two port numbers read from reader
 * attributes or for whether a card is inserted. Each public method opens its own system-scope
 * context, lists the attached readers and keeps only those that pass the name-prefix check in
 * IsReaderKnown. Failures are logged and turned into null or false instead of being thrown, except
 * that HasReaderCardInserted lets exceptions other than PCSCException through.
 */
using NLog;
using PCSC;
using System;
using System.Linq;

namespace ChipCardApplication.Functionality
{
    /// <summary>
    /// Plain holder for the two port numbers decoded from the reader attributes.
    /// </summary>
    public class ConnectionInfo
    {
        public int ReaderPort;
        public int ReaderEventPort;
        public ConnectionInfo(int readerPort, int eventPort)
        {
            this.ReaderPort = readerPort;
            this.ReaderEventPort = eventPort;
        }
    }
    public class ReaderHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly IContextFactory _contextFactory = ContextFactory.Instance;
        private const nint _portAttribute = 0x7A00C;
        private const nint _eventPortAttribute = 0x7A00D;
        /**
         * Retrieves the reader's port information via PCSC attributes.
         * Only works if any reader is connected to system
         */
        public static ConnectionInfo? GetConnectionParameters()
        {
            try
            {
                // Establish a context to the PC/SC resource manager.
                // Used to get all readers, so is required
                using var context = _contextFactory.Establish(SCardScope.System);
                // Retrieve the list of PC/SC reader's that are attached to the system.
                var readers = context.GetReaders();

                // Show available readers.
                var debugMessage = "Found the following readers:[";
                readers.ToList().ForEach(x => debugMessage += x + ",");
                debugMessage += "]";
                _logger.Debug(debugMessage);

                // The first known reader that yields both attributes wins, and later readers are
                // not queried.
                foreach (var reader in readers)
                {
                    // A failure on one reader is logged and the loop moves on, so one faulty
                    // reader does not hide a working one.
                    try
                    { // Connect to all of the available readers.
                      // Connect to a reader 
                        using var scardReader = context.ConnectReader(readerName: reader, shareMode: SCardShareMode.Direct, protocol: SCardProtocol.Unset);
                        // Direct share mode on the line above lets the reader be addressed even
                        // when no card is present.
                        var result = scardReader.GetAttrib((nint)SCardAttribute.VendorName);
                        if (!IsReaderKnown(reader)) continue;

                        result = scardReader.GetAttrib(_portAttribute);
                        // Each attribute must be exactly four bytes; anything else skips this
                        // reader.
                        if (result is null || result.Length != 4) continue;
                        // The bytes are combined little-endian: for example 0x50, 0xC3, 0x00, 0x00
                        // gives 80 + 195 × 256 = 50000.
                        int port = result[0] + (result[1] << 8) + (result[2] << 16) + (result[3] << 24);
                        result = scardReader.GetAttrib(_eventPortAttribute);
                        if (result is null || result.Length != 4) continue;
                        int eventPort = result[0] + (result[1] << 8) + (result[2] << 16) + (result[3] << 24);
                        return new ConnectionInfo(port, eventPort);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Getting connection parameters of reader [{reader}] failed with error [{ex.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when establishing the context or listing readers fails, for example with
                // no PC/SC service running; the method then returns null.
                _logger.Error("Failed to establish context [" + e.Message + "]");
            }
            return null;
        }
        /// <summary>
        /// Returns true as soon as a known reader accepts a shared connection, which needs a card
        /// in the reader; without a card Connect returns an error code rather than throwing, and
        /// the loop tries the next reader.
        /// </summary>
        public static bool HasReaderCardInserted()
        {
            _logger.Debug("Starting HasReaderCardInserted");
            try
            {
                using var context = _contextFactory.Establish(SCardScope.System);
                // Retrieve the list of PC/SC reader's that are attached to the system.
                var readers = context.GetReaders();
                foreach (var reader in readers)
                {

                    if (IsReaderKnown(reader))
                    {
                        using (SCardReader cardReader = new SCardReader(context))
                        {
                            if (cardReader.Connect(reader, SCardShareMode.Shared, SCardProtocol.Any) == SCardError.Success)
                            {
                                _logger.Debug("Card inserted in reader: " + reader);
                                return true;
                            }
                            else
                            {
                                _logger.Debug("No card in reader: " + reader);
                            }

                        }
                    }
                }
            }
            catch (PCSCException e)
            {
                // Without the PC/SC service no card can be seen.
                _logger.Error("Failed to establish context [" + e.Message + "]");
            }
            return false;
        }

        private static Boolean IsReaderKnown(string readerName)
        {
            // Case-sensitive prefix match against three fixed names; every other reader is ignored
            // by both public methods.
            return readerName.StartsWith("Virtual Smart Card") || readerName.StartsWith("Ralbelix University") || readerName.StartsWith("RemSig");
        }
    }
}
