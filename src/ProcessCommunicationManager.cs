/*
 * Exchanges JSON messages with another process through two named memory-mapped files, each holding
 * one length-prefixed message slot guarded by a named mutex. Initialize opens or creates the
 * mutexes and files. StartRunning launches an input thread, which polls and empties the input
 * slot, and an output thread, which writes the send queue into the output slot whenever that slot
 * is empty. Replies and incoming requests are handed to Tick, which the host calls repeatedly, so
 * answer callbacks and the message handler run on the caller's thread. Tick can also restart
 * everything and relaunch the target process when it has exited.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Text;
using System.Threading;

namespace ProcessCommunication
{
    public class ProcessCommunicationManager
    {
        /// <summary>
        /// The manager keeps a reference and reads these fields on each use; each mapped file name
        /// also names its mutex, with "_mutex" appended.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public string inputMappedFileName;
            public string outputMappedFileName;
            public bool reopenTargetProcessIfClosed;
            public string targetProcessName;
            public string targetProcessPath;
            public bool dontCreateWindowsUtilityProcess;
            public bool showWindowUtilityWindow;

            public bool resendOutputOnTargetOpen;

            /// <summary>
            /// Poll interval in milliseconds for both threads and for waiting on a full output
            /// slot.
            /// </summary>
            public int sleepTimePerFrame = 10;
            /// <summary>
            /// Minimum milliseconds between restart attempts made through Tick; 1000 allows at most
            /// one relaunch per second.
            /// </summary>
            public long delayBetweenRestartAttempt = 1000;
        }

        MemoryMappedFile _inputMappedFile;
        MemoryMappedFile _outputMappedFile;

        /// <summary>
        /// Handles to the named mutexes of this instance's own two mapped files.
        /// </summary>
        Mutex _inputMutex;
        Mutex _outputMutex;

        Settings _settings;

        //callbacks
        Dictionary<Guid, MessageToClient> _awaitingCallbacks = new Dictionary<Guid, MessageToClient>();
        /// <summary>
        /// Messages waiting for the output thread, in send order; every access that locks uses the
        /// queue itself as the lock.
        /// </summary>
        Queue<MessageToClient> _outputMessageQueue = new Queue<MessageToClient>();
        /// <summary>
        /// Incoming requests waiting for Tick to pass them to the message handler.
        /// </summary>
        Queue<MessageToClient> _outputCallbackmessagesQueue = new Queue<MessageToClient>();
        /// <summary>
        /// Scratch queue Tick uses to hold messages that are offered to the handler again on the
        /// next call.
        /// </summary>
        Queue<MessageToClient> _tempMessageQueue = new Queue<MessageToClient>();
        /// <summary>
        /// Guids collected during Tick's scan and removed afterwards, so the dictionary is not
        /// changed while being indexed.
        /// </summary>
        Queue<Guid> _guidsToRemove = new Queue<Guid>();

        Process _targetProcess;
        bool _isTargetProcessOpen = false;
        /// <summary>
        /// Last raw string read by the input thread and whether the last poll found one;
        /// Deinitialize resets the flag.
        /// </summary>
        string _receivedString;
        bool _didRecievenewMessage;
        /// <summary>
        /// Loop condition of both threads and of SendMessageToTarget; clearing it makes them finish
        /// their current pass and exit.
        /// </summary>
        bool _appRunning;

        /// <summary>
        /// Handler Tick runs for each incoming request; its result decides whether and when a reply
        /// is sent.
        /// </summary>
        private Func<ProcessCommunicationManager, MessageToClient, MessageProcessResult> _processMessageCallback;

        Thread _inputThread, _outputThread;

        string _name;

        /// <summary>
        /// Started at construction, so even the first restart check waits
        /// delayBetweenRestartAttempt; OpenTargetProcess restarts it.
        /// </summary>
        Stopwatch timeSinceLastRestartAttemptStopWatch = Stopwatch.StartNew();

        public ILogger logger { get; set; }
        private bool _debugMode;

        bool _isConnectedToTarget;

        /// <summary>
        /// returnCallbackNow replies at once when the message has a guid;
        /// returnCallbackLaterAndDontAutoProcess makes Tick send nothing and forget the message,
        /// though a reply can still be queued through AddCallbackToTheSendingQueue;
        /// returnCallbackLaterAndKeepAutoProcessing offers the message to the handler again on
        /// every later Tick.
        /// </summary>
        public enum MessageProcessResult
        {
            returnCallbackNow,
            returnCallbackLaterAndDontAutoProcess,
            returnCallbackLaterAndKeepAutoProcessing
        }

        /// <summary>
        /// Can be called again to reinitialize, as RestartAndResendMessages does. The caller's
        /// messagesToSend queue is drained into the send queue and ends empty.
        /// </summary>
        public void Initialize(string name, Settings settings, Func<ProcessCommunicationManager, MessageToClient, MessageProcessResult> processMessageCallback, ILogger logger, bool debugMode, Queue<MessageToClient> messagesToSend = null)
        {
            _name = name;
            _settings = settings;
            this.logger = logger;
            _processMessageCallback = processMessageCallback;
            _debugMode = debugMode;

            var inputMutexName = settings.inputMappedFileName + "_mutex";
            _inputMutex?.Dispose();
            // Opens the mutex if any process already created it under this name, otherwise creates
            // it without taking ownership, so both sides lock the same object per file.
            if (!Mutex.TryOpenExisting(inputMutexName, out _inputMutex))
            {
                _inputMutex = new Mutex(false, inputMutexName);
            }

            var outputMutexName = settings.outputMappedFileName + "_mutex";
            _outputMutex?.Dispose();
            if (!Mutex.TryOpenExisting(outputMutexName, out _outputMutex))
            {
                _outputMutex = new Mutex(false, outputMutexName);
            }

            // Only looks for an already running target when none is tracked; after a restart the
            // old exited Process stays and OpenTargetProcess replaces it.
            if (_settings.reopenTargetProcessIfClosed && _targetProcess == null)
            {
                _targetProcess = GetTargetProcess();
            }

            // Both sides map enough for the 2-byte length prefix plus the largest payload
            // WriteString allows.
            _inputMappedFile = MemoryMappedFile.CreateOrOpen(settings.inputMappedFileName, UInt16.MaxValue + 2);
            _outputMappedFile = MemoryMappedFile.CreateOrOpen(settings.outputMappedFileName, UInt16.MaxValue + 2);

            if (messagesToSend != null)
            {
                // Drained in order, so restart data keeps its awaiting-callbacks-first order.
                while (messagesToSend.Count > 0)
                {
                    var message = messagesToSend.Dequeue();
                    AddMessageToOutputQueue(message);
                }
            }
        }

        /// <summary>
        /// Finalization runs Deinitialize, which stops the loops and disposes the mapped files but
        /// not the mutexes.
        /// </summary>
        ~ProcessCommunicationManager()
        {
            Deinitialize();
        }

        /// <summary>
        /// Must follow Initialize, which sets up the mutexes and mapped files both threads use. The
        /// flag is set before the threads start so their loops run at once.
        /// </summary>
        public void StartRunning()
        {
            _appRunning = true;

            //input
            _inputThread = StartNamedThread(_name + "_input", ProcessInput);

            //output
            _outputThread = StartNamedThread(_name + "_output", ProcessOutput);
        }

        /// <summary>
        /// Only clears the flag; the threads exit after their current pass, while the mapped files,
        /// mutexes and queues stay as they are.
        /// </summary>
        public void StopRunning()
        {
            _appRunning = false;
        }

        /// <summary>
        /// Stops the loops and empties all pending work; the mutexes stay open and the threads are
        /// not joined here. Clearing _awaitingCallbacks matters on restart, because resent messages
        /// are added back by guid with Dictionary.Add, which throws on a duplicate key.
        /// </summary>
        public void Deinitialize()
        {
            _appRunning = false;

            _inputMappedFile?.Dispose();
            _outputMappedFile?.Dispose();

            _inputMappedFile = null;
            _outputMappedFile = null;

            _awaitingCallbacks.Clear();
            _outputMessageQueue.Clear();
            _outputCallbackmessagesQueue.Clear();
            _didRecievenewMessage = false;
        }

        /// <summary>
        /// Collects unanswered and unsent messages, stops and joins both threads, reinitializes
        /// with the same settings and handler, and queues those messages again before the threads
        /// restart.
        /// </summary>
        public void RestartAndResendMessages()
        {
            var messagesToSend = StopAndGetRestartData(true);
            Initialize(_name, _settings, _processMessageCallback, logger, _debugMode, messagesToSend);
            StartRunning();
        }

        /// <summary>
        /// Meant to be called repeatedly from one thread. It may first restart the link, and on
        /// such a tick nothing else runs; otherwise it runs answer callbacks whose reply has
        /// arrived, then feeds queued incoming requests to the handler.
        /// </summary>
        public void Tick()
        {
            var isReopeningProcess = ReopenTargetProcessAndWait();
            if (!isReopeningProcess)
            {
                //hacky logic to run callbacks on main thread
                _guidsToRemove.Clear();
                lock (_awaitingCallbacks)
                {
                    // Walks by index from the end. A callback runs once shouldWait is false, and
                    // its closure reads message.data, which the input thread has by then replaced
                    // with the reply data.
                    for (int i = _awaitingCallbacks.Count - 1; i >= 0; --i)
                    {
                        var awaitingCallbacksEntry = _awaitingCallbacks.ElementAt(i);
                        if (!awaitingCallbacksEntry.Value.shouldWait)
                        {
                            awaitingCallbacksEntry.Value.onAnswerCallback();
                            _guidsToRemove.Enqueue(awaitingCallbacksEntry.Value.guid);
                        }
                    }

                    // Removal happens after the scan so the indexes used by ElementAt stay valid.
                    while (_guidsToRemove.Count > 0)
                    {
                        _awaitingCallbacks.Remove(_guidsToRemove.Dequeue());
                    }
                }

                //process messages on main thread
                lock (_outputCallbackmessagesQueue)
                {
                    while (_outputCallbackmessagesQueue.Count > 0)
                    {
                        var messageToProcess = _outputCallbackmessagesQueue.Dequeue();
                        // The handler receives the message object itself, so whatever it changes,
                        // such as data, is what a returnCallbackNow reply carries.
                        var messageProcessResult = _processMessageCallback(this, messageToProcess);
                        switch (messageProcessResult)
                        {
                            case MessageProcessResult.returnCallbackNow:
                                // A message sent from SendMessage without a callback keeps
                                // Guid.Empty; such messages get no reply.
                                if (messageToProcess.guid != Guid.Empty)
                                    AddCallbackToTheSendingQueue(messageToProcess);
                                break;
                            case MessageProcessResult.returnCallbackLaterAndDontAutoProcess:

                                break;
                            case MessageProcessResult.returnCallbackLaterAndKeepAutoProcessing:
                                // Held aside and put back after the loop, so it is not handled
                                // twice in this call but is offered again on the next Tick.
                                _tempMessageQueue.Enqueue(messageToProcess);
                                break;
                        }
                    }

                    while (_tempMessageQueue.Count > 0)
                    {
                        lock (_outputCallbackmessagesQueue)
                        {
                            _outputCallbackmessagesQueue.Enqueue(_tempMessageQueue.Dequeue());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the message as a reply and queues it for sending; a receiving manager matches it
        /// by guid against its awaiting callbacks. It locks the send queue, so any thread may call
        /// it.
        /// </summary>
        public void AddCallbackToTheSendingQueue(MessageToClient outMessage)
        {
            outMessage.isCallback = true;
            lock (_outputMessageQueue)
            {
                _outputMessageQueue.Enqueue(outMessage);
            }
        }

        //monitors for input messages
        public void ProcessInput()
        {
            try
            {
                // Each pass of the outer loop waits for one message and then dispatches it.
                while (_appRunning)
                {
                    logger.Log(_name + ": Waiting for input");
                    while (_appRunning)
                    {
                        // The slot is read only while _inputMutex is held, so a writer cannot
                        // change it mid-read.
                        _inputMutex.WaitOne();
                        using (MemoryMappedViewStream inputMemoryMappedFileStream = _inputMappedFile.CreateViewStream())
                        {
                            inputMemoryMappedFileStream.Position = 0;

                            var stream = new StreamString(inputMemoryMappedFileStream);
                            // Also moves the stream back to position 0, where ReadString expects
                            // the length prefix.
                            _didRecievenewMessage = stream.DoesStreamContainData();
                            if (_didRecievenewMessage)
                            {
                                _receivedString = stream.ReadString();

                                // Zeroing the prefix marks the slot free, which the writing side
                                // waits for before it writes again.
                                stream.ClearStream();
                                _inputMutex.ReleaseMutex();

                                // Leaves the polling loop with the mutex already released,
                                // skipping the release and sleep below.
                                break;
                            }
                        }
                        _inputMutex.ReleaseMutex();

                        Thread.Sleep(_settings.sleepTimePerFrame);
                    }

                    if (_didRecievenewMessage)
                    {
                        var incomingMessage = JsonConvert.DeserializeObject<MessageToClient>(_receivedString);
                        // A reply fills in the waiting message with the same guid and flags it for
                        // Tick; a reply with no matching guid is only logged.
                        if (incomingMessage.isCallback)
                        {
                            lock (_awaitingCallbacks)
                            {
                                if (_awaitingCallbacks.ContainsKey(incomingMessage.guid))
                                {
                                    _awaitingCallbacks[incomingMessage.guid].shouldWait = false;
                                    _awaitingCallbacks[incomingMessage.guid].data = incomingMessage.data;
                                }
                                else
                                {
                                    logger.Log("received callback we're not waiting for");
                                }
                            }
                        }
                        else
                        {
                            // Flagged now so that a reply sent back from this object is recognised
                            // as one by the receiver.
                            incomingMessage.isCallback = true;

                            // Negative ids are handled here on the input thread: -1 is sent
                            // straight back with its data unchanged, and other negative ids are
                            // dropped.
                            if (incomingMessage.messageId < 0)
                            {
                                switch (incomingMessage.messageId)
                                {
                                    case -1:
                                        AddCallbackToTheSendingQueue(incomingMessage);
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                // Non-negative ids wait for Tick's handler.
                                lock (_outputCallbackmessagesQueue)
                                {
                                    _outputCallbackmessagesQueue.Enqueue(incomingMessage);
                                }
                            }
                        }
                    }

                    Thread.Sleep(_settings.sleepTimePerFrame);
                }
            }
            catch (Exception ex)
            {
                // Logs the line of the frame that threw, which GetFileLineNumber reports as 0 when
                // no debug symbols are present; the thread then ends.
                var st = new StackTrace(ex, true);
                var frame = st.GetFrame(0);
                var line = frame.GetFileLineNumber();
                logger.LogError($"{_name}_input: {ex.Message} | Line {line}");
            }
            finally
            {
                // Release is attempted in case the exception came while the mutex was held; the
                // exception thrown when it is not owned is ignored.
                try { _inputMutex.ReleaseMutex(); } catch { }
            }

            // Marks the thread as finished, so StopAndGetRestartData has nothing to join.
            _inputThread = null;
        }

        //processes output messages
        private void ProcessOutput()
        {
            try
            {
                while (_appRunning)
                {
                    bool hadMessage;
                    lock (_outputMessageQueue)
                    {
                        // Checked and dequeued under separate locks; the queue is not held while
                        // the message is written, which can block until the slot empties.
                        hadMessage = _outputMessageQueue.Count > 0;
                    }

                    if (hadMessage)
                    {
                        MessageToClient messageToClient;
                        lock (_outputMessageQueue)
                        {
                            messageToClient = _outputMessageQueue.Dequeue();
                        }

                        // A message with a callback is registered by guid before it is written, so
                        // a reply that arrives quickly already finds it. Dictionary.Add throws if
                        // the guid is already registered, which ends this thread through the catch
                        // below.
                        if (messageToClient.onAnswerCallback != null)
                        {
                            messageToClient.shouldWait = true;
                            lock (_awaitingCallbacks)
                            {
                                _awaitingCallbacks.Add(messageToClient.guid, messageToClient);
                            }
                        }

                        MessageClientThreadFunction(messageToClient);
                    }

                    // Sleeps every pass, so at most one message goes out per interval; with 10 ms
                    // that is at most about 100 per second.
                    Thread.Sleep(_settings.sleepTimePerFrame);
                }
            }
            catch (Exception ex)
            {
                var st = new StackTrace(ex, true);
                var frame = st.GetFrame(0);
                var line = frame.GetFileLineNumber();
                logger.LogError($"{_name}_output: {ex.Message} | Line {line}");
            }
            finally
            {
                try { _inputMutex.ReleaseMutex(); } catch { }
            }
            _outputThread = null;
        }

        /// <summary>
        /// Serializes messageData to JSON into data. With a callback, a new guid links request and
        /// reply, and the stored closure deserializes whatever message.data holds when it runs,
        /// which by then is the reply; without one, guid stays Guid.Empty. The message is only
        /// queued, and the output thread sends it.
        /// </summary>
        public void SendMessage<OutputDataType, CallbackDataType>(int commandID, OutputDataType messageData, Action<CallbackDataType> onAnswerCallback = null)
        {
            var message = new MessageToClient();
            message.messageId = commandID;
            message.data = JsonConvert.SerializeObject(messageData);
            if (onAnswerCallback != null)
            {
                message.guid = Guid.NewGuid();
                message.onAnswerCallback = () => onAnswerCallback(JsonConvert.DeserializeObject<CallbackDataType>(message.data));
            }

            AddMessageToOutputQueue(message);
        }

        private void AddMessageToOutputQueue(MessageToClient message)
        {
            lock (_outputMessageQueue)
            {
                _outputMessageQueue.Enqueue(message);
            }
        }

        /// <summary>
        /// Writes one message and retries after a failure up to retriesLeft more times with a 16 ms
        /// pause; with the default 3 that is at most four attempts, after which only the logged
        /// errors remain.
        /// </summary>
        private void MessageClientThreadFunction(MessageToClient message, int retriesLeft = 3)
        {
            try
            {
                logger.Log(_name + ": sending message to target");
                SendMessageToTarget(_outputMappedFile, JsonConvert.SerializeObject(message));
            }
            catch (Exception ex)
            {
                var st = new StackTrace(ex, true);
                var frame = st.GetFrame(0);
                var line = frame.GetFileLineNumber();
                logger.LogError($"{_name}: {ex.Message} | Line {line}");

                if (retriesLeft > 0)
                {
                    --retriesLeft;
                    Thread.Sleep(16);
                    try { _outputMutex.ReleaseMutex(); } catch { }
                    MessageClientThreadFunction(message, retriesLeft);
                }
            }
            finally
            {
                // Release failures are ignored because the mutex may not be held at this point.
                try { _outputMutex.ReleaseMutex(); } catch { }
            }
        }

        /// <summary>
        /// Returns true only on a tick that restarted the link. It does nothing when reopening is
        /// off or fewer than delayBetweenRestartAttempt ms have passed since the last launch; with
        /// 1000, a check 600 ms after a launch returns false. If HasExited throws, the target
        /// counts as open.
        /// </summary>
        bool ReopenTargetProcessAndWait()
        {
            if (!_settings.reopenTargetProcessIfClosed) return false;
            if (timeSinceLastRestartAttemptStopWatch.IsRunning && timeSinceLastRestartAttemptStopWatch.ElapsedMilliseconds < _settings.delayBetweenRestartAttempt) return false;

            bool targetProcessWasntOpen = false;

            try
            {
                targetProcessWasntOpen = _targetProcess == null || _targetProcess.HasExited;
            }
            catch { }

            if (targetProcessWasntOpen)
            {
                // The manager is restarted first, with pending messages kept, and then the target
                // is launched.
                RestartAndResendMessages();
                OpenTargetProcess();

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The stopwatch restarts even when dontCreateWindowsUtilityProcess skips the launch, so
        /// the restart check still waits the full delay each time.
        /// </summary>
        void OpenTargetProcess()
        {
            timeSinceLastRestartAttemptStopWatch.Restart();

            if (!_settings.dontCreateWindowsUtilityProcess)
            {
                _targetProcess = new Process();
                _targetProcess.StartInfo.FileName = _settings.targetProcessPath;
                // With UseShellExecute true, CreateNoWindow has no effect, so the two are set as
                // opposites of showWindowUtilityWindow.
                _targetProcess.StartInfo.UseShellExecute = _settings.showWindowUtilityWindow;
                _targetProcess.StartInfo.CreateNoWindow = !_settings.showWindowUtilityWindow;
                _targetProcess.Start();
                _isTargetProcessOpen = true;
            }
        }

        /// <summary>
        /// Empties both slots by zeroing their length prefixes, each under its own mutex;
        /// Initialize must have run first.
        /// </summary>
        public void ClearInputOutputMappedFiles()
        {
            //clean up input
            _inputMutex.WaitOne();
            using (MemoryMappedViewStream inputMemoryMappedFileStream = _inputMappedFile.CreateViewStream())
            {
                var stream = new StreamString(inputMemoryMappedFileStream);
                stream.ClearStream();
            }
            _inputMutex.ReleaseMutex();

            //clean up output
            _outputMutex.WaitOne();
            using (MemoryMappedViewStream outputMemoryMappedFileStream = _outputMappedFile.CreateViewStream())
            {
                var stream = new StreamString(outputMemoryMappedFileStream);
                stream.ClearStream();
            }
            _outputMutex.ReleaseMutex();
        }

        /// <summary>
        /// Waits until the slot's length prefix is zero, writes the message and returns, always
        /// under _outputMutex; while the slot is full it releases the mutex and sleeps so the
        /// reader can take it. If _appRunning goes false first, it returns without writing.
        /// </summary>
        void SendMessageToTarget(MemoryMappedFile memoryMappedFile, string serializedMessage)
        {
            //try sending for as long as possible
            while (_appRunning)
            {
                _outputMutex.WaitOne();

                using (MemoryMappedViewStream outputMemoryMappedFileStream = memoryMappedFile.CreateViewStream())
                {
                    var stream = new StreamString(outputMemoryMappedFileStream);
                    // Also moves the stream to position 0, so WriteString puts the prefix at the
                    // start.
                    if (!stream.DoesStreamContainData())
                    {
                        stream.WriteString(serializedMessage);

                        _outputMutex.ReleaseMutex();
                        return;
                    }
                }

                _outputMutex.ReleaseMutex();

                Thread.Sleep(_settings.sleepTimePerFrame);
            }
        }

        /// <summary>
        /// Copies awaiting-callback messages first, then unsent ones, into one queue; both locks
        /// are held together so neither collection changes during the copy. With stop false it only
        /// copies.
        /// </summary>
        public Queue<MessageToClient> StopAndGetRestartData(bool stop = true)
        {
            logger.Log(_name + ": Stopping and getting restart data");
            var restartQueue = new Queue<MessageToClient>();
            lock (_awaitingCallbacks)
            {
                lock (_outputMessageQueue)
                {
                    // Awaiting messages keep their guid and callback, so when resent they are
                    // registered and answered again.
                    foreach (var awaitingCallback in _awaitingCallbacks)
                    {
                        logger.Log($"_awaitingCallbacks: {awaitingCallback.Value}");
                        restartQueue.Enqueue(awaitingCallback.Value);
                    }
                    foreach (var message in _outputMessageQueue)
                    {
                        logger.Log($"_outputMessageQueue: {message}");
                        restartQueue.Enqueue(message);
                    }
                }
            }

            if (stop)
            {
                Deinitialize();
                // Waits for the threads to end, so a restart does not revive them beside new ones
                // that share their fields.
                _inputThread?.Join();
                _outputThread?.Join();
            }

            return restartQueue;
        }

        /// <summary>
        /// Returns the first live process with the configured name whose MainModule can be read, or
        /// null. Processes whose properties throw, such as protected ones or ones that exit
        /// mid-check, are skipped.
        /// </summary>
        private Process GetTargetProcess()
        {
            var searchedProcessName = _settings.targetProcessName;

            Process[] allProcesses = Process.GetProcesses();
            foreach (Process p in allProcesses)
            {
                try
                {
                    if (!p.HasExited)
                    {
                        if (p.ProcessName == searchedProcessName)
                        {
                            if (p.MainModule != null)
                            {
                                return p;
                            }
                        }
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return null;
        }

        /// <summary>
        /// Threads created this way are foreground threads, so a running loop keeps the process
        /// alive until _appRunning is cleared.
        /// </summary>
        internal static Thread StartNamedThread(string threadName, ThreadStart threadFunction)
        {
            var thread = new Thread(threadFunction);
            thread.Name = threadName;
            thread.Start();
            return thread;
        }
    }

    /// <summary>
    /// Reads and writes one message slot: a two-byte big-endian length, then that many bytes of
    /// UTF-16 little-endian text. For "hi" the slot holds 0, 4, then four text bytes; a zero length
    /// means the slot is empty.
    /// </summary>
    public class StreamString
    {
        private MemoryMappedViewStream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(MemoryMappedViewStream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        /// <summary>
        /// Reads from the current position, so the stream must be at the prefix;
        /// DoesStreamContainData leaves it at 0. A length of 300 arrives as bytes 1 and 44, since 1
        /// * 256 + 44 = 300.
        /// </summary>
        public string ReadString()
        {
            int len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            var inBuffer = new byte[len];
            ioStream.Read(inBuffer, 0, len);

            return streamEncoding.GetString(inBuffer);
        }

        /// <summary>
        /// Same format as ReadString, but the payload is read asynchronously and onComplete gets
        /// the text from the completion callback.
        /// </summary>
        public void BeginRead(Action<string> onComplete)
        {
            int len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            var inBuffer = new byte[len];
            ioStream.BeginRead(inBuffer, 0, len, (asyncResult) =>
            {
                ioStream.EndRead(asyncResult);
                var str = streamEncoding.GetString(inBuffer);
                onComplete(str);
            }, null);

        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Capped to what two bytes can hold: a 70000-byte text gets prefix 255, 255 and only
            // its first 65535 bytes are written, while the return value stays 70002.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return outBuffer.Length + 2;
        }

        /// <summary>
        /// Peeks at the prefix and rewinds to 0 either way, leaving the stream ready for ReadString
        /// or WriteString.
        /// </summary>
        public bool DoesStreamContainData()
        {
            ioStream.Position = 0;
            int len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            ioStream.Position = 0;

            return len > 0;
        }

        /// <summary>
        /// Zeroes only the prefix; old payload bytes stay but are ignored because the length reads
        /// as 0.
        /// </summary>
        public void ClearStream()
        {
            ioStream.Position = 0;
            ioStream.WriteByte(0);
            ioStream.WriteByte(0);
            ioStream.Position = 0;
            ioStream.Flush();
        }
    }
}
