// Stand-in for the NuGet package PCSC (not served here): only the types and members that ReaderHelper
// calls, over Debian's libpcsclite.so.1 and its pcscd. On 64-bit Linux pcsc-lite's DWORD and LONG are
// pointer-sized, so they are passed as IntPtr.
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
	public enum SCardScope
	{
		System = 2,
	}

	public enum SCardShareMode
	{
		Shared = 2,
		Direct = 3,
	}

	public enum SCardProtocol
	{
		Unset = 0,
		T0 = 1,
		T1 = 2,
		Any = T0 | T1,
	}

	public enum SCardAttribute
	{
		VendorName = 0x10100,
	}

	/// <summary>
	/// Success, or the pcsc-lite error code as it is.
	/// </summary>
	public enum SCardError
	{
		Success = 0,
		NoReadersAvailable = unchecked((int)0x8010002E),
	}

	public class PCSCException : Exception
	{
		public PCSCException(SCardError error) : base($"PC/SC error 0x{(int)error:X8}")
		{
		}
	}

	internal static class Native
	{
		private const string Lib = "libpcsclite.so.1";

		[DllImport(Lib)]
		public static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

		[DllImport(Lib)]
		public static extern IntPtr SCardReleaseContext(IntPtr context);

		[DllImport(Lib)]
		public static extern IntPtr SCardListReaders(IntPtr context, byte[] groups, byte[] readers, ref IntPtr readersLength);

		[DllImport(Lib)]
		public static extern IntPtr SCardConnect(IntPtr context, string reader, IntPtr shareMode, IntPtr protocols, out IntPtr card, out IntPtr activeProtocol);

		[DllImport(Lib)]
		public static extern IntPtr SCardDisconnect(IntPtr card, IntPtr disposition);

		[DllImport(Lib)]
		public static extern IntPtr SCardGetAttrib(IntPtr card, IntPtr attributeId, byte[] attribute, ref IntPtr attributeLength);

		public static SCardError Check(IntPtr rc)
		{
			return (SCardError)unchecked((int)rc.ToInt64());
		}

		public static void ThrowIfError(IntPtr rc)
		{
			if (Check(rc) != SCardError.Success) throw new PCSCException(Check(rc));
		}
	}

	public interface IContextFactory
	{
		SCardContext Establish(SCardScope scope);
	}

	public class ContextFactory : IContextFactory
	{
		public static IContextFactory Instance { get; } = new ContextFactory();

		public SCardContext Establish(SCardScope scope)
		{
			Native.ThrowIfError(Native.SCardEstablishContext((IntPtr)scope, IntPtr.Zero, IntPtr.Zero, out IntPtr handle));
			return new SCardContext(handle);
		}
	}

	public class SCardContext : IDisposable
	{
		internal SCardContext(IntPtr handle)
		{
			Handle = handle;
		}

		internal IntPtr Handle { get; }

		/// <summary>
		/// The names of the attached readers; none when pcscd has no reader.
		/// </summary>
		public string[] GetReaders()
		{
			var length = IntPtr.Zero;
			var rc = Native.SCardListReaders(Handle, null, null, ref length);
			if (Native.Check(rc) == SCardError.NoReadersAvailable) return new string[0];
			Native.ThrowIfError(rc);
			var buffer = new byte[length.ToInt64()];
			Native.ThrowIfError(Native.SCardListReaders(Handle, null, buffer, ref length));
			return Encoding.ASCII.GetString(buffer).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public SCardReader ConnectReader(string readerName, SCardShareMode shareMode, SCardProtocol protocol)
		{
			var reader = new SCardReader(this);
			var rc = reader.Connect(readerName, shareMode, protocol);
			if (rc != SCardError.Success) throw new PCSCException(rc);
			return reader;
		}

		public void Dispose()
		{
			Native.SCardReleaseContext(Handle);
		}
	}

	public class SCardReader : IDisposable
	{
		private readonly SCardContext _context;
		private IntPtr _card;

		public SCardReader(SCardContext context)
		{
			_context = context;
		}

		public SCardError Connect(string name, SCardShareMode mode, SCardProtocol preferredProtocol)
		{
			// The protocol that pcscd picked is discarded here, whereas the library's SCardReader
			// keeps it in ActiveProtocol.
			return Native.Check(Native.SCardConnect(_context.Handle, name, (IntPtr)mode, (IntPtr)preferredProtocol, out _card, out _));
		}

		public byte[] GetAttrib(IntPtr attributeId)
		{
			var buffer = new byte[264];
			var length = (IntPtr)buffer.Length;
			Native.ThrowIfError(Native.SCardGetAttrib(_card, attributeId, buffer, ref length));
			return buffer.Take(length.ToInt32()).ToArray();
		}

		public void Dispose()
		{
			if (_card != IntPtr.Zero) Native.SCardDisconnect(_card, IntPtr.Zero);
		}
	}
}
