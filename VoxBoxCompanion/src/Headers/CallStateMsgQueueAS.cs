using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using capp;

namespace VoxBoxCompanion.Headers
{
    /// <summary>
    /// Single-consumer queue: callers enqueue from any thread and one background task raises
    /// callEvent for each item in arrival order.
    /// </summary>
    public class CallStateMsgQueueAS
    {
        ConcurrentQueue<CallAction> callStateQueue;
        ManualResetEventSlim mres;
        internal bool isRunning;
        internal event MessageQueuedEvent callEvent;

        public CallStateMsgQueueAS()
        {
            callStateQueue = new ConcurrentQueue<CallAction>();
            mres = new ManualResetEventSlim();
            isRunning = true;
            Task.Factory.StartNew(DequeueTask);
        }

        public void DequeueTask()
        {
            while (isRunning)
            {
                LogHelper.Debug("[{0}][CallStateMsgQueueAS::DequeueTask]Dequeue Task running", Constants.connectedDeviceSerial);
                CallAction data;
                data.action = PAction.Unknown;
                data.callId = null;
                // The fields are set before TryDequeue because a struct passed as out must be
                // definitely assigned in C#; TryDequeue overwrites them either way.
                if (callStateQueue.TryDequeue(out data))
                {
                    try
                    {
                        // Items with an Unknown action or a null, empty or "0" callId are dropped
                        // without raising callEvent.
                        if ((data.action != PAction.Unknown) && (!data.callId.Equals("0")) && (!string.IsNullOrEmpty(data.callId)))
                        {
                            callEvent(data);
                        }
                    }
                    catch (System.Exception e)
                    {
                        LogHelper.Debug("[{0}][CallStateMsgQueueAS::DequeueTask]Exception caught in Dequeue Task callevent", Constants.connectedDeviceSerial);
                        LogHelper.Exception(e);
                    }
                }
                else
                {
                    try
                    {
                        LogHelper.Debug("[{0}][CallStateMsgQueueAS::DequeueTask]Dequeue Task waiting", Constants.connectedDeviceSerial);
                        // Wait parks the task until Enqueue calls Set, then Reset clears the
                        // signal before the queue is read again, so an item enqueued after the
                        // failed TryDequeue is never missed. An exception thrown while waiting is
                        // logged and the loop goes round again.
                        mres.Wait();
                        mres.Reset();
                    }
                    catch (System.Exception e)
                    {
                        LogHelper.Debug("[{0}][CallStateMsgQueueAS::DequeueTask]Exception caught in Dequeue Task mres", Constants.connectedDeviceSerial);
                        LogHelper.Exception(e);
                    }
                }
            }
        }

        public void Enqueue(CallAction obj)
        {
            // Enqueue before Set, so the woken task finds the item when it retries TryDequeue.
            callStateQueue.Enqueue(obj);
            mres.Set();
        }

        public void stop()
        {
            // Clearing isRunning alone does not wake a task blocked in Wait; the Dispose that
            // follows makes that wait end in a logged exception.
            isRunning = false;
            mres.Dispose();
        }
    }
}
