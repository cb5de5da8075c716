/*
 * Bridges a USB call-control device and desktop soft clients: it registers wrappers for the soft
 * clients whose processes are running, mirrors the current call onto the device's hook, ring, hold
 * and mute lights, and turns the device's button reports into call actions. Soft clients report
 * calls through setCallInfo, which stores them in a shared helper, repaints the device from the
 * current call and hands the single shared action queue to the client that owns that call. Device
 * input arrives through the UsbManager event, is decoded in _usbManager_OnInputReport and is
 * enqueued on that same queue. InitializeHidManagement must run first to attach the manager, a
 * repeating two-minute timer re-registers or re-initializes running clients, and
 * unInitializeSoftClient with Invalid_Entry tears everything down. All state is static and is
 * touched from the caller's thread, from timer threads and from the threads started after a failed
 * registration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using UsbLibrary;
using VoxBoxCompanion.SoftClients;
using VoxBoxCompanion.Headers;


namespace VoxBoxCompanion.Utilities
{
    /// <summary>
    /// Holds no instance state: every member is static, so the registered clients, the action queue
    /// and the running flags are shared by all callers for the life of the process.
    /// </summary>
    class HIDManagementInterface
    {
        /************* HID Management Variables *****************/
        private static CallStateMsgQueueAS callStateQueue = null;
        /// <summary>
        /// Scratch reference to the wrapper that the most recent method worked on; it is reassigned
        /// before each use and is not a record of which client owns the current call.
        /// </summary>
        private static SoftClientInterface softClientObj = null;
        /// <summary>
        /// Registered wrappers keyed by client, at most one per client since every add is guarded
        /// by ContainsKey. An entry is added before register is tried and stays even if
        /// registration throws, which is what lets tryRegister and checkForSCDisconnection retry it
        /// later.
        /// </summary>
        private static Dictionary<PSoftClients,SoftClientInterface> softClientsList = new Dictionary<PSoftClients,SoftClientInterface>();
        /// <summary>
        /// Running flags for the four client processes, written only by checkAnySoftClientRunning
        /// and read by initializeSoftClient; each call to the checker clears all four first, so
        /// only clients found by the latest check get initialized.
        /// </summary>
        private static bool isSkypeProcessRunning = false;
        private static bool isAvayaProcessRunning = false;
        private static bool isCiscoProcessRunning = false;
        private static bool isBTBCProcessRunning = false;
        private static UsbManager _usbManager = null;
        /// <summary>
        /// Shared store of call objects from every client; its current call decides what the device
        /// shows and which client receives the action queue.
        /// </summary>
        private static SoftClientHelper softclientHelper = new SoftClientHelper();
        /// <summary>
        /// Number of timed attempts reRegister makes before giving up on a client.
        /// </summary>
        private static int MAX_RE_REGISTER_COUNT = 4;
        
        /// <summary>
        /// Repeating two-minute timer that drives checkForSCDisconnection; created by
        /// startDisconnectionCheck and disabled by stopDisconnectionCheck.
        /// </summary>
        private static System.Timers.Timer SoftClientDisconnectionTimer;

        /// <summary>
        /// Must run before any method that relies on _usbManager: setCurrentCallAppearance skips
        /// its work while it is null, but isDeviceIdle, resetTelstar and setCurrentSubState
        /// dereference it directly.
        /// </summary>
        public static void InitializeHidManagement()
        {
            _usbManager = UsbManager.Instance;
            // Device events are filtered in _usbManager_OnDeviceEvent, so only data reports from
            // the current device reach the input decoder.
            _usbManager.OnDeviceEvent += new OnHidUpdateEvent(_usbManager_OnDeviceEvent);
            // Starting the check here means clients that are already running get picked up within
            // two minutes even if initializeSoftClient is never called for them, because
            // checkForSCDisconnection initializes any running client not yet listed.
            startDisconnectionCheck();
        }

        /*This function is necessary to init softclient object. Softclient obj is a raw instance. Register method of each object abstract layer will initiate registeration.
         *Initialize call state queue needs to be created here if not exist
         * */
        public static void initializeSoftClient(PSoftClients sc)
        {
            //initialize call queue if not exist
            if (callStateQueue == null)
            {
                // The queue is created once and reused by every client; allocateSoftClientQ later
                // attaches it to whichever client owns the current call.
                callStateQueue = new CallStateMsgQueueAS();
            }
            // The flag comes from the last checkAnySoftClientRunning call, not a fresh process
            // check; with sc of Invalid_Entry every client found by that check is set up,
            // otherwise only the named one.
            if (isSkypeProcessRunning)
            {
                if (sc == PSoftClients.Skype || sc == PSoftClients.Invalid_Entry)
                {
                    //Add softclient to list
                    if (!softClientsList.ContainsKey(PSoftClients.Skype))
                    {
                        // The wrapper is added before register is attempted, so a throwing
                        // register leaves the entry in place for the retry path, whose tryRegister
                        // acts only on listed clients.
                        softClientsList.Add(PSoftClients.Skype, new SkypeWrapper());

                        //initialize softclient object
                        softClientObj = softClientsList[PSoftClients.Skype];
                        try
                        {
                            softClientObj.register();
                            capp.LogHelper.Info("[{0}][HIDManagementInterface::initializeSoftClient]Skype Loaded Successfully", Constants.connectedDeviceSerial);
                        }
                        catch (Exception)
                        {
                            // A failed registration is unregistered with reason Invalid, then a
                            // new thread runs reRegister, which only arms a 30-second one-shot
                            // timer and returns, so that thread ends at once.
                            softClientObj.unregister(SoftclientCloseReason.Invalid);
                            (new Thread(() => { reRegister(PSoftClients.Skype); })).Start();
                        }
                    }
                }
            }
            if (isAvayaProcessRunning)
            {
                // Same steps as the block above, for the next client: add if absent, register, and
                // on failure unregister and schedule retries.
                if (sc == PSoftClients.Avaya || sc == PSoftClients.Invalid_Entry)	//if request is for avaya or generic request.
                {
                    //Add softclient to list
                    if (!softClientsList.ContainsKey(PSoftClients.Avaya))
                    {
                        softClientsList.Add(PSoftClients.Avaya, new AvayaWrapper());

                        //initialize softclient object
                        softClientObj = softClientsList[PSoftClients.Avaya];
                        try
                        {
                            softClientObj.register();
                            capp.LogHelper.Info("[{0}][HIDManagementInterface::initializeSoftClient]Avaya Loaded Successfully",Constants.connectedDeviceSerial);
                        }
                        catch (Exception)
                        {
                            softClientObj.unregister(SoftclientCloseReason.Invalid);
                            (new Thread(() => { reRegister(PSoftClients.Avaya); })).Start();
                        }
                    }
                }
            }
            // Same add, register and retry sequence for the third client.
            if (isCiscoProcessRunning)
            {
                if (sc == PSoftClients.Cisco || sc == PSoftClients.Invalid_Entry)
                {
                    //Add softclient to list
                    if (!softClientsList.ContainsKey(PSoftClients.Cisco))
                    {
                        softClientsList.Add(PSoftClients.Cisco, new SoftClients.Cisco());
                        //initialize softclient object
                        softClientObj = softClientsList[PSoftClients.Cisco];
                        try
                        {
                            softClientObj.register();
                            capp.LogHelper.Info("[{0}][HIDManagementInterface::initializeSoftClient]Cisco Loaded Successfully", Constants.connectedDeviceSerial);
                        }
                        catch (Exception)
                        {
                            softClientObj.unregister(SoftclientCloseReason.Invalid);
                            (new Thread(() => { reRegister(PSoftClients.Cisco); })).Start();
                        }
                    }
                }
            }
            // Same add, register and retry sequence for the fourth client.
            if (isBTBCProcessRunning)
            {
                if (sc == PSoftClients.BTBC || sc == PSoftClients.Invalid_Entry)
                {
                    //Add softclient to list
                    if (!softClientsList.ContainsKey(PSoftClients.BTBC))
                    {
                        softClientsList.Add(PSoftClients.BTBC, new SoftClients.BTBC());

                        //initialize softclient object
                        softClientObj = softClientsList[PSoftClients.BTBC];
                        try
                        {
                            softClientObj.register();
                            capp.LogHelper.Info("[{0}][HIDManagementInterface::initializeSoftClient]Btbc Loaded Successfully", Constants.connectedDeviceSerial);
                        }
                        catch (Exception)
                        {
                            softClientObj.unregister(SoftclientCloseReason.Invalid);
                            (new Thread(() => { reRegister(PSoftClients.BTBC); })).Start();
                        }
                    }
                }
            }
        }

        /*this function needs to be called whenever a requirement to check softclient running is there.
         *specific softclient given ; check for specific softclient per given argument
         *Invalid_Entry ; check for all softclients and return true if atleast one is running.
         * */
        public static bool checkAnySoftClientRunning(PSoftClients softclient = PSoftClients.Invalid_Entry)
        {
            // All four flags are cleared first, so a check for one client also wipes the others;
            // for example, with all four processes open, a check for one named client leaves only
            // that client's flag true, and a following initializeSoftClient(Invalid_Entry) sets up
            // that client alone.
            isSkypeProcessRunning = false;
            isAvayaProcessRunning = false;
            isCiscoProcessRunning = false;
            isBTBCProcessRunning = false;

            switch (softclient)
            {
                case PSoftClients.Avaya:
                    // Each client maps to a fixed process name; a match sets just that client's
                    // flag and returns true at once.
                    if (isSoftClientRunning("onexcui"))
                    {
                        isAvayaProcessRunning = true;
                        return true;
                    }
                    break;
                case PSoftClients.BTBC:
                    if (isSoftClientRunning("communicator"))
                    {
                        isBTBCProcessRunning = true;
                        return true;
                    }
                    break;
                case PSoftClients.Cisco:
                    if (isSoftClientRunning("ciscojabber"))
                    {
                        isCiscoProcessRunning = true;
                        return true;
                    }
                    break;
                case PSoftClients.Skype:
                    if (isSoftClientRunning("skype"))
                    {
                        isSkypeProcessRunning = true;
                        return true;
                    }
                    break;
                // The generic request probes all four processes without returning early, so every
                // running client's flag is set, and the result is true when at least one was
                // found.
                case PSoftClients.Invalid_Entry:
                    if (isSoftClientRunning("skype"))
                    {
                        isSkypeProcessRunning = true;
                    }
                    if (isSoftClientRunning("onexcui"))
                    {
                        isAvayaProcessRunning = true;
                    }
                    if (isSoftClientRunning("ciscojabber"))
                    {
                        isCiscoProcessRunning = true;
                    }

                    if (isSoftClientRunning("communicator"))
                    {
                        isBTBCProcessRunning = true;
                    }

                    return (isSkypeProcessRunning || isAvayaProcessRunning || isCiscoProcessRunning || isBTBCProcessRunning);
            }
            // Reached when the named client's process is absent or the value has no case; all
            // flags stay cleared.
            return false;
        }

        public static bool isSoftClientRunning(string softclient)
        {
            // GetProcessesByName takes the name without the .exe extension and returns an empty
            // array when nothing matches, so the result is true for one or more running instances.
            Process[] getsoftclients = Process.GetProcessesByName(softclient);
            return getsoftclients.Length > 0;
        }

        /// <summary>
        /// Paints the device from one call; a connected serial, an attached manager and no firmware
        /// update in progress are all required, otherwise nothing changes, mute included.
        /// </summary>
        public static void setCurrentCallAppearance(CallInfo callInfo)
        {
            /*Each softclient module will provide two fields, callState & callSubState.
             * the values assigned to each field will define the appearance on the device.
            */
            if (!String.IsNullOrEmpty(Constants.connectedDeviceSerial))              //if usbdevice found
            {
                if (_usbManager != null && !Constants.firmwareUpdateInProgress)
                {     //if some device is connected
                    // Only the lights named in a case change: Incoming turns ring on but leaves
                    // hook and hold as they were, and Outgoing turns only hook on. A state with no
                    // case changes no light here but still reaches the mute update.
                    switch (callInfo.callState)
                    {
                        case PCallState.Incoming:                   //Toggle Ring Flash
                            _usbManager.ToggleRing(Constants.connectedDeviceSerial, true);

                            break;
                        case PCallState.Outgoing:
                            _usbManager.ToggleHook(Constants.connectedDeviceSerial, true);

                            break;
                        case PCallState.InCall:                     //Set off-hook LED or call in progress
                            _usbManager.ToggleHook(Constants.connectedDeviceSerial, true);
                            _usbManager.ToggleRing(Constants.connectedDeviceSerial, false);
                            _usbManager.ToggleHold(Constants.connectedDeviceSerial, false);
                            break;
                        // A held call turns hook and ring off and turns the hold light on. InCall
                        // and Idle turn hold off again.
                        case PCallState.Held:
                            _usbManager.ToggleHook(Constants.connectedDeviceSerial, false);
                            _usbManager.ToggleRing(Constants.connectedDeviceSerial, false);
                            _usbManager.ToggleHold(Constants.connectedDeviceSerial, true);
                            break;
                        case PCallState.Idle:
                            _usbManager.ToggleRing(Constants.connectedDeviceSerial, false);
                            _usbManager.ToggleHook(Constants.connectedDeviceSerial, false);
                            _usbManager.ToggleHold(Constants.connectedDeviceSerial, false);
                            break;
                    }
                    // Mute is applied after the call-state lights and under the same guards, since
                    // setCurrentSubState has none of its own.
                    setCurrentSubState(callInfo);
                }
            }
        }

        /* This function sets for call substate */
        public static void setCurrentSubState(CallInfo callInfo)
        {

            // Substates other than Muted and UnMuted leave the mute light unchanged. Callers must
            // already have checked the manager and serial, because _usbManager is dereferenced
            // directly.
            switch (callInfo.callSubState)
            {
                case PCallStateSubState.Muted:
                    _usbManager.ToggleMute(Constants.connectedDeviceSerial, true);
                    break;

                case PCallStateSubState.UnMuted:
                    _usbManager.ToggleMute(Constants.connectedDeviceSerial, false);
                    break;
                default:
                    break;
            }
        }

        /*This is the main function for redirecting call info objects sent by each soft client.  This function also contains queuing 
        * functionality. All the logic to provide appearence to CTI device and soft clients are included in this function.
        */
        public static void setCallInfo(CallInfo call)
        {

            //Checks if the call list is empty or not
            capp.LogHelper.Info("[{0}][HIDManagementInterface::setCallInfo]Calls Count : {1}", Constants.connectedDeviceSerial,softclientHelper.getCallsCount());
            capp.LogHelper.Debug("[{0}][HIDManagementInterface::setCallInfo]Call ID : {3}, Call State: {1} , Call SubState : {2}",Constants.connectedDeviceSerial, call.callState, call.callSubState, call.callId);
            // This first pass runs before the report is stored, so it compares against the call
            // that was current until now; that lets an ending or held current call repaint the
            // device while it is still the stored current call.
            if (softclientHelper.getCallsCount() > 0)
            {

                try
                {

                    switch (call.callState)
                    {
                        case PCallState.Idle:
                            // Forcing UnMuted means a call that ends while muted also clears the
                            // mute light along with ring, hook and hold. Only a Disconnected
                            // report for the current call does this; an Idle report for another
                            // call changes nothing here.
                            if (call.callStatus == PCallStatus.Disconnected && checkSameCalls(call, (CallInfo)softclientHelper.getCurrentCallObject()))
                            {
                                call.callSubState = PCallStateSubState.UnMuted;
                                setCurrentCallAppearance(call);
                            }
                            break;
                        case PCallState.Held:
                            // A Held report for the current call turns hook and ring off and hold
                            // on before the report is stored.
                            if (checkSameCalls(call, (CallInfo)softclientHelper.getCurrentCallObject()))
                            {   //if incoming hold call
                                setCurrentCallAppearance(call);
                            }
                            break;
                        // Other states, InCall included, are painted only by the general update
                        // after the report is stored.
                        default:
                        case PCallState.InCall:
                            break;
                    }
                }
                catch (NullReferenceException ex)
                {
                    // A null current call makes checkSameCalls throw; the exception is only logged
                    // and processing carries on to store the report.
                    capp.LogHelper.Info("[{0}][HIDManagementInterface::setCallInfo]{1}", Constants.connectedDeviceSerial,ex.Message);
                }
            }

            // The report is stored before anything below reads the current call, so the later
            // checks see the helper's updated view; collectQueueGarbage follows on every report.
            softclientHelper.setCallObject(call);     // Adds call to the list
            softclientHelper.collectQueueGarbage();

            // A report with no call ID that matches the current call but not its state was stored
            // as a mute change only. Only the mute light is updated, with the same guards as the
            // other lights, and queue ownership is left as it is. A direct dial's report, stored
            // as the current call, goes on to the general update below.
            if (String.IsNullOrEmpty(call.callId) && softclientHelper.getCallsCount() > 0 && checkSameCalls(call, (CallInfo)softclientHelper.getCurrentCallObject())
                && call.callState != ((CallInfo)softclientHelper.getCurrentCallObject()).callState)
            {
                if (_usbManager != null && !Constants.firmwareUpdateInProgress && !String.IsNullOrEmpty(Constants.connectedDeviceSerial))
                    setCurrentSubState(call);
                return;
            }

            // Queue ownership follows the current call: its client gets the shared action queue,
            // every other client loses it, and then the device is repainted from that call. For
            // example, if the current call is a held call, its client keeps the queue and the
            // device shows hold on with hook and ring off.
            if (softclientHelper.getCallsCount() > 0)
            {
                allocateSoftClientQ(((CallInfo)softclientHelper.getCurrentCallObject()).softclient);
                setCurrentCallAppearance((CallInfo)softclientHelper.getCurrentCallObject());
            }
            return;
        }

        /* Function gets two callstateobjects. call1 is one received from soft clieint. call2 is the one in current list.
         * Returns true if two obj are same. Otherwise false. 
         */
        public static bool checkSameCalls(CallInfo call1, CallInfo call2)
        {
            //if call ID is null,  it means it is either a direct dial or direct dial outgoing disconnected call. 
            //To check if it is same call we need to check if they are same soft client and their call ID
            if (String.IsNullOrEmpty(call1.callId) || String.IsNullOrEmpty(call2.callId))
            {
                // With either ID empty only the clients are compared, so a report with no ID
                // matches any stored call from the same client, with or without an ID. A null
                // argument throws NullReferenceException.
                return (call1.softclient == call2.softclient);
            }
            else
            {
            	// With both IDs present, String.Equals compares them ordinally and
            	// case-sensitively, and the clients must also match, so the same ID coming from
            	// two clients counts as two different calls.
            	return (call1.callId.Equals(call2.callId) && call1.softclient == call2.softclient);
            }
        }

        
        /* Allocates callInfoQueue as callstate action queue to associated softclient.Each outgoing call has queue allocated until
         * they are end. Queue gets deallocated when operation is done.
         */
        public static void allocateSoftClientQ(PSoftClients softclient)
        {
            try
            {
                // Releases and attaches in a single pass, so after a run without exceptions only
                // the named client can hold the queue. If that client is not registered, every
                // client releases it and none gets it; an exception stops the loop partway and is
                // only logged. softClientObj is left pointing at the last client visited.
                foreach (PSoftClients item in softClientsList.Keys)
                {
                    if (item != softclient)
                    {
                        softClientObj = softClientsList[item];
                        if (softClientObj.isCallStateActionQAllocated())
                        {
                            softClientObj.removeMessageQueue();
                        }
                    }
                    else if (item == softclient)
                    {
                        softClientObj = softClientsList[item];
                        if (!softClientObj.isCallStateActionQAllocated())
                        {
                            // The same shared queue instance is handed out each time, so actions
                            // decoded from the device go to whichever client owns the current
                            // call.
                            softClientObj.setMessageQueue(callStateQueue);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                capp.LogHelper.Info("[{0}][HIDManagementInterface::allocateSoftClientQ]Exception Message: {1}",Constants.connectedDeviceSerial, ex.Message);
            }
        }

        /* This function checks if device is same in idle state or not.  */
        public static bool isDeviceIdle()
        {
            // No connected serial counts as idle; the short-circuit keeps the manager from being
            // asked about an empty serial, though _usbManager must already be set.
            return ((String.IsNullOrEmpty(Constants.connectedDeviceSerial)) ||  _usbManager.isDeviceinIdleState(Constants.connectedDeviceSerial));
        }
        /*Handles device inputs. Device inputs are retrieved and mapped from UsbManager class
         * firstvalue is message from device.
         */
        private static void _usbManager_OnInputReport(string serial, byte[] dataBytes)
        {
            if (serial == null || dataBytes == null)
            {
                return;
            }

            // Bytes become upper-case hex pairs: {0x12, 0x03} gives "12-03", then "12 03", then
            // ["12", "03"], so each report byte is compared as a two-character string. The first
            // byte picks the report kind and the second the action.
            var hex = BitConverter.ToString(dataBytes).Replace("-", " ");

            var result = hex.Split(' ');

            // Call-status reports are acted on only while a call is stored, since every action is
            // tagged with the current call's ID.
            if ((result[0].Equals("12")) && softclientHelper.getCallsCount() > 0)     //call status report
            {
                
                {
                    switch (result[1])
                    {
                        case "01":              //answer
                            // Answer is queued only when the current call is still ringing, that
                            // is Incoming with an Idle substate. UnMute is queued after it in
                            // every case, so this report during a muted call unmutes it.
                            if ((((CallInfo)softclientHelper.getCurrentCallObject()).callState == PCallState.Incoming) && (((CallInfo)softclientHelper.getCurrentCallObject()).callSubState == PCallStateSubState.Idle))
                            {
                                capp.LogHelper.Info("[{0}][HIDManagementInterface::_usbManager_OnInputReport]Device ANSWERED call report 12-01",Constants.connectedDeviceSerial);
                                callStateQueue.Enqueue(new CallAction() { action = PAction.Answer, callId = softclientHelper.getCurrentCallId().ToString() });
                            }
                            callStateQueue.Enqueue(new CallAction() { action = PAction.UnMute, callId = softclientHelper.getCurrentCallId().ToString() });
                            break;

                        case "00":              //end
                            capp.LogHelper.Info("[{0}][HIDManagementInterface::_usbManager_OnInputReport]Device ENDED call report 12-00", Constants.connectedDeviceSerial);
                            callStateQueue.Enqueue(new CallAction() { action = PAction.EndCall, callId = softclientHelper.getCurrentCallId().ToString() });
                            break;

                        case "03":  //mute
                            // The report carries no target state, so the action is the opposite of
                            // the current call's stored substate: Muted queues UnMute, and any
                            // other substate queues Mute.
                            if (((CallInfo)softclientHelper.getCurrentCallObject()).callSubState == PCallStateSubState.Muted)
                            {
                                capp.LogHelper.Info("[{0}][HIDManagementInterface::_usbManager_OnInputReport]Device UN-MUTED call report 12-03", Constants.connectedDeviceSerial);
                                callStateQueue.Enqueue(new CallAction() { action = PAction.UnMute, callId = softclientHelper.getCurrentCallId().ToString() });
                            }
                            else
                            {
                                capp.LogHelper.Info("[{0}][HIDManagementInterface::_usbManager_OnInputReport]Device MUTED call report 12-03", Constants.connectedDeviceSerial);
                                callStateQueue.Enqueue(new CallAction() { action = PAction.Mute, callId = softclientHelper.getCurrentCallId().ToString() });
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            else if (result[0].Equals("11") && result[1].Equals("01"))
            {
                capp.LogHelper.Debug("Got Device call status notification");
            }
        }

        private static void _usbManager_OnDeviceEvent(HidUpdateEvent args)
        {
            // Only DataReceived is handled, and only for the serial that DeviceQueue reports as
            // current, so reports from other attached devices are dropped; LastReport supplies the
            // raw bytes.
            DeviceInfo device = args.Device;
            HidEventType eventType = args.EventType;

           switch (eventType)
            {
                case HidEventType.DataReceived:
                    if (device.SerialNumber.Equals(Headers.DeviceQueue.GetInstance().getCurrentSerialNumber()))
                    {
                        _usbManager_OnInputReport(device.SerialNumber, device.LastReport);
                    }
                    break;

                default:
                    break;
            }
        }

        ///* When Devices is Plugged in.*/
        public static void AddDevice(DeviceInfo deviceInfo)
        {
            capp.LogHelper.Info("[{0}][HidMgmt::OnDeviceArrival]Device added in application", deviceInfo.SerialNumber);
            // Repaints only when the arriving device is the current one and a call is stored, so
            // plugging it in mid-call restores its lights; setCurrentCallAppearance still needs
            // Constants.connectedDeviceSerial to be set.
            if (deviceInfo.SerialNumber.Equals(Headers.DeviceQueue.GetInstance().getCurrentSerialNumber()) && softclientHelper.getCallsCount() > 0)
            {
                setCurrentCallAppearance((CallInfo)softclientHelper.getCurrentCallObject());
            }
        }

        /*  when commlink ends/ removed. */
        public static void RemoveDevice(DeviceInfo deviceInfo)
        {
            capp.LogHelper.Info("[{0}][HidMgmt::OnDeviceRemoval]Device removed", deviceInfo.SerialNumber);
            // The repaint runs when the removed device is not the current one and a call is
            // stored, refreshing the current device's lights from the current call.
            if (!deviceInfo.SerialNumber.Equals(Headers.DeviceQueue.GetInstance().getCurrentSerialNumber()) && softclientHelper.getCallsCount() > 0)
            {
                setCurrentCallAppearance((CallInfo)softclientHelper.getCurrentCallObject());
            }
        }

        /*  This function attempts reregistering the soft client for limited amount of time. 
         */
        public static void reRegister(PSoftClients softclient)
        {
            int reRegisterCounter = 0;
            // Makes up to MAX_RE_REGISTER_COUNT attempts, one per 30-second tick. Each tick
            // counts, calls tryRegister, and either stops and disposes the timer on success or on
            // the fourth attempt, or re-arms it; a client that never registers is given up about
            // two minutes after the first failure.
            System.Timers.Timer aTimer = new System.Timers.Timer(30000);
            aTimer.Elapsed += new System.Timers.ElapsedEventHandler((source, e) => { reRegisterCounter++; if (tryRegister(softclient) || reRegisterCounter == MAX_RE_REGISTER_COUNT) { aTimer.Enabled = false; aTimer.Stop(); aTimer.Dispose(); } else { aTimer.Enabled = true; }; });
            // With AutoReset false each tick waits for the handler to re-enable the timer, so
            // attempts never overlap.
            aTimer.AutoReset = false;
            aTimer.Enabled = true;
        }
        /* More helper function to the above func
         */
        public static bool tryRegister(PSoftClients softclient)
        {
            // Retries only clients already listed, and only while their process runs; that process
            // check also clears the other clients' running flags as a side effect.
            if (softClientsList.ContainsKey(softclient))
            {
                if (checkAnySoftClientRunning(softclient))
                {
                    softClientObj = softClientsList[softclient];
                    try
                    {
                        softClientObj.register();
                        capp.LogHelper.Info("[{0}][HIDManagementInterface::tryRegister]Retrying register {1}", Constants.connectedDeviceSerial, softclient);

                        return true;
                    }
                    catch (Exception)
                    {
                        // A failed attempt returns false without logging or unregistering, leaving
                        // the wrapper listed for the next try.
                        return false;
                    }
                }
            }

            return false;
        }

        /* For the failed softclients, set an timer of 2 minutes and check for disconnection and a call status.
         */
        public static void startDisconnectionCheck()
        {
            // 120000 ms gives a two-minute interval; AutoReset keeps its default of true, so the
            // check repeats until stopDisconnectionCheck. The Elapsed handler runs on a
            // thread-pool thread.
            SoftClientDisconnectionTimer = new System.Timers.Timer(120000);
            if (SoftClientDisconnectionTimer != null)
            {
                SoftClientDisconnectionTimer.Elapsed += new System.Timers.ElapsedEventHandler((source, e) => { checkForSCDisconnection();});
                capp.LogHelper.Info("[{0}][HIDManagementInterface::startDisconnectionCheck]Started", Constants.connectedDeviceSerial);
                SoftClientDisconnectionTimer.Enabled = true;
                
            }
        }

        public static void stopDisconnectionCheck()
        {
            if (SoftClientDisconnectionTimer != null)
            {
                capp.LogHelper.Info("[{0}][HIDManagementInterface::stopDisconnectionCheck]Stopping", Constants.connectedDeviceSerial);
                // The timer is disabled but kept; a later startDisconnectionCheck replaces it with
                // a new one.
                SoftClientDisconnectionTimer.Enabled = false;
                SoftClientDisconnectionTimer.Stop();
            }
        }

        public static void checkForSCDisconnection()
        {
            // Walks every enum value, Invalid_Entry included; for Invalid_Entry the probe still
            // runs and sets the flags of all running clients, but the guard below skips any action
            // for it.
            foreach (PSoftClients item in Enum.GetValues(typeof(PSoftClients)))
            {
                if (checkAnySoftClientRunning(item))
                {
                    if (item != PSoftClients.Invalid_Entry)
                    {
                        // A listed but inactive client is re-registered in place; a running client
                        // that is not listed is created, which works because the check just above
                        // set its running flag. Clients whose process has exited are left
                        // untouched here.
                        if (softClientsList.ContainsKey(item))
                        {
                            if (!softClientsList[item].isActive())
                            {
                                capp.LogHelper.Info("[{0}][HIDManagementInterface::checkForSCDisconnection]Reconnecting {1}", Constants.connectedDeviceSerial,item.ToString());
                                tryRegister(item);
                            }
                        }
                        else
                        {
                            capp.LogHelper.Info("[{0}][HIDManagementInterface::checkForSCDisconnection]Re-initializing {1}",Constants.connectedDeviceSerial, item.ToString());
                            initializeSoftClient(item);
                        }
                    }
                }
            }
        }
        public static void EndSoftclientCalls(PSoftClients softclient)
        {
            // Each call of the closed client is rewritten in place as Idle and Disconnected and
            // pushed through setCallInfo, so a current call clears the device's lights and the
            // stored state is updated as if the client had reported the end itself.
            LinkedList<object> calllist = softclientHelper.getAllCallObjects(softclient);

            CallInfo info;
            try
            {
                if (calllist.Count > 0)
                {
                    // The foreach casts each stored object to CallInfo; a non-CallInfo entry
                    // throws InvalidCastException, which ends the loop and skips the closing log
                    // line.
                    foreach (CallInfo item in calllist)
                    {
                        info = item;
                        info.callState = PCallState.Idle;
                        info.callStatus = PCallStatus.Disconnected;
                        setCallInfo(info);
                    }
                }
                capp.LogHelper.Info("[{0}][HIDManagementInterface::EndSoftclientCalls] {1} Soft-client closed. Ending all related calls.", Constants.connectedDeviceSerial, softclient.ToString());
            }
            catch (InvalidCastException)
            {
                capp.LogHelper.Info("[{0}][HIDManagementInterface::EndSoftclientCalls]Invalid cast exception while trying to end call", Constants.connectedDeviceSerial);
            }

             
        }
        
        public static void resetTelstar()
        {
            // Turns hook, mute and ring off directly; hold is not touched, and none of
            // setCurrentCallAppearance's guards apply.
            _usbManager.ToggleHook(Constants.connectedDeviceSerial, false);
            _usbManager.ToggleMute(Constants.connectedDeviceSerial, false);
            _usbManager.ToggleRing(Constants.connectedDeviceSerial, false);
        }

        public static void resetCurrentSoftclient(PSoftClients sc)
        {
            // Device lights are cleared, the client is removed with its calls ended, then added
            // again; the re-add depends on the running flags from the last
            // checkAnySoftClientRunning, so it does nothing when that check did not find this
            // client.
            resetTelstar();
            unInitializeSoftClient(sc);
            initializeSoftClient(sc);
        }

        public static void unInitializeSoftClient(PSoftClients sc)
        {
            capp.LogHelper.Info("[{0}][HIDManagementInterface::unInitializeSoftClient]Un-Initializing softclients", Constants.connectedDeviceSerial);

            // Invalid_Entry means every client is being closed: the disconnection timer stops
            // first so checkForSCDisconnection cannot re-create clients while they are being
            // removed, and the queue and stored calls are shut down at the end.
            if (PSoftClients.Invalid_Entry == sc)
            {
                stopDisconnectionCheck();
            }

            // Each client block detaches the queue, ends the client's calls, unregisters with
            // Appclose on a full shutdown or SoftClientClose for a single client, then removes the
            // entry, so a later initializeSoftClient builds a fresh wrapper.
            if (sc == PSoftClients.Skype || sc == PSoftClients.Invalid_Entry)
            {
                if (softClientsList.ContainsKey(PSoftClients.Skype))
                {
                    //remove message queue
                    softClientObj = softClientsList[PSoftClients.Skype];
                    // The queue is detached before the calls are ended; ending them goes through
                    // setCallInfo, which may hand the queue to whichever client then owns the
                    // current call.
                    softClientObj.removeMessageQueue();
                    EndSoftclientCalls(PSoftClients.Skype);
                    // Ending the calls can point softClientObj at another client.
                    softClientObj = softClientsList[PSoftClients.Skype];
                    //unregister
                    if (PSoftClients.Invalid_Entry == sc)
                        softClientObj.unregister(SoftclientCloseReason.Appclose);
                    else
                        softClientObj.unregister(SoftclientCloseReason.SoftClientClose);
                        
                    //remove from list
                    softClientsList.Remove(PSoftClients.Skype);
                    capp.LogHelper.Info("[{0}][HIDManagementInterface::unInitializeSoftClient]Skype removed Successfully", Constants.connectedDeviceSerial);
                }
            }
            if (sc == PSoftClients.Avaya || sc == PSoftClients.Invalid_Entry)
            {
                if (softClientsList.ContainsKey(PSoftClients.Avaya))
                {
                    //remove message queue
                    softClientObj = softClientsList[PSoftClients.Avaya];
                    softClientObj.removeMessageQueue();
                    EndSoftclientCalls(PSoftClients.Avaya);
                    // Ending the calls can point softClientObj at another client.
                    softClientObj = softClientsList[PSoftClients.Avaya];
                    //unregister
                    if (PSoftClients.Invalid_Entry == sc)
                        softClientObj.unregister(SoftclientCloseReason.Appclose);
                    else
                        softClientObj.unregister(SoftclientCloseReason.SoftClientClose);
                    //remove from list
                    softClientsList.Remove(PSoftClients.Avaya);
                    capp.LogHelper.Info("[{0}][HIDManagementInterface::unInitializeSoftClient]Avaya removed Successfully", Constants.connectedDeviceSerial);
                }
            }
            if (sc == PSoftClients.Cisco || sc == PSoftClients.Invalid_Entry)
            {
                if (softClientsList.ContainsKey(PSoftClients.Cisco))
                {
                    //remove message queue
                    softClientObj = softClientsList[PSoftClients.Cisco];
                    softClientObj.removeMessageQueue();
                    EndSoftclientCalls(PSoftClients.Cisco);
                    // Ending the calls can point softClientObj at another client.
                    softClientObj = softClientsList[PSoftClients.Cisco];
                    //unregister
                    if (PSoftClients.Invalid_Entry == sc)
                        softClientObj.unregister(SoftclientCloseReason.Appclose);
                    else
                        softClientObj.unregister(SoftclientCloseReason.SoftClientClose);
                    //remove from list
                    softClientsList.Remove(PSoftClients.Cisco);
                    capp.LogHelper.Info("[{0}][HIDManagementInterface::unInitializeSoftClient]Cisco removed Successfully", Constants.connectedDeviceSerial);
                }
            }
            if (sc == PSoftClients.BTBC || sc == PSoftClients.Invalid_Entry)
            {
                if (softClientsList.ContainsKey(PSoftClients.BTBC))
                {
                    //remove message queue
                    softClientObj = softClientsList[PSoftClients.BTBC];
                    softClientObj.removeMessageQueue();
                    EndSoftclientCalls(PSoftClients.BTBC);
                    // Ending the calls can point softClientObj at another client.
                    softClientObj = softClientsList[PSoftClients.BTBC];
                    //unregister
                    if (PSoftClients.Invalid_Entry == sc)
                        softClientObj.unregister(SoftclientCloseReason.Appclose);
                    else
                        softClientObj.unregister(SoftclientCloseReason.SoftClientClose);
                    //remove from list
                    softClientsList.Remove(PSoftClients.BTBC);
                    capp.LogHelper.Info("[{0}][HIDManagementInterface::unInitializeSoftClient]BTBC removed Successfully", Constants.connectedDeviceSerial);
                }
            }
            capp.LogHelper.Info("[{0}][HIDManagementInterface::unInitializeSoftClient]Un-Initializing softclients Done", Constants.connectedDeviceSerial);

            // Only on a full shutdown: if calls remain, an Idle and UnMuted placeholder call
            // clears ring, hook, hold and mute through the usual guards, and then the shared queue
            // is stopped.
            if (callStateQueue != null && PSoftClients.Invalid_Entry == sc)
            {
                if (softclientHelper.getCallsCount() > 0)
                {
                    setCurrentCallAppearance(new CallInfo() { callState = PCallState.Idle, callSubState = PCallStateSubState.UnMuted });
                }
                callStateQueue.stop();
            }
           
            if (softclientHelper != null && PSoftClients.Invalid_Entry == sc)
            {
                // Stored calls are cleared last, so a device added afterwards has no call for
                // AddDevice to repaint.
                softclientHelper.clearQueueCallObjects();
            }
        }

    }
}
