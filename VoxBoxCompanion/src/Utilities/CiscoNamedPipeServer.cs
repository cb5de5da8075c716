/*
 * Runs a singleton named-pipe server over three pipes: an inbound heartbeat pipe, an inbound
 * message pipe and an outbound message pipe. initializePipeServer resets the token sources and
 * flags, arms a 15-second one-shot timer and starts the heartbeat thread. Every heartbeat restarts
 * that timer and marks the state Connected. The first heartbeat after start or after a timeout
 * also starts the reader thread and sends "PID:" plus this process's id over the outbound pipe.
 * The reader hands each message to callinfoParse, which splits it on '+' and raises
 * receivedEventNP or receivedMuteNP. When heartbeats stop for 15 seconds, shutdownWriter stops the
 * reader and writer and renews their token sources; unInitializePipeServer cancels all three token
 * sources and joins the heartbeat and reader threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using VoxBoxCompanion.Headers;
using capp;
using System.Timers;

namespace VoxBoxCompanion.Utilities
{
    class CiscoNamedPipeServer
    {
        /// <summary>
        /// Passed as maxNumberOfServerInstances, so each pipe name allows a single server instance
        /// at a time, and creating a second one while the first exists throws IOException.
        /// </summary>
        private readonly int numThreads = 1;
        /// <summary>
        /// Named from this side: the reader pipe is opened inbound only and the writer pipe
        /// outbound only.
        /// </summary>
        private readonly string NamedPipeReader = "drataviavoxboxciscopipe2";
        private readonly string NamedPipeWriter = "drataviavoxboxciscopipe1";
        private readonly string NamedPipeHeartBeatReader = "drataviavoxboxciscoheartbeatpipe";
        private NamedPipeServerStream pipeServerR;
        private NamedPipeServerStream pipeServerW;
        private NamedPipeServerStream pipeServerHB;
        private StreamString sr;
        private StreamString sw;
        private StreamString shb;

        /// <summary>
        /// Shared between startWriter and writeThread; the writer thread reads this field instead
        /// of taking the text as an argument.
        /// </summary>
        private string messageToSend = "";
        private bool stopReaderThread;
        private bool stopHeartbeatThread;
        /// <summary>
        /// Static flag cleared when a read fails in either inbound loop; while it is false
        /// writeThread sends nothing, until resetVariables sets it back to true.
        /// </summary>
        static private bool sendStopClient = true;

        /// <summary>
        /// True until the first heartbeat arrives; shutdownWriter sets it back, so the next
        /// heartbeat after a timeout starts a new reader and sends the PID again.
        /// </summary>
        private bool firstHeartBeat = true;

        static private readonly CiscoNamedPipeServer _instance = new CiscoNamedPipeServer();
        private CallInfo callInfo;

        private Thread server;
        private Thread HBreceiver;
        private string receivedMsg = "";
        private string receivedHB = "";
        /// <summary>
        /// readerCTS stops ServerThread, writerCTS stops writeThread and HBCTS stops
        /// HeartbeatReceiver; each thread takes its token once at start, so a replaced source does
        /// not reach a thread that is already running.
        /// </summary>
        private CancellationTokenSource readerCTS;
        private CancellationTokenSource writerCTS;
        private CancellationTokenSource HBCTS;
        /// <summary>
        /// Each event is set by its pipe's connection callback or by the shutdown methods,
        /// releasing the thread blocked in WaitOne, and is Reset before each new wait.
        /// </summary>
        ManualResetEvent WaitPipesignalReader = new ManualResetEvent(false);
        ManualResetEvent WaitPipesignalWriter = new ManualResetEvent(false);
        ManualResetEvent WaitPipesignalHB = new ManualResetEvent(false);
        /// <summary>
        /// Becomes Connected on a heartbeat or a recognised reader message. startWriter writes only
        /// while it is Connected, and writeThread uses its cancellable connection wait only while
        /// it is Disconnected.
        /// </summary>
        private NamedPipeServerState CiscoServerState = NamedPipeServerState.Disconnected;
        /// <summary>
        /// 15000 ms. restartHBTimer rearms it on each heartbeat as a one-shot timer whose Elapsed
        /// runs shutdownWriter.
        /// </summary>
        private System.Timers.Timer HBReceiveTimer = new System.Timers.Timer(15000);

        /// <summary>
        /// Raised from callinfoParse, so handlers run on the reader thread and no further message
        /// is read until they return.
        /// </summary>
        public SoftClientStateReceivedEvent receivedEventNP;
        public SoftClientStateReceivedEvent receivedMuteNP;

        public static CiscoNamedPipeServer GetInstance()
        {
            return _instance;
        }
        /// <summary>
        /// Resets first because both the timer's shutdownWriter and the heartbeat thread use the
        /// token sources and flags that resetVariables creates.
        /// </summary>
        public void initializePipeServer()
        {
            resetVariables();
            restartHBTimer();
            HBreceiver = new Thread(HeartbeatReceiver);
            HBreceiver.Start();
        }
        /// <summary>
        /// An npss of Invalid means "use CiscoServerState". Unless the chosen state is Connected,
        /// the data is dropped without an error.
        /// </summary>
        public void startWriter(string data, NamedPipeServerState npss = NamedPipeServerState.Invalid)
        {
            if (npss == NamedPipeServerState.Invalid)
                npss = CiscoServerState;
            if (NamedPipeServerState.Connected == npss)
            {
                messageToSend = data;
                Thread pipeWriterT = new Thread(writeThread);
                LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::startWriter]", 0);
                // Join makes startWriter block until the write finishes or fails, or its retries
                // end, so only one writeThread uses messageToSend at a time.
                pipeWriterT.Start();
                pipeWriterT.Join();
            }
        }
        /// <summary>
        /// Each pass of the outer loop creates one inbound byte-mode pipe instance and waits for a
        /// client. It then reads messages until the client closes, an empty or all-'\0' string
        /// arrives, or a read fails. The instance is then disposed and the next pass waits for a
        /// new client.
        /// </summary>
        void ServerThread(object data)
        {
            try
            {
                // Taking the token throws ObjectDisposedException if readerCTS has been disposed;
                // the outer catch logs it and the thread ends.
                CancellationToken readCT = readerCTS.Token;
                while (!stopReaderThread && !readCT.IsCancellationRequested)
                {
                    {
                        try
                        {
                            pipeServerR = new NamedPipeServerStream(NamedPipeReader, PipeDirection.In, numThreads, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        }
                        catch (IOException e)
                        {
                            LogHelper.Info("IO exception");
                            // A pipe that cannot be created ends this thread; only a later first
                            // heartbeat starts another reader.
                            break;
                        }

                        using (NamedPipeServerStream rp = pipeServerR)
                        {
                            if (pipeServerR != null && !pipeServerR.IsConnected)
                            {
                                try
                                {
                                    // Reset before the wait, so a Set left over from an earlier
                                    // pass or a shutdown cannot release it before a client
                                    // connects.
                                    WaitPipesignalReader.Reset();

                                    IAsyncResult ar = rp.BeginWaitForConnection(_ =>
                                    {
                                        try
                                        {
                                            WaitPipesignalReader.Set();
                                        }
                                        catch (NullReferenceException e)
                                        {
                                            LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::ServerThread]Exception in WaitPipesignalReader.Set() in BeginWaitForConnection", 0);
                                        }
                                    }, null);
                                    LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::ServerThread]BeginWaitForConnection", 0);
                                    // Skips the wait when a stop is already requested; for a wait
                                    // already in progress, shutdownWriter and
                                    // unInitializePipeServer set the event to release it.
                                    if (!stopReaderThread && !readCT.IsCancellationRequested)
                                        WaitPipesignalReader.WaitOne();

                                    // After a shutdown wake-up no client may have connected, so
                                    // EndWaitForConnection is called only when the connection wait
                                    // has completed.
                                    if (ar.IsCompleted)
                                    {
                                        LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::ServerThread]ENDWaitForConnection", 0);
                                        pipeServerR.EndWaitForConnection(ar);
                                    }
                                }
                                catch (NullReferenceException e)
                                {
                                    LogHelper.Info("Exception in Heartbeat reciever");
                                }
                                catch (Exception e)
                                {
                                    LogHelper.Debug("Exception : {0}", e);
                                }
                            }

                            using (var streamString = new StreamString(pipeServerR))
                            {
                                sr = streamString;

                                try
                                {
                                    LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::ServerThread]Waiting at Read String", 0);
                                    // .Result blocks this thread until ReadString finishes; a null
                                    // result ends the inner loop and leaves the instance to be
                                    // disposed.
                                    while (!readCT.IsCancellationRequested && (receivedMsg = sr.ReadString(readCT).Result) != null)
                                    {
                                        // All returns true for an empty string too, so both an
                                        // empty and an all-'\0' message end this connection.
                                        if (receivedMsg.All(c => c == '\0'))
                                            break;

                                        LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::ServerThread]Got data -> {1}", 0, receivedMsg);
                                        LogHelper.Debug("[THREAD] id : {0}", System.Threading.Thread.CurrentThread.ManagedThreadId);
                                        callinfoParse(receivedMsg);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failed read stops the outer loop, blocks further writes
                                    // through sendStopClient and cancels a writer that is
                                    // retrying; resetVariables, called from shutdownWriter, clears
                                    // both flags.
                                    sendStopClient = false;
                                    stopReaderThread = true;
                                    LogHelper.Exception(e);
                                    writerCTS.Cancel();
                                }
                            }
                        }
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                LogHelper.Exception(e);
                LogHelper.Debug("[{0:X12}][CiscoNamedPipeServer::ServerThread]ObjectDisposedException", 0);
            }
        }

        /// <summary>
        /// Writes messageToSend over a fresh outbound message-mode pipe; it retries from scratch,
        /// every half second, for as long as creating or serving the pipe throws IOException and
        /// the writer token is not cancelled.
        /// </summary>
        public void writeThread()
        {
            try
            {
                CancellationToken writeCT = writerCTS.Token;
                if (sendStopClient && !writeCT.IsCancellationRequested)
                {
                    bool keepPolling = false;

                    do
                    {
                        keepPolling = false;
                        try
                        {
                            // Each message gets its own pipe instance, so the client has to
                            // connect again for every write. Creation sits inside the outer try,
                            // so an IOException from the constructor reaches the retry handler
                            // below.
                            using (NamedPipeServerStream wp = pipeServerW = new NamedPipeServerStream(NamedPipeWriter, PipeDirection.Out, numThreads, PipeTransmissionMode.Message, PipeOptions.Asynchronous))
                            {
                                try
                                {

                                    // The cancellable connection wait runs only while the state is
                                    // Disconnected; the shutdown methods set WaitPipesignalWriter
                                    // to release it.
                                    if (NamedPipeServerState.Disconnected == CiscoServerState)
                                    {
                                        WaitPipesignalWriter.Reset();

                                        IAsyncResult ar = pipeServerW.BeginWaitForConnection(_ => { WaitPipesignalWriter.Set(); }, null);

                                        LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::writeThread]BeginWaitForConnection", 0);
                                        WaitPipesignalWriter.WaitOne();

                                        if (ar.IsCompleted)
                                        {
                                            LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::writeThread]EndWaitForConnection", 0);
                                            pipeServerW.EndWaitForConnection(ar);
                                        }
                                    }
                                    pipeServerW.WaitForConnection();

                                    using (var streamString = new StreamString(pipeServerW))
                                    {
                                        sw = streamString;
                                        LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::writeThread]Writing value -> {1}", 0, messageToSend);
                                        LogHelper.Debug("[THREAD] id : {0}", System.Threading.Thread.CurrentThread.ManagedThreadId);
                                        sw.WriteString(messageToSend, writeCT);
                                        LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::writeThread]Writing Done value -> {1}", 0, messageToSend);
                                    }
                                }
                                catch (NullReferenceException e)
                                {
                                    LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::writeThread]Ex in Heartbeat reciever", 0);
                                }
                                catch (Exception e)
                                {
                                   LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::writeThread]Ex in Heartbeat reciever {1}", 0, e.Message);
                                }
                            }
                        }
                        catch (IOException e)
                        {
                            // Only this pass is retried; keepPolling is cleared at the top of the next.
                            keepPolling = true;
                            // Null when the first instance could not be created.
                            if (pipeServerW != null)
                                pipeServerW.Close();
                            LogHelper.Exception(e);
                            LogHelper.Debug("[{0:X12}][CiscoNamedPipeServer::writeThread]IOEXCEPTION", 0);
                        }
                    } while (keepPolling && !writeCT.WaitHandle.WaitOne(500));
                }
            }
            catch (ObjectDisposedException e)
            {
                LogHelper.Exception(e);
                LogHelper.Debug("[{0:X12}][CiscoNamedPipeServer::writeThread]ObjectDisposedException", 0);
            }
        }

        /// <summary>
        /// Each pass of the loop creates one inbound pipe instance, waits for a client and reads
        /// heartbeats until the client closes or sends an empty or all-'\0' string. It then loops
        /// to serve the next client.
        /// </summary>
        void HeartbeatReceiver(object data)
        {
            firstHeartBeat = true;
            try
            {
                CancellationToken HBCT = HBCTS.Token;

                while (!stopHeartbeatThread && !HBCT.IsCancellationRequested)
                {
                    try
                    {
                        pipeServerHB = new NamedPipeServerStream(NamedPipeHeartBeatReader, PipeDirection.In, numThreads, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    }
                    catch (IOException e)
                    {
                        break;
                    }
                    using (NamedPipeServerStream hbp = pipeServerHB)
                    {
                        if (pipeServerHB != null && !pipeServerHB.IsConnected && !HBCT.IsCancellationRequested)
                        {
                            try
                            {
                                WaitPipesignalHB.Reset();

                                IAsyncResult ar = hbp.BeginWaitForConnection(_ =>
                                {
                                    try
                                    {
                                        WaitPipesignalHB.Set();
                                    }
                                    catch (NullReferenceException e)
                                    {
                                        LogHelper.Error("[{0:X12}][CiscoNamedPipeServer::HeartbeatReceiver]Exception {1}", 0, e.Message);
                                    }
                                }, null);

                                LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::HeartbeatReceiver]BeginWaitForConnection", 0);
                                // This wait has no stop check before it. unInitializePipeServer
                                // sets WaitPipesignalHB to release it, while shutdownWriter leaves
                                // it alone, so heartbeats are still served after a timeout.
                                WaitPipesignalHB.WaitOne();
                                if (ar.IsCompleted)
                                {
                                    LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::HeartbeatReceiver]EndWaitForConnection", 0);
                                    pipeServerHB.EndWaitForConnection(ar);
                                }
                            }
                            catch (NullReferenceException e)
                            {
                                LogHelper.Error("[{0:X12}][CiscoNamedPipeServer::HeartbeatReceiver]NullReferenceException", 0);
                            }
                            catch (Exception e)
                            {
                                LogHelper.Error("[{0:X12}][CiscoNamedPipeServer::HeartbeatReceiver]Exception", 0);
                            }
                        }
                        using (var streamString = new StreamString(pipeServerHB))
                        {
                            shb = streamString;
                            try
                            {
                                LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::HeartbeatReceiver]Waiting at ReadString", 0);
                                while (!HBCT.IsCancellationRequested && !stopHeartbeatThread && (receivedHB = shb.ReadString(HBCT).Result) != null)
                                {
                                    if (receivedHB.All(c => c == '\0'))
                                        break;
                                    // Because the timer restarts on every heartbeat,
                                    // shutdownWriter runs only after a gap of 15 seconds with no
                                    // heartbeat.
                                    restartHBTimer();
                                    CiscoServerState = NamedPipeServerState.Connected;

                                    if (firstHeartBeat)
                                    {
                                        LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::HeartbeatReceiver]First HeartBeat", 0);
                                        // The reader thread exists only after a heartbeat; after a
                                        // timeout, it is recreated only by the next heartbeat.
                                        server = new Thread(ServerThread);
                                        server.Start();
                                        Process currentProcess = Process.GetCurrentProcess();
                                        if (currentProcess != null)
                                            startWriter("PID:" + currentProcess.Id);
                                        firstHeartBeat = false;
                                        LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::HeartbeatReceiver]Started Server thread", 0);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                LogHelper.Error("[{0:X12}][CiscoNamedPipeServer::HeartbeatReceiver]Exception", 0);
                                // A failed heartbeat read ends this thread, blocks writes and
                                // cancels a retrying writer. With no more heartbeats the timer
                                // later runs shutdownWriter, which restores sendStopClient but
                                // starts no thread.
                                sendStopClient = false;
                                stopHeartbeatThread = true;
                                writerCTS.Cancel();
                            }
                        }
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                LogHelper.Error("[{0:X12}][CiscoNamedPipeServer::HeartbeatReceiver]ObjectDisposedException", 0);
            }
        }

        /// <summary>
        /// Runs on a timer thread once no heartbeat has arrived for 15 seconds. Tokens are
        /// cancelled and the events set before the reader is joined, so a reader blocked in its
        /// connection wait can return. The pipes are disposed only after the join.
        /// </summary>
        private void shutdownWriter(Object source, ElapsedEventArgs e)
        {
            LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::shutdownWriter]Timer expired", 0);
            // Lets the next heartbeat start a new reader and resend the PID.
            firstHeartBeat = true;
            if (readerCTS != null)
            {
                if (!readerCTS.IsCancellationRequested)
                {
                    readerCTS.Cancel();
                }
            }

            if (writerCTS != null)
            {
                if (!writerCTS.IsCancellationRequested)
                {
                    writerCTS.Cancel();
                }
            }
            if (WaitPipesignalWriter != null)
                WaitPipesignalWriter.Set();
            if (WaitPipesignalReader != null)
                WaitPipesignalReader.Set();

            if (server != null)
            {
                // Set before the join so the reader's outer loop ends instead of opening a new
                // pipe instance.
                stopReaderThread = true;
                if (server.IsAlive)
                    server.Join();
            }

            if (pipeServerR != null)
            {
                pipeServerR.Dispose();
            }
            if (pipeServerW != null)
            {
                pipeServerW.Dispose();
            }
            pipeServerR = null;
            pipeServerW = null;
            

            // Fresh token sources replace the cancelled ones, so a later first heartbeat can start
            // a new reader and writer. The heartbeat source is kept: the running heartbeat thread
            // reads with its token, which unInitializePipeServer must cancel.
            CancellationTokenSource heartbeatCTS = HBCTS;
            resetVariables();
            HBCTS = heartbeatCTS;
            // Unhooks and disables the timer; the next heartbeat rearms it through restartHBTimer.
            unInitializeHBTimer();
        }
        /// <summary>
        /// Puts the state back to Disconnected, allows writes again, clears both stop flags and
        /// gives each thread a fresh, uncancelled token source.
        /// </summary>
        void resetVariables()
        {
            CiscoServerState = NamedPipeServerState.Disconnected;
            sendStopClient = true;
            readerCTS = writerCTS = HBCTS = null;
            readerCTS = new CancellationTokenSource();
            HBCTS = new CancellationTokenSource();
            writerCTS = new CancellationTokenSource();
            stopReaderThread = false;
            stopHeartbeatThread = false;
        }

        /// <summary>
        /// Works on _instance's timer rather than this object's; with AutoReset false, Elapsed
        /// fires once for each arming.
        /// </summary>
        void initializeHBTimer()
        {
            if (_instance != null && _instance.HBReceiveTimer != null)
            {
                _instance.HBReceiveTimer.AutoReset = false;
                _instance.HBReceiveTimer.Elapsed += new ElapsedEventHandler(_instance.shutdownWriter);
                _instance.HBReceiveTimer.Enabled = true;
            }
        }
        /// <summary>
        /// Removing a newly built delegate still unhooks the handler, because delegates to the same
        /// method on the same target compare equal; removing one that is not hooked has no effect.
        /// </summary>
        void unInitializeHBTimer()
        {
            if (_instance != null && _instance.HBReceiveTimer != null)
            {
                _instance.HBReceiveTimer.AutoReset = false;
                _instance.HBReceiveTimer.Elapsed -= new ElapsedEventHandler(_instance.shutdownWriter);
                _instance.HBReceiveTimer.Enabled = false;
            }
        }
        /// <summary>
        /// Disabling and then enabling the timer starts the full 15 seconds over, and unhooking
        /// first keeps shutdownWriter from being subscribed twice.
        /// </summary>
        void restartHBTimer()
        {
            unInitializeHBTimer();
            initializeHBTimer();
        }
        /// <summary>
        /// Stops the timer first, then cancels all tokens and sets all three events to free blocked
        /// connection waits before joining the heartbeat and reader threads. Token sources and
        /// pipes are disposed only after those joins.
        /// </summary>
        public void unInitializePipeServer()
        {

            LogHelper.Info("[{0:X12}][CiscoNamedPipeServer::unInitializePipeServer]Started uninitializing", 0);
            unInitializeHBTimer();
            if (readerCTS != null)
            {
                readerCTS.Cancel();
            }

            if (writerCTS != null)
            {
                writerCTS.Cancel();
            }

            if (HBCTS != null)
            {
                HBCTS.Cancel();
            }
            if (WaitPipesignalWriter != null)
                WaitPipesignalWriter.Set();
            if (WaitPipesignalReader != null)
                WaitPipesignalReader.Set();
            if (WaitPipesignalHB != null)
                WaitPipesignalHB.Set();

            if (HBreceiver != null)
            {
                stopHeartbeatThread = true;
                if (HBreceiver.IsAlive)
                    HBreceiver.Join();
            }
            if (server != null)
            {
                stopReaderThread = true;
                if (server.IsAlive)
                    server.Join();
            }
            if (readerCTS != null)
            {
                readerCTS.Dispose();
            }
            if (writerCTS != null)
            {
                writerCTS.Dispose();
            }
            if (HBCTS != null)
            {
                HBCTS.Dispose();
            }
            if (pipeServerR != null)
            {
                pipeServerR.Dispose();
            }
            if (pipeServerW != null)
            {
                pipeServerW.Dispose();
            }
            if (pipeServerHB != null)
            {
                pipeServerHB.Dispose();
            }
            pipeServerR = null;
            pipeServerW = null;
            pipeServerHB = null;
        }

        /// <summary>
        /// Splits on '+' and switches on the first field as it stands, so a message with an
        /// unrecognised first field changes nothing. Trailing '\0' is trimmed from every field that
        /// is parsed.
        /// </summary>
        public void callinfoParse(String str)
        {
            string[] strInfo = str.Split('+');
            foreach (string s in strInfo)
                LogHelper.Debug("{0}", s);
            switch (strInfo[0])
            {
                case "1writerallowed":
                    {
                        CiscoServerState = NamedPipeServerState.Connected;
                    }
                    break;
                case "Call":
                    {
                        CiscoServerState = NamedPipeServerState.Connected;
                        PSoftClients softclient;
                        PCallStatus callStatus = PCallStatus.Disconnected;
                        PCallState callState = PCallState.Idle;
                        PCallStateSubState callSubState;
                        // Example: "Call+Cisco+++3+abc" splits into 6 fields. Fields 2 and 3 are
                        // empty, so status and state stay Disconnected and Idle; "3" parses as a
                        // numeric sub-state and callId becomes "abc". Fewer than 6 fields, or a
                        // field that does not parse, drops the message.
                        if (strInfo.Length < 6 || !Enum.TryParse(strInfo[1].TrimEnd('\0'), out softclient))
                            break;
                        // Status and state are parsed only when at least one of them is non-empty,
                        // and then both must parse.
                        if (!(String.IsNullOrEmpty(strInfo[2]) && String.IsNullOrEmpty(strInfo[3])))
                        {
                            if (!Enum.TryParse(strInfo[2].TrimEnd('\0'), out callStatus) ||
                                !Enum.TryParse(strInfo[3].TrimEnd('\0'), out callState))
                                break;
                        }
                        if (!Enum.TryParse(strInfo[4].TrimEnd('\0'), out callSubState))
                            break;
                        // Overwrites the shared callInfo field before raising receivedEventNP with
                        // it.
                        callInfo.softclient = softclient;
                        callInfo.callStatus = callStatus;
                        callInfo.callState = callState;
                        callInfo.callSubState = callSubState;
                        callInfo.isCallActionQueueAllocated = false;

                        callInfo.callId = strInfo[5].TrimEnd('\0');
                        receivedEventNP(this.callInfo);

                        break;
                    }
                case "MuteUnMute":
                    {
                        CiscoServerState = NamedPipeServerState.Connected;
                        PSoftClients softclient;
                        PCallStateSubState callSubState;
                        // Needs at least 3 fields, for example "MuteUnMute+Cisco+2"; any extra
                        // fields are ignored.
                        if (strInfo.Length < 3 ||
                            !Enum.TryParse(strInfo[1].TrimEnd('\0'), out softclient) ||
                            !Enum.TryParse(strInfo[2].TrimEnd('\0'), out callSubState))
                            break;
                        // Only softclient and callSubState change, so callStatus, callState and
                        // callId keep the values from the last Call message.
                        callInfo.softclient = softclient;
                        callInfo.callSubState = callSubState;
                        callInfo.isCallActionQueueAllocated = false;
                        receivedMuteNP(this.callInfo);
                    }
                    break;
            }
        }
    }
}
