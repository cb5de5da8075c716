/*
 * Static properties hold one set of call values (state, status, soft client, sub-state, id and
 * action) that any code in the assembly can read or overwrite.
 */
namespace VoxBoxCompanion.Headers
{
    internal class CallStateHelper
    {
        public static PCallState callState { get; set; }

        public static PCallStatus callStatus { get; set; }

        public static PSoftClients softClient { get; set; }

        public static PCallStateSubState callSubState { get; set; }

        public static string callId { get; set; }

        public static PAction callAction { get; set; }
    }

}
