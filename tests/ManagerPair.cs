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
        // The utility sides live in an AppDomain of their own, which keeps its own static mutexes as
        // a process would: with one set for both sides, a side could read a slot while the other
        // is writing it.
        static readonly AppDomain utilityDomain = AppDomain.CreateDomain("utility", null, AppDomain.CurrentDomain.SetupInformation);

        public readonly ProcessCommunicationManager application = new ProcessCommunicationManager();
        public readonly UtilitySide utility = (UtilitySide)utilityDomain.CreateInstanceAndUnwrap(typeof(UtilitySide).Assembly.FullName, typeof(UtilitySide).FullName);
        public readonly ProcessCommunicationManager.Settings applicationSettings;
        public readonly string toUtility = "test_" + Guid.NewGuid().ToString("N");

        public ManagerPair(Func<MessageToClient, ProcessCommunicationManager.MessageProcessResult> utilityHandler, Action<ProcessCommunicationManager.Settings> configureApplication = null, bool startUtility = true)
        {
            var toApplication = toUtility + "_back";
            applicationSettings = new ProcessCommunicationManager.Settings { inputMappedFileName = toApplication, outputMappedFileName = toUtility };
            configureApplication?.Invoke(applicationSettings);
            application.Initialize("application", applicationSettings, (manager, message) => ProcessCommunicationManager.MessageProcessResult.returnCallbackNow, new ConsoleLogger(), false);
            utility.Initialize(new ProcessCommunicationManager.Settings { inputMappedFileName = toUtility, outputMappedFileName = toApplication }, new Handler(utilityHandler));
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

    /// <summary>
    /// The utility side's manager, made in the utility AppDomain.
    /// </summary>
    class UtilitySide : MarshalByRefObject
    {
        readonly ProcessCommunicationManager _manager = new ProcessCommunicationManager();

        public void Initialize(ProcessCommunicationManager.Settings settings, Handler handler)
        {
            _manager.Initialize("utility", settings, (manager, message) =>
            {
                string data;
                var result = handler.Handle(message, out data);
                message.data = data;
                return result;
            }, new NullLogger(), false);
        }

        public void StartRunning()
        {
            _manager.StartRunning();
        }

        public void Tick()
        {
            _manager.Tick();
        }

        public void StopRunning()
        {
            _manager.StopRunning();
        }

        public void AddCallbackToTheSendingQueue(MessageToClient message)
        {
            _manager.AddCallbackToTheSendingQueue(message);
        }
    }

    /// <summary>
    /// Runs a test's handler in the test's AppDomain on a copy of the message, and hands back the
    /// data it set.
    /// </summary>
    class Handler : MarshalByRefObject
    {
        readonly Func<MessageToClient, ProcessCommunicationManager.MessageProcessResult> _handle;

        public Handler(Func<MessageToClient, ProcessCommunicationManager.MessageProcessResult> handle)
        {
            _handle = handle;
        }

        public ProcessCommunicationManager.MessageProcessResult Handle(MessageToClient message, out string data)
        {
            var result = _handle(message);
            data = message.data;
            return result;
        }
    }
}
