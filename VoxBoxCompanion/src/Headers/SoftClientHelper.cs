/*
 * Keeps a list of calls, each a CallInfo stored as object, ordered by callState from the highest
 * enum value to the lowest after every add or update. setCallObject is the only method that adds
 * calls. It also replaces a call that has the same client and id, or applies a sub-state to an
 * existing call. The getters treat the head of the list as the current call and can filter by
 * client or by the InCall and Outgoing states. Calls leave the list through the head, through a
 * numeric id, or through a sweep of idle disconnected calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using capp;

namespace VoxBoxCompanion.Headers
{
    internal class SoftClientHelper
    {
        /// <summary>
        /// Last value handed out by the getters or by setCallObject. The removal methods can set it
        /// to a boxed -1.
        /// </summary>
        object current = null;
        PSoftClients softClient;
        /// <summary>
        /// Every stored entry has a non-null callId, because setCallObject adds no other kind.
        /// Lookups rely on this when they call Equals on stored ids.
        /// </summary>
        LinkedList<object> callLinkedList = new LinkedList<object>();

        public SoftClientHelper(PSoftClients sc)
        {
            softClient = sc;
        }
        public SoftClientHelper()
        {
            softClient = PSoftClients.Invalid_Entry;
        }

        /// <summary>
        /// Any exception, such as a cast failure for an object that is not a CallInfo, is logged
        /// and swallowed, so callers never see an error. Example: with calls in states High and Low
        /// held, adding another High call puts it after the first High call, because
        /// OrderByDescending keeps equal keys in insertion order.
        /// </summary>
        public void setCallObject(object callObject)
        {
            try
            {
                // A call already held for the same client and callId is replaced and the list
                // re-sorted, and nothing is added. An empty callId (a direct dial) matches the
                // client's stored direct dial the same way.
                if (callLinkedList.Count > 0 && callObject != null)
                {
                    if (((CallInfo)callObject).callId != null)
                    {
                        for (int i = 0; i < callLinkedList.Count; i++)
                        {
                            if (((CallInfo)callLinkedList.ElementAt(i)).softclient == ((CallInfo)callObject).softclient && ((CallInfo)callLinkedList.ElementAt(i)).callId.Equals(((CallInfo)callObject).callId))
                            {
                                CallInfo temp = (CallInfo)callObject;
                                callLinkedList.Find(callLinkedList.ElementAt(i)).Value = temp;

                                // The replacement may carry a new callState, so the list is sorted
                                // again. Sorting builds a new list, so any list reference obtained
                                // earlier from getAllCallObjects() stops seeing later changes.
                                callLinkedList = new LinkedList<object>(callLinkedList.Cast<CallInfo>().OrderByDescending(x => x.callState).ToList().Cast<object>()); // sorting call objects based on CallState.                                      

                                return;
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(((CallInfo)callObject).callId))
                    {
                        // Any other update without a callId only carries a sub-state: it is applied
                        // to the last active call of that client, or to its last call of any state if
                        // none is active, and nothing is added.
                        LinkedList<object> ActiveCalls = new LinkedList<object>();
                        ActiveCalls = getAllActiveCallObjs(((CallInfo)callObject).softclient);
                        if (ActiveCalls.Count == 0)
                        {
                            ActiveCalls = getAllCallObjects(((CallInfo)callObject).softclient);
                        }
                        if (ActiveCalls.Count == 0)
                        {
                            return;
                        }
                        // Filtered lists keep the main list's order. The last entry is therefore
                        // the chosen client's call with the lowest callState, and among equal
                        // states the one added latest.
                        CallInfo temp = (CallInfo)ActiveCalls.Last.Value;

                        temp.callSubState = ((CallInfo)callObject).callSubState;
                        // The changed value is written back into the node that Find locates. No
                        // re-sort follows, because callState is not changed on this path.
                        callLinkedList.Find(ActiveCalls.Last.Value).Value = temp;
                        return;
                    }
                }
                // A direct dial's empty callId is only added to an empty list; a null callId never is.
                if (callObject != null && ((CallInfo)callObject).callId != null)
                {
                    callLinkedList.AddLast(callObject);
                    // Sorting builds a new list object, so the ordering always holds right after
                    // an add.
                    callLinkedList = new LinkedList<object>(callLinkedList.Cast<CallInfo>().OrderByDescending(x => x.callState).ToList().Cast<object>()); // sorting call objects based on CallState.
                    // current points at the added object even if sorting moved it away from the
                    // head. getCurrentCallObject recomputes current from the head.
                    current = callObject;
                    LogHelper.Debug("[{0:X12}][SoftClientHelper::setCallObject]Calls Count : {1}, Call ID : {2} ", 0, getCallsCount(), getCurrentCallId());
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("[{0:X12}][SoftClientHelper::setCallObject]Exception : {1}", 0, ex.Message);
            }
        }
        /// <summary>
        /// Returns the call with the highest callState, or null when no call is held.
        /// </summary>
        public object getCurrentCallObject()
        {
            if (callLinkedList.Count > 0)
            {
                current = (CallInfo)callLinkedList.First.Value;
            }
            else
            {
                current = null;
            }
            return current;
        }
        /// <summary>
        /// Matches client and id exactly and returns the first hit in sorted order. Returns null
        /// when nothing matches or the list is empty.
        /// </summary>
        public object getCallObject(string callID, PSoftClients Softclient)
        {
            if (callLinkedList.Count > 0)
            {
                for (int i = 0; i < callLinkedList.Count; i++)
                {
                    if ((((CallInfo)callLinkedList.ElementAt(i)).softclient == Softclient) && (((CallInfo)callLinkedList.ElementAt(i)).callId.Equals(callID)))
                    {
                        return (CallInfo)callLinkedList.ElementAt(i);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Returns a new list in sorted order, so adding to or removing from it leaves the held
        /// list unchanged.
        /// </summary>
        public LinkedList<object> getAllCallObjects(PSoftClients softclient)
        {
            LinkedList<object> ActiveCalls = new LinkedList<object>();
            if (callLinkedList.Count > 0)
            {
                for (int i = 0; i < callLinkedList.Count; i++)
                {
                    if (((CallInfo)callLinkedList.ElementAt(i)).softclient == softclient)
                    {
                        ActiveCalls.AddLast(callLinkedList.ElementAt(i));
                    }
                }
            }
            return ActiveCalls;
        }
        /// <summary>
        /// The default Invalid_Entry means all clients. Only InCall and Outgoing count as active.
        /// </summary>
        public LinkedList<object> getAllActiveCallObjs(PSoftClients softclient = PSoftClients.Invalid_Entry)
        {
            LinkedList<object> ActiveCalls = new LinkedList<object>();
            LinkedList<object> allCallObjs = null;
            if (PSoftClients.Invalid_Entry == softclient)
            {
                allCallObjs = callLinkedList;
            }
            else
            {
                allCallObjs = getAllCallObjects(softclient);
            }
            if (allCallObjs.Count > 0)
            {
                for (int i = 0; i < allCallObjs.Count; i++)
                {
                    if (((CallInfo)allCallObjs.ElementAt(i)).callState == PCallState.InCall || ((CallInfo)allCallObjs.ElementAt(i)).callState == PCallState.Outgoing)
                    {
                        ActiveCalls.AddLast(allCallObjs.ElementAt(i));
                    }
                }
            }
            return ActiveCalls;
        }
        /// <summary>
        /// Parses the head call's id. A direct dial's empty id therefore reads as 0.
        /// </summary>
        public int getCurrentCallId()
        {
            int callId;
            if (callLinkedList.Count > 0)
            {
                // An id that is not numeric gives 0, as an empty list does.
                int.TryParse(((CallInfo)callLinkedList.First.Value).callId, out callId);
            }
            else
            {
                callId = 0;
            }
            return callId;
        }
        /// <summary>
        /// When the list is empty, this returns a boxed int -1 instead of a CallInfo, so callers
        /// must check the type before casting. The log line then shows the new head.
        /// </summary>
        public object removeCurrentCallObject()
        {
            if (callLinkedList.Count > 0)
            {
                current = (CallInfo)callLinkedList.First.Value;
                callLinkedList.RemoveFirst();
            }
            else
            {
                current = -1;
            }
            LogHelper.Debug("[{0:X12}][SoftClientHelper::removeCurrentCallObject]Calls Count : {1}, Call ID : {2} ", 0, getCallsCount(), getCurrentCallId());
            return current;
        }
        /// <summary>
        /// Only ids that parse as integers can match, so a call with an empty or non-numeric id
        /// cannot be removed here. The log line is written only when nothing was removed.
        /// </summary>
        public void removeCurrentCallObjectAt(int callId)
        {
            if (callLinkedList.Count > 0)
            {
                for (int i = 0; i < callLinkedList.Count; i++)
                {
                    int id;
                    if (int.TryParse(((CallInfo)callLinkedList.ElementAt(i)).callId, out id) && id == callId)
                    {
                        // Remove deletes the first node whose value equals this one, which is the
                        // node found at index i or an equal one before it.
                        if (callLinkedList.Remove(callLinkedList.ElementAt(i)))
                        {
                            return;
                        }
                    }
                }
            }
            else
            {
                current = -1;
            }
            LogHelper.Debug("[{0:X12}][SoftClientHelper::removeCurrentCallObject]Calls Count : {1}, Call ID : {2} ", 0, getCallsCount(), getCurrentCallId());
        }
        public void clearQueueCallObjects()
        {
            callLinkedList.Clear();
        }
        /// <summary>
        /// The reversed order lasts only until the next add or replacement, which sorts the list
        /// again.
        /// </summary>
        public void reverse()
        {
            callLinkedList = new LinkedList<object>(callLinkedList.Reverse());
        }
        /// <summary>
        /// Removes every call that is both Idle and Disconnected. Example: for [Idle/Disconnected,
        /// Idle/Disconnected, InCall], removing index 0 moves the next call to index 0, and i--
        /// makes the loop check it too.
        /// </summary>
        public void collectQueueGarbage()
        {
            if (callLinkedList.Count > 0)
            {
                for (int i = 0; i < callLinkedList.Count; i++)
                {
                    if (((CallInfo)callLinkedList.ElementAt(i)).callState == PCallState.Idle && ((CallInfo)callLinkedList.ElementAt(i)).callStatus == PCallStatus.Disconnected)
                    {
                        callLinkedList.Remove(callLinkedList.ElementAt(i));
                        i--;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the live list rather than a copy. Adding or replacing a call swaps in a new
        /// list, so this reference can go stale.
        /// </summary>
        public LinkedList<object> getAllCallObjects()
        {
            return callLinkedList;
        }
        public int getCallsCount()
        {
            return callLinkedList.Count;
        }

    }
}
