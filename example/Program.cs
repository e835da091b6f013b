// Both sides of the channel live in this one process because Mono keeps named memory-mapped
// files inside one process; on Windows the application and its utility program are two processes.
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
            var utility = new ProcessCommunicationManager();
            application.Initialize("application", new ProcessCommunicationManager.Settings { inputMappedFileName = "example_to_application", outputMappedFileName = "example_to_utility" }, (manager, message) => ProcessCommunicationManager.MessageProcessResult.returnCallbackNow, new NullLogger(), false);
            utility.Initialize("utility", new ProcessCommunicationManager.Settings { inputMappedFileName = "example_to_utility", outputMappedFileName = "example_to_application" }, AnswerInUpperCase, new NullLogger(), false);
            application.StartRunning();
            utility.StartRunning();

            // One reply is expected per argument plus one for the ping. With two arguments the
            // count starts at 3, and the loop below ends when it reaches 0.
            int repliesLeft = args.Length + 1;
            foreach (var text in args)
            {
                application.SendMessage<string, string>(1, text, reply => { Console.WriteLine(text + " -> " + reply); --repliesLeft; });
            }
            // Id -1 is a ping, which the utility echoes back without calling AnswerInUpperCase.
            application.SendMessage<string, string>(-1, "ping", reply => { Console.WriteLine("ping -> " + reply); --repliesLeft; });

            // At most 500 ticks about 10 ms apart, so the program gives up after roughly five
            // seconds. Reply callbacks run inside application.Tick.
            for (int tick = 0; tick < 500 && repliesLeft > 0; ++tick)
            {
                application.Tick();
                utility.Tick();
                Thread.Sleep(10);
            }

            application.StopRunning();
            utility.StopRunning();
        }

        static ProcessCommunicationManager.MessageProcessResult AnswerInUpperCase(ProcessCommunicationManager manager, MessageToClient message)
        {
            // The data is JSON, so it is decoded, upper-cased and encoded again. For example
            // "\"abc\"" becomes "\"ABC\"". Returning returnCallbackNow sends the changed message
            // back as the reply.
            message.data = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<string>(message.data).ToUpper());
            return ProcessCommunicationManager.MessageProcessResult.returnCallbackNow;
        }
    }
}
