/*
 * Behaviour tests of ProcessCommunicationManager, each driven through a ManagerPair in one
 * process. They cover routing replies to the right callback on the sender's tick, the three
 * handler results, ping and negative ids, mutex guarding of a slot, restarting a closed target
 * process, and carrying unanswered and queued requests across a restart. Handlers get the request
 * as a MessageToClient whose data is JSON. A reply is the same message with its data replaced.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Result = ProcessCommunication.ProcessCommunicationManager.MessageProcessResult;

namespace ProcessCommunication.Tests
{
    public class ProcessCommunicationManagerTests
    {
        /// <summary>
        /// This handler answers with the length of the JSON string. For example, data "\"abcde\""
        /// becomes "5", which the sender's int callback reads as 5.
        /// </summary>
        static Result ReplyWithLength(ProcessCommunicationManager manager, MessageToClient message)
        {
            message.data = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<string>(message.data).Length);
            return Result.returnCallbackNow;
        }

        [Fact]
        public void EachRequestGetsItsOwnReplyOnTheSendersTick()
        {
            var replies = new Dictionary<string, int>();
            var testThread = Thread.CurrentThread;
            using (var pair = new ManagerPair(ReplyWithLength))
            {
                foreach (var text in new[] { "ab", "abcde" })
                {
                    // The callback asserts it runs on the test thread, showing that replies are
                    // delivered inside application.Tick. Keying by text shows each request got its
                    // own length back.
                    pair.application.SendMessage<string, int>(1, text, length => { Assert.Same(testThread, Thread.CurrentThread); replies.Add(text, length); });
                }

                Assert.True(pair.TickUntil(() => replies.Count == 2));
                Assert.Equal(2, replies["ab"]);
                Assert.Equal(5, replies["abcde"]);
            }
        }

        [Fact]
        public void EachSideGuardsItsSlotWithTheMutexOfItsOwnMapName()
        {
            // The utility side, initialized after the application, uses other map names.
            using (var pair = new ManagerPair(ReplyWithLength, null, false))
            using (var slotMutex = Mutex.OpenExisting(pair.toUtility + "_mutex"))
            {
                // While the test holds the slot's mutex the application cannot write, so for 30
                // ticks (about 0.3 s) the slot stays empty. Once the mutex is released, the
                // pending write goes through.
                slotMutex.WaitOne();
                pair.application.SendMessage<string, int>(1, "guarded");
                Assert.False(pair.TickUntil(pair.UtilitySlotHasData, 30));
                slotMutex.ReleaseMutex();
                Assert.True(pair.TickUntil(pair.UtilitySlotHasData));
            }
        }

        [Fact]
        public void RequestWithoutCallbackIsHandledAndNotAnswered()
        {
            var handled = new List<MessageToClient>();
            var output = ManagerPair.CaptureConsole(() =>
            {
                string pingReply = null;
                using (var pair = new ManagerPair((manager, message) => { handled.Add(message); return ReplyWithLength(manager, message); }))
                {
                    // Sent without a callback, so the handler sees an empty guid, as checked
                    // below.
                    pair.application.SendMessage<string, int>(1, "abc");
                    Assert.True(pair.TickUntil(() => handled.Count == 1));
                    // Waiting for the ping reply gives any stray reply to the first request time
                    // to arrive before the log is searched.
                    pair.application.SendMessage<string, string>(-1, "ping", reply => pingReply = reply);
                    Assert.True(pair.TickUntil(() => pingReply != null));
                }
            });
            Assert.Equal(Guid.Empty, handled[0].guid);
            // The application logs this text when a reply arrives that no callback waits for. Its
            // absence shows the first request got no reply.
            Assert.DoesNotContain("received callback we're not waiting for", output);
        }

        [Fact]
        public void ReplyLaterWaitsForAddCallbackToTheSendingQueue()
        {
            MessageToClient kept = null;
            var replies = new List<int>();
            using (var pair = new ManagerPair((manager, message) => { kept = message; return Result.returnCallbackLaterAndDontAutoProcess; }))
            {
                pair.application.SendMessage<string, int>(1, "abc", replies.Add);
                Assert.True(pair.TickUntil(() => kept != null));
                // returnCallbackLaterAndDontAutoProcess holds the reply back, so none arrives
                // during 30 ticks.
                Assert.False(pair.TickUntil(() => replies.Count > 0, 30));

                // "7" is the JSON for 7. Queuing the kept message sends it as the reply.
                kept.data = "7";
                pair.utility.AddCallbackToTheSendingQueue(kept);
                Assert.True(pair.TickUntil(() => replies.Count > 0));
                // The extra ticks show the reply comes only once.
                pair.TickUntil(() => replies.Count > 1, 30);
                Assert.Equal(new[] { 7 }, replies);
            }
        }

        [Fact]
        public void KeepAutoProcessingHandsTheRequestAgainUntilAnswered()
        {
            int calls = 0;
            var replies = new List<int>();
            // The first two calls return returnCallbackLaterAndKeepAutoProcessing, so the request
            // is handed over again. The third call answers with 4, the length of "abcd".
            using (var pair = new ManagerPair((manager, message) => ++calls < 3 ? Result.returnCallbackLaterAndKeepAutoProcessing : ReplyWithLength(manager, message)))
            {
                pair.application.SendMessage<string, int>(1, "abcd", replies.Add);
                Assert.True(pair.TickUntil(() => replies.Count > 0));
                pair.TickUntil(() => replies.Count > 1, 30);
                Assert.Equal(new[] { 4 }, replies);
                Assert.Equal(3, calls);
            }
        }

        [Fact]
        public void PingIsEchoedWithoutTheHandlerAndOtherNegativeIdsAreDropped()
        {
            int calls = 0;
            string pingReply = null, droppedReply = null;
            using (var pair = new ManagerPair((manager, message) => { ++calls; return Result.returnCallbackNow; }))
            {
                // Id -2 is dropped, so its callback never runs. Id -1 comes back unchanged as
                // "ping", and the handler is called for neither.
                pair.application.SendMessage<string, string>(-2, "dropped", reply => droppedReply = reply);
                pair.application.SendMessage<string, string>(-1, "ping", reply => pingReply = reply);
                Assert.True(pair.TickUntil(() => pingReply != null));
                Assert.Equal("ping", pingReply);
                Assert.Null(droppedReply);
                Assert.Equal(0, calls);
            }
        }

        [Fact]
        public void ClosedUtilityIsRestartedAndUnansweredRequestResent()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var utilityProgram = Path.Combine(folder, "utility.sh");
            var startedFile = Path.Combine(folder, "started");
            // The stand-in records that it started and runs until the test removes its folder.
            File.WriteAllText(utilityProgram, "#!/bin/sh\ncd '" + folder + "'\ntouch started\nwhile [ -e started ]; do sleep 0.1; done\n");
            // The shell script must be executable for the manager to start it.
            Process.Start("chmod", "+x " + utilityProgram).WaitForExit();

            int calls = 0;
            var replies = new List<int>();
            Action<ProcessCommunicationManager.Settings> reopen = settings =>
            {
                settings.reopenTargetProcessIfClosed = true;
                // A unique target name matches no running process, so the manager treats the
                // utility as closed and starts targetProcessPath.
                settings.targetProcessName = "utility_" + Guid.NewGuid().ToString("N");
                settings.targetProcessPath = utilityProgram;
                settings.delayBetweenRestartAttempt = 300;
            };
            try
            {
                // The first call leaves the request unanswered. After the restart the request is
                // resent, and the second call answers with 3, the length of "abc", exactly once.
                using (var pair = new ManagerPair((manager, message) => ++calls == 1 ? Result.returnCallbackLaterAndDontAutoProcess : ReplyWithLength(manager, message), reopen))
                {
                    pair.application.SendMessage<string, int>(1, "abc", replies.Add);
                    Assert.True(pair.TickUntil(() => calls == 1));
                    Assert.True(pair.TickUntil(() => File.Exists(startedFile)));
                    Assert.True(pair.TickUntil(() => replies.Count > 0));
                    pair.TickUntil(() => replies.Count > 1, 30);
                    Assert.Equal(new[] { 3 }, replies);
                }
            }
            finally
            {
                // Deleting the folder removes "started", which ends the script's wait loop.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RunningUtilityIsNotRestarted()
        {
            Action<ProcessCommunicationManager.Settings> reopen = settings =>
            {
                settings.reopenTargetProcessIfClosed = true;
                // The test process's own name always matches a running process, so no restart
                // happens. Launching the nonexistent path would fail, yet the ping is still
                // answered.
                settings.targetProcessName = Process.GetCurrentProcess().ProcessName;
                settings.targetProcessPath = "/nonexistent/utility";
                settings.delayBetweenRestartAttempt = 0;
            };
            string pingReply = null;
            using (var pair = new ManagerPair(ReplyWithLength, reopen))
            {
                pair.application.SendMessage<string, string>(-1, "ping", reply => pingReply = reply);
                Assert.True(pair.TickUntil(() => pingReply != null));
            }
        }

        [Fact]
        public void RestartDataPutsUnansweredBeforeQueuedAndIsSentFirst()
        {
            var handledIds = new List<int>();
            using (var pair = new ManagerPair((manager, message) => { handledIds.Add(message.messageId); return Result.returnCallbackLaterAndDontAutoProcess; }))
            {
                pair.application.SendMessage<string, int>(1, "unanswered", reply => { });
                Assert.True(pair.TickUntil(() => handledIds.Count == 1));
                // The sleep gives the stopped threads time to end, so the next request stays
                // queued instead of being written.
                pair.application.StopRunning();
                Thread.Sleep(100);
                pair.application.SendMessage<string, int>(2, "queued", reply => { });

                var restartData = pair.application.StopAndGetRestartData(true);
                // The unanswered request comes first, then the queued one.
                Assert.Equal(new[] { 1, 2 }, restartData.Select(message => message.messageId));

                pair.application.Initialize("application", pair.applicationSettings, (manager, message) => Result.returnCallbackNow, new NullLogger(), false, restartData);
                // Sent before StartRunning, so it queues behind the restart data.
                pair.application.SendMessage<string, int>(3, "afterwards");
                pair.application.StartRunning();
                Assert.True(pair.TickUntil(() => handledIds.Count == 4));
                // Id 1 appears twice: once for the original send and once for the resend from the
                // restart data. Ids 2 and 3 follow in order.
                Assert.Equal(new[] { 1, 1, 2, 3 }, handledIds);
            }
        }

        [Fact]
        public void RestartStopsTheOldThreadsSoARequestWaitingForTheSlotIsSentOnce()
        {
            var handled = new List<string>();
            // The utility starts stopped, so the first request fills the slot and the second waits
            // for it.
            using (var pair = new ManagerPair((manager, message) => { handled.Add(message.data); return ReplyWithLength(manager, message); }, null, false))
            {
                pair.application.SendMessage<string, int>(1, "in the slot", reply => { });
                Assert.True(pair.TickUntil(pair.UtilitySlotHasData));
                pair.application.SendMessage<string, int>(1, "waiting", reply => { });
                Thread.Sleep(100);

                pair.application.RestartAndResendMessages();
                pair.utility.StartRunning();
                pair.TickUntil(() => false, 50);
                // Data is JSON, hence the quotes. One "waiting" shows the old writer thread ended
                // and only the resend reached the slot.
                Assert.Single(handled, "\"waiting\"");
            }
        }

        [Fact]
        public void ClearInputOutputMappedFilesEmptiesAWaitingMessage()
        {
            using (var pair = new ManagerPair(ReplyWithLength, null, false))
            {
                pair.application.SendMessage<string, int>(1, "waiting");
                Assert.True(pair.TickUntil(pair.UtilitySlotHasData));
                // Clearing runs while the utility is still stopped, so only the clear can empty
                // the slot.
                pair.application.ClearInputOutputMappedFiles();
                Assert.False(pair.UtilitySlotHasData());
            }
        }

        [Fact]
        public void StoppedSideTakesInNoMoreMessages()
        {
            using (var pair = new ManagerPair(ReplyWithLength))
            {
                // After StopRunning the utility no longer reads, so the written message stays in
                // its slot for the next 30 ticks.
                pair.utility.StopRunning();
                Thread.Sleep(100);
                pair.application.SendMessage<string, int>(1, "after stop");
                Assert.True(pair.TickUntil(pair.UtilitySlotHasData));
                Assert.False(pair.TickUntil(() => !pair.UtilitySlotHasData(), 30));
            }
        }
    }
}
