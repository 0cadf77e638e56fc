/*
 * Checks the troubleshooting tests one by one and through the troubleshoot and repair commands,
 * against the PC/SC, card and HTTP services that StandIns starts and stops. Most tests call
 * StandIns.Configure first, so the registry and minidriver logging start in a passing state. Each
 * test then breaks one thing: a registry value, the driver entry, a service or the certificate.
 * Services are taken away with Without or restarted in finally, so later tests find them running.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using ChipCardApplication.Functionality;
using ChipCardApplication.Functionality.Troubleshooting;
using ChipCardApplication.Functionality.Troubleshooting.Tests;
using ChipCardApplication.Functionality.Util;
using ChipCardApplication.Resources;
using Microsoft.Win32;
using Xunit;

namespace ChipCardApplication.Tests
{
	public class TroubleshootingTests
	{
		[Fact]
		public void TroubleshootPrintsSevenPassingChecks()
		{
			// Configure leaves the settings every check needs, so all seven checks are expected to
			// pass.
			StandIns.Configure();

			var output = StandIns.Program("troubleshoot");

			// Counts lines such as "1. Registry Test successful". The single \d covers the numbers
			// 1 to 9.
			Assert.Equal(7, Regex.Matches(output, @"^\d\. .+ Test successful$", RegexOptions.Multiline).Count);
			Assert.EndsWith(LocalizationController.NoIssuesFound + "\n", output);
		}

		[Fact]
		public void RepairWritesTheSettingsAndAsksForTheIdentifier()
		{
			// Without the RemSig key, the registry check reports RemsigMissing, and that is the
			// state the repair must restore.
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\RemSig", false);
			var registryTest = new RegistryTest(Environment.UserName);
			registryTest.RunTest();
			Assert.Equal(LocalizationController.RemsigMissing, registryTest.ErrorMessage);

			// Started before repair so the script can answer the input box in which repair asks
			// for the identifier. The script prints "answered" once it has done so.
			var answer = Task.Run(() => StandIns.Run("bash", $"{StandIns.Root}/tests/answer-input-box {StandIns.Person}"));
			var output = StandIns.Program("repair");

			Assert.Equal("answered\n", answer.Result);
			// These lines come from the test run that repair makes after its repairs, so they show
			// the restored state.
			Assert.Contains("1. Registry Test successful", output);
			Assert.Contains("3. RemSig API Test successful", output);
		}

		[Fact]
		public void RegistryCheckNamesTheMissingIdentifier()
		{
			StandIns.Configure();
			// Only the identifier is removed and the other RemSig values stay, so the check names
			// just that one value.
			Registry.CurrentUser.OpenSubKey(@"Software\RemSig", true).DeleteValue("PersonIdentifier");
			var test = new RegistryTest(Environment.UserName);

			test.RunTest();

			Assert.True(test.HasIssues);
			Assert.Equal(LocalizationController.IdentifierMissing + "\n", test.ErrorMessage);
		}

		[Fact]
		public void MiniDriverCheckFailsWithoutItsEntryItsFileOrItsLogging()
		{
			StandIns.Configure();
			// The driver path is saved first so that finally can put it back even when an
			// assertion fails.
			var driverFile = (string)Registry.GetValue(AppSettings.MiniDriverRegistry, AppSettings.MiniDriverRegistryValue, null);
			var test = new MiniDriverTest();
			try
			{
				// An empty entry counts as no registry entry. A path to a file that is not there
				// counts as a load failure instead.
				Registry.SetValue(AppSettings.MiniDriverRegistry, AppSettings.MiniDriverRegistryValue, "");
				test.RunTest();
				Assert.Equal(LocalizationController.MinidriverNoRegistry, test.ErrorMessage);

				Registry.SetValue(AppSettings.MiniDriverRegistry, AppSettings.MiniDriverRegistryValue, driverFile + ".missing");
				test.RunTest();
				Assert.Equal(LocalizationController.MinidriverLoadFail, test.ErrorMessage);
			}
			finally
			{
				Registry.SetValue(AppSettings.MiniDriverRegistry, AppSettings.MiniDriverRegistryValue, driverFile);
				// Flush takes a root and a relative path, so the HKEY_LOCAL_MACHINE\ prefix is cut
				// off. For example, HKEY_LOCAL_MACHINE\SOFTWARE\A becomes SOFTWARE\A.
				StandIns.Flush(Registry.LocalMachine, AppSettings.MiniDriverRegistry.Substring("HKEY_LOCAL_MACHINE\\".Length));
			}

			// With the driver entry restored, removing MiniDriverDebug leaves logging off as the
			// only fault.
			Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OpenSC Project\OpenSC", true).DeleteValue("MiniDriverDebug");
			test.RunTest();
			Assert.Equal(LocalizationController.MinidriverLoggingOff, test.ErrorMessage);
			Assert.Equal("MiniDriver " + LocalizationController.TestFail, test.ResultMessage);

			// The same test object runs again and must now report no issues, so a rerun does not
			// keep the earlier failure.
			Logging.TurnOnMdLogging();
			test.RunTest();
			Assert.False(test.HasIssues);
		}

		[Fact]
		public void RemsigCheckFailsForAnIdentifierWithoutCertificate()
		{
			// "nobody" is an identifier for which no certificate is found, so RemsigTest fails and
			// leaves Certificate null.
			StandIns.Configure("nobody");
			var test = new RemsigTest();

			test.RunTest();

			Assert.True(test.HasIssues);
			Assert.Equal(LocalizationController.RemsigCertFail, test.ErrorMessage);
			Assert.Null(test.Certificate);
		}

		[Fact]
		public void ConnectionAndRemsigChecksFailWithTheServerStopped()
		{
			StandIns.Configure();
			var connection = new ConnectionTest();
			var remsig = new RemsigTest();

			// Both checks run while the HTTP server is stopped. Their results are read after
			// Without has started it again.
			StandIns.Without("http", () =>
			{
				connection.RunTest();
				remsig.RunTest();
			});

			Assert.Equal("Connection " + LocalizationController.TestFail, connection.ResultMessage);
			Assert.True(remsig.HasIssues);
		}

		[Fact]
		public void ReaderAndCertificateChecksFailWithoutReaderOrCard()
		{
			StandIns.Configure();
			var remsig = new RemsigTest();
			remsig.RunTest();
			var reader = new VCRTest();
			// The certificate check works on the certificate that the RemSig check fetched above.
			var certificate = new CertificateTest { Certificate = remsig.Certificate };

			// Without the card, the reader is still found, but the certificate check reports that
			// no card is inserted.
			StandIns.Without("card", () =>
			{
				reader.RunTest();
				certificate.RunTest();
			});
			Assert.False(reader.HasIssues);
			Assert.Equal(LocalizationController.NoCardCurrentlyInserted, certificate.ErrorMessage);

			// pcscd is stopped and the noreader piece runs in its place, so the reader check
			// reports NoVCRFound. finally brings pcscd back for later tests.
			StandIns.Stop("pcscd");
			StandIns.Start("noreader");
			try
			{
				reader.RunTest();
				certificate.RunTest();
			}
			finally
			{
				StandIns.Stop("noreader");
				StandIns.Start("pcscd");
			}
			Assert.Equal(LocalizationController.NoVCRFound, reader.ErrorMessage);
			Assert.Equal(LocalizationController.NoCardCurrentlyInserted, certificate.ErrorMessage);
		}

		[Fact]
		public void CertificateCheckFailsWithoutCertificateOrWithOneNotInTheStore()
		{
			// A test with no certificate set fails with NoCertificateFound.
			var test = new CertificateTest();
			test.RunTest();
			Assert.Equal(LocalizationController.NoCertificateFound, test.ErrorMessage);

			var file = Path.GetTempFileName();
			// Makes a self-signed DER certificate for CN=Stranger, valid for one day, with its key
			// discarded to /dev/null. Since it was just made, it is in no certificate store.
			StandIns.Run("bash", $"-c \"openssl req -x509 -newkey rsa:2048 -nodes -keyout /dev/null -outform der -out {file} -subj /CN=Stranger -days 1 2> /dev/null\"");
			test.Certificate = new X509Certificate2(file);
			test.RunTest();
			Assert.StartsWith("No certificate holding the name [CN=Stranger]", test.ErrorMessage);
		}

		[Fact]
		public void TroubleshootWithPcscdStoppedReportsTheServiceReaderAndCertificate()
		{
			StandIns.Configure();
			var output = "";

			// With pcscd stopped, the service check fails, and so do the reader and certificate
			// checks after it. SmartCardServiceNoRun follows right after the seventh line.
			StandIns.Without("pcscd", () => output = StandIns.Program("troubleshoot"));

			Assert.Contains("5. Smart Card service " + LocalizationController.TestFail + "\n6. Virtual card reader " + LocalizationController.TestFail
				+ "\n7. Certificate " + LocalizationController.TestFail + "\n" + LocalizationController.SmartCardServiceNoRun, output);
			Assert.EndsWith(LocalizationController.FoundIssues + "\n", output);
		}
	}
}
