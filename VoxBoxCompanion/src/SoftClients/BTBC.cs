/*
 * Binds PipeSoftClient to the single BTBCNamedPipeServer: one handler receives both call events
 * and mute events, and actions are written back to the plug-in through startWriter.
 */
using VoxBoxCompanion.Utilities;

namespace VoxBoxCompanion.SoftClients
{
    /// <summary>
    /// BroadSoft Communicator, through its plug-in on BTBCNamedPipeServer's pipes.
    /// </summary>
    public class BTBC : PipeSoftClient
    {
        private static readonly BTBCNamedPipeServer pipeServer = BTBCNamedPipeServer.GetInstance();

        public BTBC()
            : base(handler => pipeServer.receivedEventNP = pipeServer.receivedMuteNP = handler,
                pipeServer.initializePipeServer, pipeServer.unInitializePipeServer, message => pipeServer.startWriter(message))
        {
        }
    }
}
