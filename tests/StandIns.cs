using System.Diagnostics;
using ChipCardApplication.Functionality;
using ChipCardApplication.Functionality.Util;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChipCardApplication.Tests
{
	/// <summary>
	/// Drives the stand-ins through stubs/run, and the program as its start runs it.
	/// </summary>
	internal static class StandIns
	{
		public const string Person = "person1";

		public static string Root => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

		public static string State => Path.Combine(Root, "stubs/.state");

		public static string Run(string file, string arguments, string workingDirectory = null, IDictionary<string, string> environment = null)
		{
			var info = new ProcessStartInfo(file, arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardInput = true,
				WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
			};
			foreach (var variable in environment ?? new Dictionary<string, string>())
			{
				info.EnvironmentVariables[variable.Key] = variable.Value;
			}
			using var process = Process.Start(info);
			process.StandardInput.Close();
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}

		/// <summary>
		/// ChipCardApplication.exe COMMAND in the program's folder, as the README's start command runs it.
		/// </summary>
		public static string Program(string command)
		{
			return Run("mono", "ChipCardApplication.exe " + command, Path.Combine(Root, "ChipCardApplication/bin/Debug/net48"));
		}

		public static void Start(string piece, IDictionary<string, string> environment = null)
		{
			Run("bash", $"{Root}/stubs/run start {piece}", environment: environment);
		}

		public static void Stop(string piece)
		{
			Run("bash", $"{Root}/stubs/run stop {piece}");
		}

		/// <summary>
		/// Runs the action with one piece taken away, and puts it back after.
		/// </summary>
		public static void Without(string piece, Action action)
		{
			Stop(piece);
			try
			{
				action();
			}
			finally
			{
				Start(piece);
			}
		}

		/// <summary>
		/// The settings that a repair and the identifier leave, and the minidriver's logging on.
		/// </summary>
		public static void Configure(string person = Person)
		{
			RegistryUtil.SetRemsigRegistryValue("RemSigEndpoint", AppSettings.RemSigEndpoint);
			RegistryUtil.SetRemsigRegistryValue("SecretToken", AppSettings.RemSigSecretToken);
			RegistryUtil.SetRemsigRegistryValue("PersonIdentifier", person);
			Logging.TurnOnMdLogging();
			Flush(Registry.CurrentUser, @"Software\RemSig");
			Flush(Registry.LocalMachine, @"SOFTWARE\OpenSC Project\OpenSC");
		}

		/// <summary>
		/// Mono's registry writes a key to disk a while after a change: this writes it now, so the
		/// program started next reads it.
		/// </summary>
		public static void Flush(RegistryKey root, string path)
		{
			using var key = root.OpenSubKey(path);
			key?.Flush();
		}
	}
}
