/*
 * Checks the program's smaller commands and helpers, mostly by running the built program in its
 * own process through StandIns and comparing its console output. The areas covered are the command
 * list, the update command and version comparison, minidriver logging, and the log viewers. The
 * LoginResult DTO round trip and the virtual card log are also checked. Tests run one at a time,
 * as StandIns sets, because several of them share files, registry keys and services.
 */
using ChipCardApplication.Functionality;
using ChipCardApplication.Functionality.Authentication;
using ChipCardApplication.Functionality.Versioning;
using IdentityModel.OidcClient;
using Microsoft.Win32;
using Xunit;

namespace ChipCardApplication.Tests
{
	public class SmallJobsTests
	{
		[Fact]
		public void StartWithoutCommandListsTheCommands()
		{
			// An empty command leaves the program with no arguments, so it prints the command
			// list.
			Assert.StartsWith("Commands: login | troubleshoot | repair | update | mdlogging [on] | applog | mdlog", StandIns.Program(""));
		}

		[Fact]
		public void UpdateOpensTheDownloadPageForAHigherVersion()
		{
			// Relies on the served version being higher than the local version file as shipped.
			Assert.Equal("A newer version is available.\nBrowser opened " + AppSettings.RemSigDownloadUrl + "\n", StandIns.Program("update"));
		}

		[Fact]
		public void NewerVersionExistsOnlyForAHigherServerVersionAndALocalFile()
		{
			var served = Path.Combine(StandIns.State, "www/version.txt");
			var local = File.ReadAllText(AppSettings.VersionFilePath);
			var original = File.ReadAllText(served);
			try
			{
				Assert.True(VersioningCheck.NewerVersionExists());

				// Serving exactly the local version must not count as newer.
				File.WriteAllText(served, local);
				Assert.False(VersioningCheck.NewerVersionExists());

				// 1.10.0 against 1.9.0 must count as newer, so versions compare part by part as
				// numbers. Compared as strings, "1.10.0" would sort before "1.9.0".
				File.WriteAllText(served, "1.10.0");
				File.WriteAllText(AppSettings.VersionFilePath, "1.9.0");
				Assert.True(VersioningCheck.NewerVersionExists());

				// With no local version file, the check reports no newer version rather than
				// throwing.
				File.Delete(AppSettings.VersionFilePath);
				Assert.False(VersioningCheck.NewerVersionExists());
			}
			finally
			{
				// Both files are put back so that later tests see the shipped versions.
				File.WriteAllText(served, original);
				File.WriteAllText(AppSettings.VersionFilePath, local);
			}
		}

		[Fact]
		public void MdLoggingTurnsTheMinidriverLoggingOn()
		{
			// Removes MiniDriverDebug (false means no error if it is absent). The flush makes the
			// separately started program begin with logging off.
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OpenSC Project\OpenSC"))
			{
				key.DeleteValue("MiniDriverDebug", false);
				key.Flush();
			}

			Assert.Equal("Minidriver logging is off\n", StandIns.Program("mdlogging"));
			// "mdlogging on" turns logging on, and the plain "mdlogging" after it still reports
			// on, so the setting persists between runs.
			Assert.Equal("Minidriver logging is on\n", StandIns.Program("mdlogging on"));
			Assert.Equal("Minidriver logging is on\n", StandIns.Program("mdlogging"));
		}

		[Fact]
		public void LogCommandsShowTheLogsInNotepad()
		{
			// Running a command first makes sure the app log holds a "Started with" line for
			// applog to show.
			StandIns.Program("mdlogging");

			Assert.Contains("ChipCardApplication.Program Started with [mdlogging]", StandIns.Program("applog"));
			// The minidriver log file is expected not to exist here, so notepad's output reports
			// it as missing.
			Assert.Equal("notepad.exe: C:tmpmd.log is missing\n", StandIns.Program("mdlog"));
		}

		[Fact]
		public void LoginResultDtoCarriesTheFourFieldsBothWays()
		{
			var result = new LoginResult
			{
				AccessToken = "access",
				RefreshToken = "refresh",
				AccessTokenExpiration = new DateTime(2030, 1, 2),
				AuthenticationTime = new DateTime(2030, 1, 1),
			};

			// Converting to the DTO and back must keep all four fields.
			var copy = new LoginResultDTO(result).ConvertToLoginResult();

			Assert.Equal((result.AccessToken, result.RefreshToken, result.AccessTokenExpiration, result.AuthenticationTime),
				(copy.AccessToken, copy.RefreshToken, copy.AccessTokenExpiration, copy.AuthenticationTime));
		}

		[Fact]
		public void VirtualCardLogAppendsOnlyWhenEnabled()
		{
			// NameLog picks the file name, here test.log under C:\temp\RemSigVirtualCard.
			VirtualSmartCardPlugAndPlay.Logging.NameLog = "test";
			var file = @"C:\temp\RemSigVirtualCard\test.log";
			File.Delete(file);

			VirtualSmartCardPlugAndPlay.Logging.LogIsEnabled = false;
			// With logging disabled nothing is written, and the file is not even created.
			VirtualSmartCardPlugAndPlay.Logging.Log("hidden");
			Assert.False(File.Exists(file));

			VirtualSmartCardPlugAndPlay.Logging.LogIsEnabled = true;
			// A null value is written as "null", and the default separator is " = ". A third
			// argument replaces the separator, giving "port: 35963".
			VirtualSmartCardPlugAndPlay.Logging.Log("reader", null);
			VirtualSmartCardPlugAndPlay.Logging.Log("port", 35963, ": ");
			Assert.Equal(new[] { "reader = null", "port: 35963" }, File.ReadAllLines(file));
		}
	}
}
