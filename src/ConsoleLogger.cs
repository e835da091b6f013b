/*
 * Writes each log line to standard output, with "error: " or "warning: " in front for those levels
 * and plain messages unchanged.
 */
using System;

namespace ProcessCommunication
{
    public class ConsoleLogger : ILogger
    {
        public void Log(string message)
        {
            Console.WriteLine(message);
        }

        public void LogError(string message)
        {
            Console.WriteLine("error: " + message);
        }

        public void LogWarning(string message)
        {
            Console.WriteLine("warning: " + message);
        }
    }
}
