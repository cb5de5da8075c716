#region Usings
using System;
using System.IO;
using System.Threading;
using System.IO.Pipes;
using System.Security.Principal;
using System.Linq;
using System.Timers;
using System.Diagnostics;
using VoxBoxCompanion.Headers;
using System.Runtime.InteropServices;
#endregion

namespace VoxBoxCompanion.Utilities
{
    class BTBCNamedPipeServer
    {
        #region Variables

        #region Defines

        /// <summary>
        /// number of pipes
        /// </summary>
        private readonly int numThreads = 1;
        /// <summary>
        /// My NamedPipe Reader - BTBC writer
        /// </summary>
        private readonly string NamedPipeReader = "drataviavoxboxbtbcpipe2";
        /// <summary>
        /// My NamePipe Writer - BTBC Reader
        /// </summary>
        private readonly string NamedPipeWriter = "drataviavoxboxbtbcpipe1";
        /// <summary>
        /// My Named Pipe Heartbeat Reader. This is to make sure BTBC Application is alive.
        /// </summary>
        private readonly string NamedPipeHeartBeatReader = "drataviavoxboxbtbcheartbeatpipe";
        #endregion
        #region Strings

        /// <summary>
        /// Message that I wants to send to my BTBC Application
        /// </summary>
        private string messageToSend = "";
        private bool firstHeartBeat = true;
        #endregion

        #region StreamStrings

        /// <summary>
        /// Message that I received from my BTBC Application
        /// </summary>
        private string receivedMsg = "";
        /// <summary>
        /// Heartbeat that I received from my BTBC Application
        /// </summary>
        private string receivedHB = "";
        #endregion

        #region Events

        /// <summary>
        /// Wait Pipe signal for Reader Pipe
        /// </summary>
        private ManualResetEvent WaitPipesignalReader = new ManualResetEvent(false);
        /// <summary>
        /// Wait Pipe signal for Writer Pipe
        /// </summary>
        private ManualResetEvent WaitPipesignalWriter = new ManualResetEvent(false);
        /// <summary>
        /// Wait Pipe signal for Heartbeat Pipe
        /// </summary>
        private ManualResetEvent WaitPipesignalHB = new ManualResetEvent(false);
        /// <summary>
        /// Send message to BTBC
        /// </summary>
        public SoftClientStateReceivedEvent receivedEventNP;
        /// <summary>
        /// Mute UnMute Call info from BTBC
        /// </summary>
        public SoftClientStateReceivedEvent receivedMuteNP;
        #endregion

        /// <summary>
        /// BTBC Named Pipe Server State 
        /// </summary>
        private NamedPipeServerState BTBCServerState = NamedPipeServerState.Disconnected;

        /// <summary>
        /// Named pipe server stream for reading
        /// </summary>
        private NamedPipeServerStream pipeServerR = null;
        /// <summary>
        /// Named pipe server stream for writing
        /// </summary>
        private NamedPipeServerStream pipeServerW = null;
        /// <summary>
        /// Named pipe server stream for heartbeat
        /// </summary>
        private NamedPipeServerStream pipeServerHB = null;


        /// <summary>
        /// My StringStream Reader
        /// </summary>
        private StreamString sr = null;
        /// <summary>
        /// My StringStream Writer
        /// </summary>
        private StreamString sw = null;
        /// <summary>
        /// My StringStream Heartbeat
        /// </summary>
        private StreamString shb = null;

        /// <summary>
        /// Stop my ReaderThread flag
        /// </summary>
        private bool stopReaderThread = false;
        /// <summary>
        /// Stop my Heartbet flag
        /// </summary>
        private bool stopHeartbeatThread = false;

        /// <summary>
        /// Call information from BTBC
        /// </summary>
        private CallInfo callInfo;
        /// <summary>
        /// My Server Thread
        /// </summary>
        private Thread server = null;
        /// <summary>
        /// My Heartbeat Reciever Thread
        /// </summary>
        private Thread HBreceiver = null;
        /// <summary>
        /// Reader cts ( Cancellation Token Source )
        /// </summary>
        private CancellationTokenSource readerCTS = null;
        /// <summary>
        /// Writer cts ( Cancellation Token Source )
        /// </summary>
        private CancellationTokenSource writerCTS = null;
        /// <summary>
        /// Heartbeat cts ( Cancellation Token Source )
        /// </summary>
        private CancellationTokenSource HBCTS = null;

