/*
 * Appends messages to a log file named after NameLog, doing nothing unless LogIsEnabled is set;
 * the value overload formats its text and passes it on.
 */
using System.IO;

namespace VirtualSmartCardPlugAndPlay
{
    class Logging
    {
        public static string NameLog = "";
        public static bool LogIsEnabled = false;

		public static void Log(string message, object obj, string marker = " = ")
		{
			// A null obj prints as null, so Log("count", 3) writes "count = 3".
			Log( message + marker + (obj == null ? "null" : obj.ToString() ));
		}

		public static void Log(string message)
        {
            if (!LogIsEnabled)
            {
                return;
            }

            if (!Directory.Exists(@"C:\temp\RemSigVirtualCard"))
            {
                Directory.CreateDirectory(@"C:\temp\RemSigVirtualCard\");
            }

            // Opening in append mode per call keeps earlier lines.
            using (StreamWriter w = new StreamWriter(@"C:\temp\RemSigVirtualCard\" + NameLog + ".log", true))
            {
                w.WriteLine(message);
            }
        }

	}
}
