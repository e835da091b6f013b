// Both sides of the channel live in this one process because Mono keeps named memory-mapped
// files inside one process; on Windows the application and its utility program are two processes.
// The utility side runs in an AppDomain of its own, which keeps its own static mutexes as a process
// would: with one set for both sides, a side could read a slot while the other is writing it.
using Newtonsoft.Json;
using ProcessCommunication;
using System;
using System.Threading;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            var application = new ProcessCommunicationManager();
            var utility = (UtilityProgram)AppDomain.CreateDomain("utility").CreateInstanceAndUnwrap(typeof(UtilityProgram).Assembly.FullName, typeof(UtilityProgram).FullName);
            application.Initialize("application", new ProcessCommunicationManager.Settings { inputMappedFileName = "example_to_application", outputMappedFileName = "example_to_utility" }, (manager, message) => ProcessCommunicationManager.MessageProcessResult.returnCallbackNow, new NullLogger(), false);
            utility.Initialize();
            application.StartRunning();
            utility.StartRunning();

            int repliesLeft = args.Length + 1;
            foreach (var text in args)
            {
                application.SendMessage<string, string>(1, text, reply => { Console.WriteLine(text + " -> " + reply); --repliesLeft; });
            }
            application.SendMessage<string, string>(-1, "ping", reply => { Console.WriteLine("ping -> " + reply); --repliesLeft; });

            for (int tick = 0; tick < 500 && repliesLeft > 0; ++tick)
            {
                application.Tick();
                utility.Tick();
                Thread.Sleep(10);
            }

            application.StopRunning();
            utility.StopRunning();
        }
    }

    /// <summary>
    /// The utility program's side, which answers each request with its text in upper case.
    /// </summary>
    class UtilityProgram : MarshalByRefObject
    {
        readonly ProcessCommunicationManager _manager = new ProcessCommunicationManager();

        public void Initialize()
        {
            _manager.Initialize("utility", new ProcessCommunicationManager.Settings { inputMappedFileName = "example_to_utility", outputMappedFileName = "example_to_application" }, AnswerInUpperCase, new NullLogger(), false);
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

        static ProcessCommunicationManager.MessageProcessResult AnswerInUpperCase(ProcessCommunicationManager manager, MessageToClient message)
        {
            message.data = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<string>(message.data).ToUpper());
            return ProcessCommunicationManager.MessageProcessResult.returnCallbackNow;
        }
    }
}