        /// <summary>
        /// My single BTBCNamedPipeServer instance
        /// </summary>
        private static readonly BTBCNamedPipeServer _instance = new BTBCNamedPipeServer();

        #endregion

        /// <summary>
        /// Get my BTBCNamedPipeServer instance
        /// </summary>
        /// <returns></returns>
        public static BTBCNamedPipeServer GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// This is my Named Pipe Server initialize function
        /// </summary>
        public void initializePipeServer()
        {
            // Fresh cancellation sources have to exist before any thread reads their Token. A
            // source that is already cancelled would end the loops at once.
            resetVariables();
            // Arming the timer before the first heartbeat means that if the softphone never
            // connects within 15 s, shutdownWriter still runs once.
            restartHBTimer();
            HBreceiver = new Thread(HeartbeatReceiver);
            HBreceiver.Start();

        }

        /// <summary>
        /// This is the function that I wanted to use Write data to BTBPMApplication
        /// </summary>
        /// <param name="data">Message that I want to send</param>
        public void startWriter(string data, NamedPipeServerState npss = NamedPipeServerState.Invalid)
        {
            // Invalid means the caller gave no state, so the current link state decides whether
            // the message is sent.
            if (NamedPipeServerState.Invalid == npss)
            {
                npss = BTBCServerState;
            }
            if (NamedPipeServerState.Connected == npss)
            {
                messageToSend = data;
                Thread writer = new Thread(writeThread);
                capp.LogHelper.Debug("[THREAD] id : {0}", Thread.CurrentThread.ManagedThreadId);
                writer.Start();
                // The caller is blocked until the write completes, or, after IOExceptions, until
                // a retry succeeds or the writer token is cancelled.
                writer.Join();
            }
        }

        /// <summary>
        /// My Server Thread that will read the parameters passed by BTBC Application 
        /// </summary>
        /// <param name="data">Set to null as not using this</param>
        private void ServerThread(object data)
        {
            try
            {
                // start a server cts to cancel all await function if user calls "Application.Exit()"
                var Rct = readerCTS.Token;

                
                while (!stopReaderThread && !Rct.IsCancellationRequested)
                {
                    // create reader and writer pipes
                    try
                    {
                        // numThreads is 1, so only one instance of each pipe name can exist. An
                        // IOException here means the name is already in use, and this thread
                        // exits.
                        pipeServerR = new NamedPipeServerStream(NamedPipeReader, PipeDirection.In, numThreads, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                    }
                    catch (System.IO.IOException)
                    {
                        capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::ServerThread]IO exception",0);
                        break;
                    }

                    // The using disposes the pipe on every pass of the loop, and also when the
                    // read loop ends.
                    using (NamedPipeServerStream npss = pipeServerR)
                    {

                        if ((pipeServerR != null) && !(pipeServerR.IsConnected))
                        {
                            try
                            {
                                // block the server thread waiting for the clent to connect
                                WaitPipesignalReader.Reset();
                                // The callback only sets the event. EndWaitForConnection is called
                                // on this thread and only after ar.IsCompleted, so a wait released
                                // by a teardown Set does not throw here.
                                var ar = pipeServerR.BeginWaitForConnection((_) =>
                                {
                                    try
                                    {
                                        WaitPipesignalReader.Set();
                                    }
                                    catch (System.NullReferenceException)
                                    {
                                        capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::ServerThread]Exception in WaitPipesignalReader.Set() in BeginWaitForConnection", 0);
                                    }
                                }, null);
                                capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::ServerThread]BeginWaitForConnection", 0);

                                // If a stop was requested before the wait began, the wait is
                                // skipped. EndWaitForConnection then runs only if the connection
                                // really completed.
                                if (!stopReaderThread && !Rct.IsCancellationRequested)
                                    WaitPipesignalReader.WaitOne();

                                if (ar.IsCompleted)
                                {
                                    capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::ServerThread]ENDWaitForConnection", 0);
                                    pipeServerR.EndWaitForConnection(ar);
                                }
                            }
                            catch (System.NullReferenceException)
                            {
                                capp.LogHelper.Info("Exception in Heartbeat reciever");
                            }
                            catch (Exception e)
                            {
                                capp.LogHelper.Debug("Exception : {0}", e);
                            }
                        }

                        using (sr = new StreamString(pipeServerR))
                        {
                            try
                            {
                                capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::ServerThread]Waiting at Read String", 0);
                                // A null result or an empty or all-'\0' string ends the inner loop. The
                                // outer loop then disposes this pipe instance and creates a new
                                // one, so the peer can connect again. .Result blocks this thread
                                // and wraps any failure in an AggregateException, which the catch
                                // below receives.
                                while (!Rct.IsCancellationRequested && (receivedMsg = sr.ReadString(Rct).Result) != null && !receivedMsg.All(c => c == '\0'))
                                {
                                    capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::ServerThread]Got data -> {1}", 0, receivedMsg);
                                    capp.LogHelper.Debug("[THREAD] id : {0}", Thread.CurrentThread.ManagedThreadId);
                                    // A message that does not parse is logged and skipped, so the
                                    // link stays up.
                                    try
                                    {
                                        callinfoParse(receivedMsg);
                                    }
                                    catch (Exception e) when (e is ArgumentException || e is OverflowException || e is IndexOutOfRangeException)
                                    {
                                        capp.LogHelper.Exception(e);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A read failure stops the reader loop, cancels any pending write
                                // and blocks later writes until resetVariables runs again.
                                // sendStopClient is static, so this applies to every caller.
                                sendStopClient = false;
                                stopReaderThread = true;
                                capp.LogHelper.Exception(e);
                                writerCTS.Cancel();
                            }
                        }
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                capp.LogHelper.Exception(e);
                capp.LogHelper.Debug("[{0:X12}][BTBCNamedPipeServer::ServerThread]ObjectDisposedException", 0);
            }

        }

