/*
 * Binds PipeSoftClient to the single CiscoNamedPipeServer: one handler takes call and mute events,
 * and actions are written back to the plug-in through startWriter.
 */
using VoxBoxCompanion.Utilities;

namespace VoxBoxCompanion.SoftClients
{
    /// <summary>
    /// Cisco Jabber, through its plug-in on CiscoNamedPipeServer's pipes.
    /// </summary>
    public class Cisco : PipeSoftClient
    {
        private static readonly CiscoNamedPipeServer pipeServer = CiscoNamedPipeServer.GetInstance();

        public Cisco()
            : base(handler => pipeServer.receivedEventNP = pipeServer.receivedMuteNP = handler,
                pipeServer.initializePipeServer, pipeServer.unInitializePipeServer, message => pipeServer.startWriter(message))
        {
        }
    }
}
