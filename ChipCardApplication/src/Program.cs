/*
 * Runs a console front end chosen by the first command-line argument: signing in, running the
 * troubleshooting checks with or without repairs, checking for a newer version, and turning on or
 * opening logs. Each run logs its arguments first, handles one command and exits. A missing or
 * unknown command prints the command list. Troubleshooting results go through PrintResults, which
 * reads a Troubleshooter after its tests have run.
 */
using ChipCardApplication.Functionality;
using ChipCardApplication.Functionality.Authentication;
using ChipCardApplication.Functionality.Troubleshooting;
using ChipCardApplication.Functionality.Versioning;
using ChipCardApplication.Resources;
using NLog;

namespace ChipCardApplication
{
    internal static class Program
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private const string _commands = "Commands: login | troubleshoot | repair | update | mdlogging [on] | applog | mdlog";

        [STAThread]
        private static void Main(string[] args)
        {
            // Logs the whole command line. The log-display test looks for this "Started with
            // [...]" line, so its wording matters.
            _logger.Info($"Started with [{string.Join(" ", args)}]");
            // FirstOrDefault gives null when there are no arguments, and null falls to the default
            // case.
            switch (args.FirstOrDefault())
            {
                case "login":
                    var oidcHandler = new OidcHandler();
                    // Blocks on Login's task through Result. On success it prints the signed-in
                    // email, otherwise the handler's error message.
                    Console.WriteLine(oidcHandler.Login().Result ? oidcHandler.Email : oidcHandler.ErrorMessage);
                    // The token is refreshed in the background until Enter is pressed.
                    Console.ReadLine();
                    break;
                case "troubleshoot":
                    var troubleshooter = new Troubleshooter(Environment.UserName);
                    troubleshooter.RunTestsAsync();
                    Console.WriteLine(LocalizationController.TestsRunning);
                    // RunTestsAsync above is not awaited, so this polls every 100 ms. The loop
                    // ends only once the run has started (Ran true) and finished (IsRunning
                    // false). A check made before the run begins therefore does not end the wait.
                    while (troubleshooter.IsRunning || !troubleshooter.Ran)
                    {
                        Thread.Sleep(100);
                    }
                    PrintResults(troubleshooter);
                    break;
                case "repair":
                    var repairer = new Troubleshooter(Environment.UserName);
                    // Tests run both before and after the repairs. PrintResults reports the second
                    // run, so the output shows the state after repairing.
                    repairer.RunTests();
                    repairer.RunRepairs();
                    repairer.RunTests();
                    PrintResults(repairer);
                    break;
                case "update":
                    if (VersioningCheck.NewerVersionExists())
                    {
                        Console.WriteLine("A newer version is available.");
                        // OpenDownloadPage has an event handler's signature, so it is called here
                        // with no sender and empty event arguments.
                        VersioningCheck.OpenDownloadPage(null, EventArgs.Empty);
                    }
                    else
                    {
                        Console.WriteLine("The program is up to date.");
                    }
                    break;
                case "mdlogging":
                    // Only a second argument of exactly "on" turns logging on. Without it, the
                    // command just reports the current state.
                    if (args.Skip(1).FirstOrDefault() == "on")
                    {
                        Logging.TurnOnMdLogging();
                    }
                    Console.WriteLine("Minidriver logging is " + (Logging.IsMdLoggingOn() ? "on" : "off"));
                    break;
                case "applog":
                    Logging.OpenAppLog();
                    break;
                case "mdlog":
                    Logging.OpenMdLog();
                    break;
                default:
                    Console.WriteLine(_commands);
                    break;
            }
        }

        /// <summary>
        /// Writes the troubleshooter's own error message without a newline, then each failing
        /// test's message, then one summary line chosen by HasIssues.
        /// </summary>
        private static void PrintResults(Troubleshooter troubleshooter)
        {
            Console.Write(troubleshooter.ErrorMessage);
            foreach (var test in troubleshooter.Tests.Where(x => x.HasIssues))
            {
                Console.WriteLine(test.ErrorMessage);
            }
            Console.WriteLine(troubleshooter.HasIssues ? LocalizationController.FoundIssues : LocalizationController.NoIssuesFound);
        }
    }
}
