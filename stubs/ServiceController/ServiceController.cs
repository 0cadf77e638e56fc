// Stand-in for the Windows service manager's ServiceController (Mono's throws NotImplementedException
// on Linux), under an assembly name of its own: the "Smart Card" service runs while Debian's pcscd
// answers, that is while a PC/SC context can be established through libpcsclite.so.1.
using System.Runtime.InteropServices;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		Running = 4,
	}

	public class ServiceController : IDisposable
	{
		private const string SmartCardService = "Smart Card";

		public ServiceController(string name)
		{
			if (name != SmartCardService) throw new InvalidOperationException($"Service {name} was not found on computer '.'.");
		}

		public ServiceControllerStatus Status
		{
			get
			{
				if (SCardEstablishContext((IntPtr)2, IntPtr.Zero, IntPtr.Zero, out IntPtr context) != IntPtr.Zero) return ServiceControllerStatus.Stopped;
				SCardReleaseContext(context);
				return ServiceControllerStatus.Running;
			}
		}

		public void Dispose()
		{
		}

		[DllImport("libpcsclite.so.1")]
		private static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

		[DllImport("libpcsclite.so.1")]
		private static extern IntPtr SCardReleaseContext(IntPtr context);
	}
}
