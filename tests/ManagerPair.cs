/*
 * Shared helpers for the manager tests: a connected pair of managers with unique map names, a loop
 * that ticks both sides, a direct look at the utility's input slot, and console capture. Tests
 * create a pair in a using block so that Dispose stops both sides. The assembly attribute runs
 * tests one at a time, so process-wide state such as Console.Out and environment variables is
 * never swapped by two tests at once.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProcessCommunication.Tests
{
    /// <summary>
    /// An application side and a utility side joined by swapped map names of their own, as one
    /// process holds both here; disposing stops both so the test host can end.
    /// </summary>
    class ManagerPair : IDisposable
    {
        public readonly ProcessCommunicationManager application = new ProcessCommunicationManager();
        public readonly ProcessCommunicationManager utility = new ProcessCommunicationManager();
        public readonly ProcessCommunicationManager.Settings applicationSettings;
        /// <summary>
        /// A fresh GUID makes every pair's map names unique. This is the utility's input, and the
        /// application's input is the same name plus "_back".
        /// </summary>
        public readonly string toUtility = "test_" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// configureApplication edits the settings before Initialize, which lets a test turn on
        /// target-process restarting. With startUtility false the utility never reads, so a written
        /// message stays in its slot.
        /// </summary>
        public ManagerPair(Func<ProcessCommunicationManager, MessageToClient, ProcessCommunicationManager.MessageProcessResult> utilityHandler, Action<ProcessCommunicationManager.Settings> configureApplication = null, bool startUtility = true)
        {
            var toApplication = toUtility + "_back";
            applicationSettings = new ProcessCommunicationManager.Settings { inputMappedFileName = toApplication, outputMappedFileName = toUtility };
            configureApplication?.Invoke(applicationSettings);
            // The application logs to the console so that tests capturing the console can search
            // its messages. The utility stays silent.
            application.Initialize("application", applicationSettings, (manager, message) => ProcessCommunicationManager.MessageProcessResult.returnCallbackNow, new ConsoleLogger(), false);
            utility.Initialize("utility", new ProcessCommunicationManager.Settings { inputMappedFileName = toUtility, outputMappedFileName = toApplication }, utilityHandler, new NullLogger(), false);
            application.StartRunning();
            if (startUtility)
            {
                utility.StartRunning();
            }
        }

        /// <summary>
        /// Ticks both sides, about 10 ms apart, until the condition holds or the ticks run out.
        /// </summary>
        public bool TickUntil(Func<bool> condition, int ticks = 500)
        {
            // The condition is checked after both sides tick, so callbacks run in that tick are
            // seen without an extra sleep. The default of 500 ticks gives up after about five
            // seconds.
            for (int i = 0; i < ticks; ++i)
            {
                application.Tick();
                utility.Tick();
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(10);
            }
            return false;
        }

        public bool UtilitySlotHasData()
        {
            // The helper opens the utility's input map by name and views it from offset zero.
            // DoesStreamContainData then tells whether a written message still sits there unread.
            using (var map = MemoryMappedFile.OpenExisting(toUtility))
            using (var view = map.CreateViewStream())
            {
                return new StreamString(view).DoesStreamContainData();
            }
        }

        public static string CaptureConsole(Action write)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                write();
            }
            finally
            {
                // Restoring the writer in finally keeps a failing assert inside write from leaving
                // the console redirected for later tests.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public void Dispose()
        {
            application.StopRunning();
            utility.StopRunning();
        }
    }
}
