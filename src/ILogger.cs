/*
 * Logging contract with plain, warning and error levels, each taking one string.
 */
namespace ProcessCommunication
{
    public interface ILogger
    {
        void Log(string message);
        void LogWarning(string message);
        void LogError(string message);
    }

}