        public void writeThread()
        {
            try
            {
                // start a writer cts to cancel all await function if user calls "Application.Exit()" or if network cable is removed
                var Wct = writerCTS.Token;

                // writeThread only runs from startWriter, which has already checked the Connected
                // state. sendStopClient and a token that is not cancelled are the remaining gates.
                if (sendStopClient && ! Wct.IsCancellationRequested)
                {
                    bool keepPolling;
                    do
                    {
                        keepPolling = false;
                        try
                        {
                            pipeServerW = new NamedPipeServerStream(NamedPipeWriter, PipeDirection.Out, numThreads, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
                            using (NamedPipeServerStream npss = pipeServerW)
                            {
                                try
                                {
                                    // When the state is still Disconnected, this waits on the
                                    // event. shutdownWriter and unInitializePipeServer both Set
                                    // the event, so a pending wait can be released on teardown.
                                    if (NamedPipeServerState.Disconnected == BTBCServerState)
                                    {
                                        // block the server thread waiting for the clent to connect
                                        WaitPipesignalWriter.Reset();
                                        var ar = pipeServerW.BeginWaitForConnection((_) =>
                                        {
                                            WaitPipesignalWriter.Set();
                                        }, null);
                                        capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::writeThread]BeginWaitForConnection", 0);
                                        WaitPipesignalWriter.WaitOne();
                                        if (ar.IsCompleted)
                                        {
                                            capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::writeThread]EndWaitForConnection", 0);
                                            pipeServerW.EndWaitForConnection(ar);
                                        }
                                    }
                                    // This runs on every pass. For a pipe that is already
                                    // connected, the Exception catch below logs whatever it
                                    // throws.
                                    pipeServerW.WaitForConnection();
                                    using (sw = new StreamString(pipeServerW))
                                    {
                                        capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::writeThread]Writing value -> {1}", 0, messageToSend);
                                        capp.LogHelper.Debug("[THREAD] id : {0}", Thread.CurrentThread.ManagedThreadId);
                                        // Each message uses a new server instance, so the peer has
                                        // to connect to NamedPipeWriter once per message.
                                        sw.WriteString(messageToSend, Wct);
                                        capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::writeThread]Writing Done value -> {1}", 0, messageToSend);
                                    }

                                }
                                catch (System.NullReferenceException)
                                {
                                    capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::writeThread]NullReferenceException ", 0);
                                }
                                catch (Exception e)
                                {
                                    capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::writeThread]Exception {1}", 0, e.Message);
                                }


                            }

                        }
                        catch (System.IO.IOException e)
                        {
                            keepPolling = true;
                            // pipeServerW still holds the last instance created. If the
                            // constructor itself threw, that is the previous, already disposed
                            // instance, or null before the first.
                            if (pipeServerW != null)
                            {
                                pipeServerW.Close();
                            }
                            capp.LogHelper.Exception(e);
                            capp.LogHelper.Debug("[{0:X12}][BTBCNamedPipeServer::writeThread]IOEXCEPTION", 0);
                        }
                        // A retry waits half a second and ends once the writer token is cancelled.
                    } while (keepPolling && !Wct.WaitHandle.WaitOne(500));



                }
            }
            catch (ObjectDisposedException e)
            {
                capp.LogHelper.Exception(e);
                capp.LogHelper.Debug("[{0:X12}][BTBCNamedPipeServer::writeThread]ObjectDisposedException", 0);
            }
        }
        private void HeartbeatReceiver(object data)
        {
            firstHeartBeat = true;
            try
            {
                // start a heartbeat cts to cancel all await function if user calls "Application.Exit()"
                var HBct = HBCTS.Token;

                while (!stopHeartbeatThread && !HBct.IsCancellationRequested)
                {
                    // create reader pipe
                    try
                    {
                        pipeServerHB = new NamedPipeServerStream(NamedPipeHeartBeatReader, PipeDirection.In, numThreads, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    }
                    catch (System.IO.IOException)
                    {
                        break;
                    }

                    using (NamedPipeServerStream npss = pipeServerHB)
                    {

                        // Checking the token before waiting means an already cancelled token never
                        // blocks on WaitPipesignalHB.
                        if ((pipeServerHB != null) && !(pipeServerHB.IsConnected) && ! HBct.IsCancellationRequested)
                        {
                            try
                            {
                                // block the server thread waiting for the clent to connect
                                WaitPipesignalHB.Reset();
                                var ar = pipeServerHB.BeginWaitForConnection((_) =>
                                {
                                    try
                                    {
                                        WaitPipesignalHB.Set();
                                    }
                                    catch (NullReferenceException e)
                                    {
                                        capp.LogHelper.Error("[{0:X12}][BTBCNamedPipeServer::HeartbeatReceiver]Exception : {1}", 0, e.Message);
                                    }
                                }, null);
                                capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::HeartbeatReceiver]BeginWaitForConnection", 0);
                                WaitPipesignalHB.WaitOne();
                                if (ar.IsCompleted)
                                {
                                    capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::HeartbeatReceiver]EndWaitForConnection", 0);
                                    pipeServerHB.EndWaitForConnection(ar);
                                }
                            }
                            catch (System.NullReferenceException)
                            {
                                capp.LogHelper.Error("[{0:X12}][BTBCNamedPipeServer::HeartbeatReceiver]NullReferenceException", 0);
                            }
                            catch (System.Exception)
                            {
                                capp.LogHelper.Error("[{0:X12}][BTBCNamedPipeServer::HeartbeatReceiver]Exception", 0);
                            }

                        }

                        using (shb = new StreamString(pipeServerHB))
                        {
                            try
                            {
                                capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::HeartbeatReceiver]Waiting at ReadString", 0);
                                // stopHeartbeatThread and the token are checked before each
                                // blocking read, but a read that is already waiting only ends when
                                // HBct is cancelled or the pipe closes.
                                while (!HBct.IsCancellationRequested && !stopHeartbeatThread && (receivedHB = shb.ReadString(HBct).Result) != null && !receivedHB.All(c => c == '\0'))
                                {
                                    // Each heartbeat re-arms the 15 s one-shot timer; if no
                                    // heartbeat arrives within 15 s, shutdownWriter runs on a
                                    // thread-pool thread and tears down the reader and writer
                                    // pipes.
                                    restartHBTimer();
                                    // Being Connected here also makes writeThread skip its
                                    // BeginWaitForConnection branch and go straight to
                                    // WaitForConnection.
                                    BTBCServerState = NamedPipeServerState.Connected;
                                    // Only the first heartbeat after init or after a timeout
                                    // starts the reader thread and sends this process's id.
                                    // shutdownWriter sets firstHeartBeat back to true so the next
                                    // heartbeat rebuilds the link.
                                    if (firstHeartBeat)
                                    {
                                        capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::HeartbeatReceiver]First HeartBeat", 0);
                                        server = new Thread(ServerThread);
                                        server.Start();
                                        Process currentProcess = Process.GetCurrentProcess();
                                        if (currentProcess != null)
                                        startWriter("PID:" + Convert.ToString(currentProcess.Id));
                                        firstHeartBeat = false;
                                        capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::HeartbeatReceiver]Started Server thread", 0);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                capp.LogHelper.Error("[{0:X12}][BTBCNamedPipeServer::HeartbeatReceiver]Exception", 0);
                                // A heartbeat read failure stops this thread for good. Only
                                // initializePipeServer creates a new heartbeat thread.
                                sendStopClient = false;
                                stopHeartbeatThread = true;
                                writerCTS.Cancel();
                            }
                        }


                    }
                }
            }
            catch (ObjectDisposedException)
            {
                capp.LogHelper.Error("[{0:X12}][BTBCNamedPipeServer::HeartbeatReceiver]ObjectDisposedException", 0);
            }
            
            
        }

        private void shutdownWriter(object source, ElapsedEventArgs e)
        {
            capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::shutdownWriter]Timer expired",0);
            // Set before teardown so that the next heartbeat on the still-running heartbeat thread
            // starts a new reader thread.
            firstHeartBeat = true;

            if (readerCTS != null && ! readerCTS.IsCancellationRequested)
            {
                readerCTS.Cancel();
            }
            if (writerCTS != null && !writerCTS.IsCancellationRequested)
            {
                writerCTS.Cancel();
            }
            if (WaitPipesignalWriter != null)
            {
                WaitPipesignalWriter.Set();
            }
            if (WaitPipesignalReader != null)
            {
                WaitPipesignalReader.Set();
            }
            // Join waits for the reader thread to finish its current read, which returns once
            // readerCTS is cancelled. The heartbeat pipe and its thread are left running.
            if (server != null)
            {
                stopReaderThread = true;

                if( server.IsAlive )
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
            // This replaces the reader and writer token sources without cancelling the old ones.
            // HBCTS is kept, because the running heartbeat loop keeps the token it already
            // captured and unInitializePipeServer must cancel that one.
            CancellationTokenSource heartbeatCTS = HBCTS;
            resetVariables();
            HBCTS = heartbeatCTS;
            // The timer stays off until the next heartbeat re-arms it through restartHBTimer.
            unInitializeHBTimer();
        }

        static bool sendStopClient = true;

        private void resetVariables()
        {
            BTBCServerState = NamedPipeServerState.Disconnected;
            sendStopClient = true;
            // The old sources are dropped here without being disposed.
            readerCTS = writerCTS = HBCTS = null;
            readerCTS = new CancellationTokenSource();
            HBCTS = new CancellationTokenSource();
            writerCTS = new CancellationTokenSource();
            stopReaderThread = false;
            stopHeartbeatThread = false;
        }

        private System.Timers.Timer HBReceiveTimer = new System.Timers.Timer(15000d);

        private void initializeHBTimer()
        {
            if (_instance != null && _instance.HBReceiveTimer != null)
            {
                _instance.HBReceiveTimer.AutoReset = false;
                // AutoReset is false, so each arm gives exactly one Elapsed call. The handler is
                // detached before it is attached again, which keeps a single subscription.
                _instance.HBReceiveTimer.Elapsed += new ElapsedEventHandler(_instance.shutdownWriter);
                _instance.HBReceiveTimer.Enabled = true;
            }
        }

        private void unInitializeHBTimer()
        {
            if (_instance != null && _instance.HBReceiveTimer != null)
            {
                _instance.HBReceiveTimer.AutoReset = false;
                // This removes the handler. A delegate built from the same instance and method
                // compares equal, so removing it works even though it is a new delegate object.
                _instance.HBReceiveTimer.Elapsed -= new ElapsedEventHandler(_instance.shutdownWriter);
                _instance.HBReceiveTimer.Enabled = false;
            }
        }

        private void restartHBTimer()
        {
            unInitializeHBTimer();
            initializeHBTimer();
        }


        public void unInitializePipeServer()
        {
            capp.LogHelper.Info("[{0:X12}][BTBCNamedPipeServer::unInitializePipeServer]Started uninitializing",0);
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
            {
                WaitPipesignalWriter.Set();
            }
            if (WaitPipesignalReader != null)
            {
                WaitPipesignalReader.Set();
            }
            if (WaitPipesignalHB != null)
            {
                WaitPipesignalHB.Set();
            }
            // The heartbeat thread is joined before the reader thread, because the heartbeat
            // thread is the one that creates the reader thread.
            if (HBreceiver != null)
            {
                stopHeartbeatThread = true;

                if( HBreceiver.IsAlive )
                    HBreceiver.Join();

            }
            if (server != null)
            {
                stopReaderThread = true;

                if( server.IsAlive )
                    server.Join();
            }
            // The sources are disposed only after the threads are joined, so no running loop reads
            // a disposed token.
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

        public void callinfoParse(string str)
        {
            // The fields are split on '+'. For example, "Call+A+B+C+D+id" gives six parts, where
            // [1] is the client, [2] the status, [3] the state, [4] the sub-state and [5] the call
            // id.
            string[] splitVariable = str.Split('+');
            foreach (var arr in splitVariable)
            {
                capp.LogHelper.Info("{0}", arr);
            }
            switch(splitVariable[0])
            {
                case "1writerallowed":
                    BTBCServerState = NamedPipeServerState.Connected;
                    break;
                case "Call":
                    BTBCServerState = NamedPipeServerState.Connected;
                    // Trailing '\0' characters are trimmed because the sender can pad the field. A
                    // name that does not match the enum makes Enum.Parse throw, and the reader
                    // logs and skips the message.
                    callInfo.softclient = (PSoftClients)Enum.Parse(typeof(PSoftClients), splitVariable[1].TrimEnd('\0'));
                    // When both status and state are empty, this is read as no call: Disconnected
                    // and Idle.
                    if (string.IsNullOrEmpty(splitVariable[2]) && string.IsNullOrEmpty(splitVariable[3]))
                    {
                        callInfo.callStatus = PCallStatus.Disconnected;
                        callInfo.callState = PCallState.Idle;
                    }
                    else
                    {
                        callInfo.callStatus = (PCallStatus)Enum.Parse(typeof(PCallStatus), splitVariable[2].TrimEnd('\0'));
                        callInfo.callState = (PCallState)Enum.Parse(typeof(PCallState), splitVariable[3].TrimEnd('\0'));
                    }
                    callInfo.callSubState = (PCallStateSubState)Enum.Parse(typeof(PCallStateSubState), splitVariable[4].TrimEnd('\0'));
                    callInfo.isCallActionQueueAllocated = false; // only important for PC Client to mute/unmute call
                    callInfo.callId = splitVariable[5].TrimEnd('\0');

                    // callInfo is shared between Call and MuteUnMute messages, so fields left
                    // untouched by a MuteUnMute keep their values from the last Call.
                    receivedEventNP(callInfo);


                    break;
                case "MuteUnMute":
                    BTBCServerState = NamedPipeServerState.Connected;
                    callInfo.softclient = (PSoftClients)Enum.Parse(typeof(PSoftClients), splitVariable[1].TrimEnd('\0'));
                    callInfo.callSubState = (PCallStateSubState)Enum.Parse(typeof(PCallStateSubState), splitVariable[2].TrimEnd('\0'));
                    callInfo.isCallActionQueueAllocated = false; // only important for PC Client to mute/unmute call
                    // Only the softclient and sub-state fields are refreshed before this event
                    // fires.
                    receivedMuteNP(callInfo);

                    break;
                default:
                    break;
            }

        }
    }
}
