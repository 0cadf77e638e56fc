/*
 * Result codes for the remote-signing test; zero means success.
 */
namespace ChipCardApplication.Functionality.Troubleshooting.Tests
{
    public enum RemsigTestResult
	{
		Success = 0,
		InitFail,
		CertificateFail,
		FreeFail,
		SignFail
	}
}
