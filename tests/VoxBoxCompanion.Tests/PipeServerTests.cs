/*
 * Plays a soft client's plug-in against the Cisco and BTBC pipe servers. Each test connects to the
 * heartbeat pipe, sends "HB", then opens the reader pipe (prefix plus "pipe2") and writes
 * plus-separated messages. The servers' receivedEventNP and receivedMuteNP handlers add to two
 * blocking collections, and Take waits on those for what was parsed. The servers are shared
 * instances from GetInstance, so every test shuts down the servers it started. A last test runs
 * ReadString over a memory stream.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VoxBoxCompanion.Headers;
using VoxBoxCompanion.Utilities;
using Xunit;

namespace VoxBoxCompanion.Tests
{
    /// <summary>
    /// The test is the soft client's plug-in on the real pipes: it beats on the heartbeat pipe and
    /// writes call messages on the reader pipe. The answer pipe (PID message, actions) is a
    /// message-mode pipe, which Mono does not have, so its writer thread fails here.
    /// </summary>
    public class PipeServerTests
    {
        /// <summary>
        /// Receives what receivedEventNP delivers; _mutes receives what receivedMuteNP delivers.
        /// Take blocks on these for up to 5 s.
        /// </summary>
        private readonly BlockingCollection<CallInfo> _calls = new BlockingCollection<CallInfo>();
        private readonly BlockingCollection<CallInfo> _mutes = new BlockingCollection<CallInfo>();

        /// <summary>
        /// Opens an outbound-only client to the local machine's pipe. Connect throws a
        /// TimeoutException if no server is listening within the timeout.
        /// </summary>
        internal static NamedPipeClientStream Connect(string name, int timeout = 5000)
        {
            var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out);
            pipe.Connect(timeout);
            return pipe;
        }

        /// <summary>
        /// The ASCII bytes are written with no separator or length prefix, and Flush pushes them
        /// out before the pause.
        /// </summary>
        private static void Send(Stream pipe, string message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            // One message per read of the server.
            Thread.Sleep(200);
        }

        /// <summary>
        /// TryTake returns false after 5000 ms, so a message that never arrives fails the assert
        /// instead of hanging the test.
        /// </summary>
        private CallInfo Take(BlockingCollection<CallInfo> received)
        {
            CallInfo call;
            Assert.True(received.TryTake(out call, 5000), "nothing reached the handler");
            return call;
        }

        /// <summary>
        /// Heartbeat, then a Call and a MuteUnMute message; returns the reader pipe.
        /// </summary>
        private Stream CallAndMute(string prefix, Stream heartbeat)
        {
            Send(heartbeat, "HB");
            Stream reader = Connect(prefix + "pipe2");
            // Fields in order: message type, client, status, state, substate and call id, so "42"
            // becomes callId.
            Send(reader, "Call+Cisco+Connected+InCall+UnMuted+42");
            CallInfo call = Take(_calls);
            Assert.Equal(PSoftClients.Cisco, call.softclient);
            Assert.Equal(PCallStatus.Connected, call.callStatus);
            Assert.Equal(PCallState.InCall, call.callState);
            Assert.Equal(PCallStateSubState.UnMuted, call.callSubState);
            Assert.Equal("42", call.callId);

            // MuteUnMute carries no call id, yet the asserts expect "42", the id of the call sent
            // just before.
            Send(reader, "MuteUnMute+Cisco+Muted");
            CallInfo mute = Take(_mutes);
            Assert.Equal(PCallStateSubState.Muted, mute.callSubState);
            Assert.Equal("42", mute.callId);
            return reader;
        }

        /// <summary>
        /// An unknown client and a Call with too few fields reach no handler; the next call does.
        /// </summary>
        private void MalformedOnesAreIgnored(Stream reader)
        {
            Send(reader, "Call+Nokia+Connected+InCall+UnMuted+43");
            Send(reader, "Call+Cisco+Connected");
            // This message has six fields, with the status and substate fields empty.
            Send(reader, "Call+Cisco+++Idle+44");
            // The collection is a FIFO queue by default, so anything added for the first two
            // messages would come out first and fail the "44" check. The empty status field comes
            // out as Disconnected.
            CallInfo call = Take(_calls);
            Assert.Equal("44", call.callId);
            Assert.Equal(PCallState.Idle, call.callState);
            Assert.Equal(PCallStatus.Disconnected, call.callStatus);
            // Confirms that nothing beyond the "44" call was added.
            Assert.Empty(_calls);
        }

        [Fact]
        public void CiscoPlugInMessagesReachTheHandlersAndMalformedOnesAreIgnored()
        {
            CiscoNamedPipeServer server = CiscoNamedPipeServer.GetInstance();
            // Handlers are set before initializePipeServer. The finally block shuts the shared
            // instance down even when an assertion throws.
            server.receivedEventNP = _calls.Add;
            server.receivedMuteNP = _mutes.Add;
            server.initializePipeServer();
            try
            {
                // The nested usings dispose the reader pipe, then the heartbeat pipe, before the
                // server is shut down.
                using (Stream heartbeat = Connect("drataviavoxboxciscoheartbeatpipe"))
                using (Stream reader = CallAndMute("drataviavoxboxcisco", heartbeat))
                {
                    MalformedOnesAreIgnored(reader);
                }
            }
            finally
            {
                server.unInitializePipeServer();
            }
        }

        [Fact]
        public void BtbcPlugInMessagesReachTheHandlersAndMalformedOnesAreIgnored()
        {
            BTBCNamedPipeServer server = BTBCNamedPipeServer.GetInstance();
            server.receivedEventNP = _calls.Add;
            server.receivedMuteNP = _mutes.Add;
            server.initializePipeServer();
            try
            {
                using (Stream heartbeat = Connect("drataviavoxboxbtbcheartbeatpipe"))
                using (Stream reader = CallAndMute("drataviavoxboxbtbc", heartbeat))
                {
                    MalformedOnesAreIgnored(reader);
                }
            }
            finally
            {
                server.unInitializePipeServer();
            }
        }

        [Fact]
        public void ShutdownEndsTheHeartbeatOfAPlugInThatWentSilent()
        {
            CiscoNamedPipeServer cisco = CiscoNamedPipeServer.GetInstance();
            BTBCNamedPipeServer btbc = BTBCNamedPipeServer.GetInstance();
            cisco.initializePipeServer();
            btbc.initializePipeServer();
            using (Stream ciscoHeartbeat = Connect("drataviavoxboxciscoheartbeatpipe"))
            using (Stream btbcHeartbeat = Connect("drataviavoxboxbtbcheartbeatpipe"))
            {
                Send(ciscoHeartbeat, "HB");
                Send(btbcHeartbeat, "HB");
                // Past the 15 s heartbeat timeout, with both plug-ins still connected.
                Thread.Sleep(16000);
                // The shutdown calls run while both clients are still connected. Wait returns
                // false after 5 s, so a hang fails the assert instead of stalling the run.
                Assert.True(Task.Run(() => cisco.unInitializePipeServer()).Wait(5000), "Cisco's shutdown hangs");
                Assert.True(Task.Run(() => btbc.unInitializePipeServer()).Wait(5000), "BTBC's shutdown hangs");
            }
        }

        [Fact]
        public void ReadStringGivesTheBytesReadOnly()
        {
            // The stream holds exactly two bytes, so the result must be "HB" with nothing added
            // after them.
            var stream = new StreamString(new MemoryStream(Encoding.ASCII.GetBytes("HB")));
            Assert.Equal("HB", stream.ReadString(CancellationToken.None).Result);
        }
    }
}
