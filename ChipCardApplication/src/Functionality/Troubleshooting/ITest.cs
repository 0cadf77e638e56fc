/*
 * Contract for a troubleshooting check that can detect and repair issues.
 */
namespace ChipCardApplication.Functionality.Troubleshooting
{
	public interface ITest
	{
		bool HasIssues { get; }

		void RunTest();
		void RunRepairs();

		string ResultMessage { get; }
		string ErrorMessage { get; }
	}
}
