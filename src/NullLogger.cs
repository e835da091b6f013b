/*
 * Logger that discards every message, for when no log output is wanted.
 */
namespace ProcessCommunication
{
    public class NullLogger : ILogger
    {
        public void Log(string message)
        {
        }

        public void LogError(string message)
        {
        }

        public void LogWarning(string message)
        {
        }
    }
}
