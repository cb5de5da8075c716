using Appccelerate.StateMachine;
using Appccelerate.StateMachine.Machine.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;

namespace UsbLibrary
{
    /// <summary>
    /// FirmwareUpgrader class to controll the fw upgrading process.
    /// </summary>
    internal class FirmwareUpgrader : IDisposable
    {
        private OnFirmwareStateChageEvent OnFirmwareStateChageEvent;
        #region state_machine_definitions
        /// <summary>
        /// DeviceType values are fixed at 0 and 1. States and Events are only used as state machine
        /// keys.
        /// </summary>
        internal enum DeviceType { AudioDevice = 0, DfuDevice = 1 };
        internal enum States { AudioMode, EnumerationMode, UpgradeMode };
        internal enum Events { InitUpgrade, TriggerOkay, DeviceReady, StartFrameTransmission, FrameAck, DownloadSuccess, Error };
        #endregion

        private readonly CancellationTokenSource _cancelTokenSource;
        internal ActiveStateMachine<States, Events> _StateMachine;
        internal System.Timers.Timer _hostReadyEmulationTimer;
        internal Queue<UsbHexRecord> _HexRecords;
        private System.Timers.Timer fwTimeOut;
        internal Stopwatch _stopWatch = new Stopwatch();

        /* Class variables*/
        public readonly string SerialNumber;
        private int _ouputBufferSize;
        private bool _disposed;
        private int _totalFrames;
        private bool _IsUpgradeInProgress;
        private bool _IsFrameTrasmissionStarted;
        private int _percentageSent;

        /// <summary>
        /// The constructor for FirmwareUpgrader with device serial number provided.
        /// </summary>
        /// <param name="serialNumber">device serial number</param>
        public FirmwareUpgrader(string serialNumber)
        {
            SerialNumber = serialNumber;
            AbortReason = ErrorEventState.None;
            _cancelTokenSource = new CancellationTokenSource();
            InitializeStateMachine();
        }

        /// <summary>
        /// start fw upgrade.
        /// </summary>
        /// <param name="hexRecords">queue of hexrecords in the frame.</param>
        public void StartFirmwareUpgrade(Queue<UsbHexRecord> hexRecords)
        {
            _HexRecords = hexRecords;
            _totalFrames = _HexRecords.Count;
            // ActiveStateMachine runs its actions on its own worker thread, so TriggerUpdate and
            // the handlers it notifies may run after this method returns, and not on the caller's
            // thread.
            _StateMachine.Fire(Events.InitUpgrade);
            // Set after the event is queued. Only Done clears it, so an aborted or timed-out
            // upgrade still reports that it is in progress.
            _IsUpgradeInProgress = true;
        }

        /// <summary>
        /// set output buffer size for bulk transfer.
        /// </summary>
        /// <param name="ouputBufferSize">buffer size</param>
        public void setOutputBufferSize(int ouputBufferSize)
        {
            _ouputBufferSize = ouputBufferSize;
        }

        /// <summary>
        /// interface method to handle the device response from upgrader.
        /// </summary>
        /// <param name="data">data bytes from input report received.</param>
        public void handleInputReport(byte[] data)
        {
            handleDeviceReponse(data);
        }

        /// <summary>
        /// method to check if the fw downlaoding is in progress.
        /// </summary>
        /// <returns>fw downloading status</returns>
        public bool isUpdateInProgress()
        {
            return _IsUpgradeInProgress;
        }

        /// <summary>
        /// This event is raised when the firmware upgrader will state to some case.
        /// </summary>
        public event OnFirmwareStateChageEvent OnStateChange
        {
            add { this.OnFirmwareStateChageEvent += value; }
            remove { this.OnFirmwareStateChageEvent -= value; }
        }

        /// <summary>
        /// For any reason of failing fw upgrade, this variable will fetch the reason.
        /// </summary>
        public ErrorEventState AbortReason { get; internal set; }

        /// <summary>
        ///  releases all internal variables and resources.
        /// </summary>
        public void Dispose()
        {
            LogMessage(capp.LEVEL.INFO, "Releasing upgrader");
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #region dispose
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    resetLocalData();
                }
                // Marked even when called without disposing, so a repeated Dispose is a no-op.
                _disposed = true;
            }
        }

        /// <summary>
        /// reset all local variables used by fw upgrader.
        /// </summary>
        private void resetLocalData()
        {
            try
            {
                LogMessage(capp.LEVEL.INFO, "Clearing local variables");
                // Cancelled first, before the queue and timers are released.
                _cancelTokenSource.Cancel();
                if (_HexRecords != null)
                {
                    _HexRecords.Clear();
                }
                _HexRecords = null;
                _stopWatch.Stop();
                if (_hostReadyEmulationTimer != null)
                {
                    _hostReadyEmulationTimer.Stop();
                    _hostReadyEmulationTimer.Dispose();
                }
                
                if (fwTimeOut != null)
                {
                    fwTimeOut.Stop();
                    fwTimeOut.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogMessage(capp.LEVEL.WARN, String.Format("Exception while clearing local variables, {0}", ex.Data));
            }

            // Outside the try, so the state machine is stopped even if releasing a timer throws.
            if (_StateMachine != null)
            {
                _StateMachine.Stop();
            }
        }
#endregion

        #region state_machine
        private void InitializeStateMachine()
        {
            _StateMachine = new ActiveStateMachine<States, Events>();

            // InitUpgrade leaves the machine in AudioMode; only the device's TriggerOkay answer
            // moves it to EnumerationMode. An Error in AudioMode aborts without any transition. An
            // event with no transition defined for the current state does not change state.
            _StateMachine.In(States.AudioMode)
                .On(Events.InitUpgrade).Execute(TriggerUpdate)
                .On(Events.TriggerOkay).Goto(States.EnumerationMode).Execute(ResetDevice)
                .On(Events.Error).Execute<ErrorEventState>(AbortFlashing);

            // Reaching UpgradeMode sends host ready and then starts the emulated ready timer.
            _StateMachine.In(States.EnumerationMode)
                .On(Events.DeviceReady).Goto(States.UpgradeMode).Execute(HostReady)
                .On(Events.Error).Goto(States.AudioMode).Execute<ErrorEventState>(AbortFlashing);

            // StartFrameTransmission sends only the first frame. Every later frame is driven by
            // acknowledgements in handleDeviceReponse.
            _StateMachine.In(States.UpgradeMode)
                .On(Events.StartFrameTransmission).Execute(TrasmitFrames)
                .On(Events.DownloadSuccess).Goto(States.AudioMode).Execute(Done)
                .On(Events.Error).Goto(States.AudioMode).Execute<ErrorEventState>(AbortFlashing);

            // Exceptions thrown inside transition actions surface here, not to the code that
            // called Fire.
            _StateMachine.TransitionExceptionThrown += _StateMachine_TransitionExceptionThrown;
            _StateMachine.Initialize(States.AudioMode);
            _StateMachine.Start();

            LogMessage(capp.LEVEL.INFO, "State machine initialized");
        }

        /// <summary>
        /// Callback when any exception happened when changing States.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event arguments</param>
        private void _StateMachine_TransitionExceptionThrown(object sender, TransitionExceptionEventArgs<States, Events> e)
        {
            LogMessage(capp.LEVEL.CRITICAL, "Something went wrong. Report error to app");
            AbortReason = ErrorEventState.StateMachine;
            // Reported like an abort, with AbortReason set to StateMachine, but the machine is
            // left running.
            FirmwareUpgraderEvent firmwareUpgraderEvent = new FirmwareUpgraderEvent(FirmwareEvent.Error, null, HidDeviceType.DFU);
            if (OnFirmwareStateChageEvent != null)
            {
                OnFirmwareStateChageEvent(this, firmwareUpgraderEvent);
            }
        }

        /// <summary>
        /// Send update trigger to Dsplay.
        /// - when updrade in advance, it just notify download firmware to device
        /// - when upgrade in dfu, it notify upgrade from dfu
        /// </summary>
        private void TriggerUpdate()
        {
            LogMessage(capp.LEVEL.WARN, "Sending update trigger to Device");
            // The timeout covers the whole upgrade, from trigger to Done or abort. It is in
            // minutes, for example 10 becomes 600000 ms.
            startFWUpgradeTimeoutCheck(HidConstants.UPDATE_TIMEOUT, false);
            StartCallTimer();
            // Sent to the audio interface, because the device is not yet in update mode.
            sendPacket(HidDeviceType.Audio, HidConstants.OUTPUT_REPORT_UPDATE_TRIGGER);
        }

        /// <summary>
        /// Send reset trigger command to device
        /// </summary>
        private void ResetDevice()
        {
            LogMessage(capp.LEVEL.WARN, "Sending reset trigger to Device");
            sendPacket(HidDeviceType.Audio, HidConstants.OUTPUT_REPORT_UPDATE_RESET);

            //Notify app to prober UI status
            FirmwareUpgraderEvent firmwareUpgraderEvent = new FirmwareUpgraderEvent(FirmwareEvent.WaitingForDfu, null, HidDeviceType.DFU);
            if (OnFirmwareStateChageEvent != null)
            {
                OnFirmwareStateChageEvent(this, firmwareUpgraderEvent);
            }
        }

        /// <summary>
        /// Send host ready event to Dsplay DFU.
        /// </summary>
        private void HostReady()
        {
            LogMessage(capp.LEVEL.WARN, "Sending Host ready event to Device");
            // From here on, packets go to the DFU interface.
            sendPacket(HidDeviceType.DFU, HidConstants.OUTPUT_REPORT_HOST_READY);

            //emulate the host ready because device can not send us a RESP_Ready
            startHostReadyEmulation();
        }

        /// <summary>
        /// Send firmware buffer stream to Dsplay DFU.
        /// </summary>
        private void TrasmitFrames()
        {
            if (_HexRecords.Count > 0)
            {
                LogMessage(capp.LEVEL.INFO, string.Format("Sending {0}/{1} frame to Device", (_totalFrames -_HexRecords.Count) + 1, _totalFrames));
                TransmitFrameData(_HexRecords.Dequeue());
            }
            else
            {
                LogMessage(capp.LEVEL.WARN, "Firmware packet transmission done.");
            }
        }

        /// <summary>
        /// Abort flashing.
        /// </summary>
        /// <param name="reason">reason for aborting</param>
        private void AbortFlashing(ErrorEventState reason)
        {
            LogMessage(capp.LEVEL.CRITICAL, "Flashing is aborted");
            _IsUpgradeInProgress = false;
            stopFWUpgradeTimeoutCheck();
            FirmwareUpgraderEvent firmwareUpgraderEvent = new FirmwareUpgraderEvent(FirmwareEvent.Error, null, HidDeviceType.DFU);
            AbortReason = reason;
            if (OnFirmwareStateChageEvent != null)
            {
                OnFirmwareStateChageEvent(this, firmwareUpgraderEvent);
            }

            // Stopping the machine makes later input reports and WriteFailed calls no-ops.
            if (_StateMachine.IsRunning)
            {
                _StateMachine.Stop();
            }
        }

        /// <summary>
        /// When download is done.
        /// </summary>
        private void Done()
        {
            LogMessage(capp.LEVEL.WARN, "Flashing is done");
            // Cleared before subscribers are notified, so a handler that queries
            // isUpdateInProgress sees the finished state.
            _IsUpgradeInProgress = false;
            FirmwareUpgraderEvent firmwareUpgraderEvent = new FirmwareUpgraderEvent(FirmwareEvent.FlashingDone, null, HidDeviceType.DFU);
            if (OnFirmwareStateChageEvent != null)
            {
                OnFirmwareStateChageEvent(this, firmwareUpgraderEvent);
            }
            StopCallTimer();
            // Stops the timeout timer so it cannot report a timeout after a successful download.
            stopFWUpgradeTimeoutCheck();
        }

        /// <summary>
        /// State machine will fire write fail event when it failed through writeoutputreport method.
        /// </summary>
        public void WriteFailed()
        {
            LogMessage(capp.LEVEL.CRITICAL, "Failed to write message");
            
            // Writes that fail after the machine has stopped are only logged.
            if (_StateMachine.IsRunning)
            {
                _StateMachine.Fire(Events.Error, ErrorEventState.WriteFailure); // abort fw update
            }
        }

        /// <summary>
        /// RecomissionTimer give timer to wait for the device to get back online.
        /// </summary>
        /// <param name="time">time in minutes</param>
        /// <param name="autoResetTimer">not used; the timer fires once.</param>
        public void startFWUpgradeTimeoutCheck(double time, bool autoResetTimer)
        {
            // time is in minutes. AutoReset is false, so it fires once regardless of
            // autoResetTimer.
            fwTimeOut = new System.Timers.Timer(time * 60 * 1000);
            fwTimeOut.AutoReset = false;
            fwTimeOut.Elapsed += FWUpgradeTimeout;
            fwTimeOut.Enabled = true;           

            LogMessage(capp.LEVEL.WARN, "Started FW Upgrade Timer");
        }

        /// <summary>
        /// Stops the timer to stop waiting for the device to get back online.
        /// </summary>
        public void stopFWUpgradeTimeoutCheck()
        {
            try
            {
                // Each step has its own try, so a failure in one still lets the others run.
                // fwTimeOut is null after a first call, so a second call only logs the caught
                // exceptions.
                fwTimeOut.Enabled = false;
            }
            catch (Exception)
            {
                LogMessage(capp.LEVEL.CRITICAL, string.Format("Exception occured during timeout disable"));
            }

            try
            {
                fwTimeOut.Elapsed -= FWUpgradeTimeout;
            }
            catch (Exception)
            {
                LogMessage(capp.LEVEL.CRITICAL, string.Format("Exception occured during timeout disable"));
            }
            
            try
            {
                fwTimeOut.Dispose();
                fwTimeOut = null;
            }
            catch (Exception)
            {
                LogMessage(capp.LEVEL.CRITICAL, string.Format("Exception occured during timeout disable"));
            }

            LogMessage(capp.LEVEL.WARN, "Stopping FW Upgrade Timer");
        }

        /// <summary>
        /// Callback if the timer has timed out.
        /// </summary>
        /// <param name="source">sender instance</param>
        /// <param name="e">timer arguments</param>
        private void FWUpgradeTimeout(Object source, ElapsedEventArgs e)
        {
            LogMessage(capp.LEVEL.CRITICAL, String.Format("Error. Timeout ({0}min) happened during update", HidConstants.UPDATE_TIMEOUT));
            FirmwareUpgraderEvent firmwareUpgraderEvent = new FirmwareUpgraderEvent(FirmwareEvent.Error,null, HidDeviceType.DFU);
            AbortReason = ErrorEventState.Timeout;
            _IsUpgradeInProgress = false;
            if (OnFirmwareStateChageEvent != null)
            {
                OnFirmwareStateChageEvent(this, firmwareUpgraderEvent);
            }
            // A timeout only notifies and releases the timer. It does not fire Error or stop the
            // state machine.
            stopFWUpgradeTimeoutCheck();
        }
        #endregion

        #region private_methods
        /// <summary>
        /// Notify upper layer to send data to device.
        /// </summary>
        /// <param name="targetDevice">target device</param>
        /// <param name="buffer">report buffer</param>
        private void sendPacket(HidDeviceType targetDevice, byte[] buffer)
        {
            HidOutReport report = new HidOutReport(buffer);
            FirmwareUpgraderEvent firmwareUpgraderEvent = new FirmwareUpgraderEvent(FirmwareEvent.SendPacket, report, targetDevice);

            if (OnFirmwareStateChageEvent != null)
            {
                OnFirmwareStateChageEvent(this, firmwareUpgraderEvent);
            }
        }

        /// <summary>
        /// When input report from device, call this method to handle it.
        /// </summary>
        /// <param name="data">data bytes from input report received.</param>
        private void handleDeviceReponse(byte[] data)
        {
            // After AbortFlashing or Dispose stops the machine, late reports are only logged and
            // dropped.
            if (!_StateMachine.IsRunning)
            {
                LogMessage(capp.LEVEL.CRITICAL, String.Format("Firmware upgrader has stopped. Unhandled input report report=[{0}]", BitConverter.ToString(data)));
                return;
            }

            // Checked before the trigger response, so a busy report wins over every other
            // interpretation.
            if (data[1] == 0xFF && data[4] == 0x0E)
            {
                LogMessage(capp.LEVEL.CRITICAL, "Device is busy. Try again.");
                _StateMachine.Fire(Events.Error, ErrorEventState.DeviceBusy);
            }
            else if (data[1] == HidConstants.COMMAND_UPDATE_TRIGGER[0])
            {
                if (data[4] == 0x00)
                {
                    LogMessage(capp.LEVEL.WARN, "Device update trigger okay");
                    _StateMachine.Fire(Events.TriggerOkay);
                }
                else
                {
                    LogMessage(capp.LEVEL.CRITICAL, "Device update trigger error");
                    _StateMachine.Fire(Events.Error, ErrorEventState.TriggerFailure);
                }
            }
            else if (data[1] == HidConstants.DEVICE_READY)
            {
                // 0xF1 may arrive more than once. The flag lets only the first one fire
                // DeviceReady, and nothing here resets it, so one instance drives a single
                // upgrade.
                if (_IsFrameTrasmissionStarted == false)
                {
                    LogMessage(capp.LEVEL.WARN, "Device is ready for upgrade in DFU mode");
                    _IsFrameTrasmissionStarted = true;
                    _StateMachine.Fire(Events.DeviceReady);
                }
            }
            else if (data[1] == HidConstants.DEVICE_DOWNLOAD_COMPLETE_ACK && data[2] == 0x00)
            {
                LogMessage(capp.LEVEL.WARN, "Firmware download is successful");
                _StateMachine.Fire(Events.DownloadSuccess);
            }
            else if (data[1] == HidConstants.DEVICE_PSOC_UPGRADE_COMPLETE_ACK)
            {
                if (data[2] != 0x00 || data[3] != 0x00)
                {
                    LogMessage(capp.LEVEL.CRITICAL, "PSOC flashing failed!");
                }
            }
            else if (isResponseOkay(data))
            {
                // The frame is dequeued before its acknowledgement arrives, so this counts frames
                // already sent. For example, 200 total with 50 still queued gives 100 * 150 / 200
                // = 75.
                int percent = (int)Math.Round(((double)(100 * (_totalFrames - _HexRecords.Count)) / _totalFrames));
                // Progress is raised only when the rounded whole percent changes, not on every
                // acknowledgement.
                if (_percentageSent != percent)
                {
                    FirmwareUpgraderProgressEvent firmwareUpgraderEvent = new FirmwareUpgraderProgressEvent(FirmwareEvent.ProgressUpdate, null);
                    _percentageSent = firmwareUpgraderEvent.Percent = percent;
                    if (OnFirmwareStateChageEvent != null)
                    {
                        OnFirmwareStateChageEvent(this, firmwareUpgraderEvent);
                    }
                }
                // Each OK acknowledgement sends the next frame, so only one frame is outstanding
                // at a time. Once the queue is empty, completion has to come from the 0xF3 report,
                // not from here.
                TrasmitFrames();
            }
            else
            {
                LogMessage(capp.LEVEL.CRITICAL, String.Format("Unhandled input report from device. Report=[{0}]", BitConverter.ToString(data)));
                _StateMachine.Fire(Events.Error, ErrorEventState.InvalidResponse);
            }
        }

        /// <summary>
        /// check if device frame response is okay.
        /// </summary>
        /// <param name="bytes">bytes data from input report buffer</param>
        /// <returns>if receive okay frame</returns>
        private bool isResponseOkay(byte[] bytes)
        {
            bool retVal = false;
            byte[] rx;

            BuildRxFrame(bytes, out rx);
            // rx[1] == 0x00 marks a positive acknowledgement. With the example above, rx[1] is
            // 0x00, so it counts as okay.
            if (rx != null && rx[1] == 0x00)
            {
                retVal = true;
            }
            else
            {
                LogMessage(capp.LEVEL.CRITICAL, "Frame response error");
            }
            return retVal;
        }

        /// <summary>
        /// get hexrecord and start tramission of hex data to device.
        /// </summary>
        /// <param name="hexRecord"> hex record got after parsing the frame</param>
        private bool TransmitFrameData(UsbHexRecord hexRecord)
        {
            bool retVal = false;

            if (hexRecord.getData() != null && hexRecord.getData().Length > 0)
            {
                var arrayToSplit = hexRecord.getData();

                // Splits the record data into chunks of _ouputBufferSize - 1 bytes, leaving room
                // for the report id byte. For example, with a buffer size of 65 a 150-byte record
                // goes out as 64 + 64 + 22 bytes. setOutputBufferSize must have set a size of at
                // least 2 before the first frame is sent, or the divisor is zero.
                var enumPackets = Enumerable.Range(0, arrayToSplit.Length)
                    .GroupBy(x => x / (_ouputBufferSize - 1), i => arrayToSplit[i]);

                byte[] packetData = Enumerable.Repeat((byte)0xff, 
                    _ouputBufferSize).ToArray();

                foreach (var p in enumPackets)
                {
                    // A fresh 0xFF-filled array for each packet means a short last chunk is padded
                    // with 0xFF, not with bytes left over from the previous chunk.
                    packetData = Enumerable.Repeat((byte)0xff, 
                        _ouputBufferSize).ToArray();

                    // Byte 0 carries the report id, so the chunk is copied starting at index 1.
                    packetData[0] = 0x00; //report id
                    p.ToArray().CopyTo(packetData, 1);
                    
                    sendPacket(HidDeviceType.DFU, packetData);
                }

                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Fake host ready event due device doesn't return OXCB 00 00 when host ready is written.
        /// </summary>
        private void startHostReadyEmulation()
        {
            // One-shot 5000 ms delay that stands in for the ready response the device does not
            // send; then frame transmission starts.
            _hostReadyEmulationTimer = new System.Timers.Timer(5000);// emulate
            _hostReadyEmulationTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            _hostReadyEmulationTimer.AutoReset = false;
            _hostReadyEmulationTimer.Enabled = true;
        }

        /// <summary>
        /// Notify upper layer to send data to device.
        /// </summary>
        /// <param name="source">sender source</param>
        /// <param name="e">event argument supplied</param>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            LogMessage(capp.LEVEL.WARN, "Initiated firmware transmission");
            _StateMachine.Fire(Events.StartFrameTransmission);
        }

        /// <summary>
        /// Build response frame from input report data received from device.
        /// </summary>
        /// <param name="buff">bytes data from input report buffer</param>
        /// <param name="RxData">build response frame</param>
        private void BuildRxFrame(byte[] buff, out byte[] RxData)
        {
            // Unstuffs a framed response. 0x10 (DLE) escapes the next byte; an unescaped 0x01
            // restarts the frame; an unescaped 0x04 ends it only once more than one byte has been
            // collected. For example, 01 10 04 00 04 gives rx = 04 00 FF FF FF. The output is the
            // same length as the input and prefilled with 0xFF, so it cannot overflow.
            bool escape = false;
            int index = 0;
            int i = buff.Length;
            RxData = Enumerable.Repeat((byte)0xFF, i).ToArray();
            ushort Data_Idx = 0;
            bool endOfRecord = false;

            while ((i > 0) && (!endOfRecord))
            {
                i--;

                switch (buff[index])
                {
                    case HidConstants.SOH: //SOH - Start of Header
                        if (escape == true)
                        {
                            RxData[Data_Idx++] = buff[index];
                            escape = false;
                        }
                        else
                        {
                            Data_Idx = 0;
                        }
                        break;

                    case HidConstants.EOT: //EOT - End of Frame
                        if (escape == true)
                        {
                            RxData[Data_Idx++] = buff[index];
                            escape = false;
                        }
                        else if (Data_Idx > 0x01)
                        {
                            endOfRecord = true;
                        }

                        break;

                    case HidConstants.DLE: //DLE- StuffByte
                        if (escape == true)
                        {
                            RxData[Data_Idx++] = buff[index];
                            escape = false;
                        }
                        else
                        {
                            escape = true;
                        }

                        break;

                    default:
                        RxData[Data_Idx++] = buff[index];
                        escape = false;
                        break;
                }//End Switch

                index++;

            }//End While

        }//End BuildRxFrame
        #endregion

        /// <summary>
        /// log helper for firmware upgrader class.
        /// </summary>
        /// <param name="logLevel">log levels as in logger library</param>
        /// <param name="message">message to be logged</param>
        /// <param name="memberName">calling member name</param>
        private void LogMessage(capp.LEVEL logLevel, string message, [CallerMemberName] string memberName = "")
        {
            // Every line is prefixed with the serial number and the calling member, for example
            // "[SN][Upgrader:Done]Flashing is done".
            capp.LogHelper.LogMessage(logLevel, string.Format("[{0}][Upgrader:{1}]{2}", SerialNumber, memberName, message));
        }

        /// <summary>
        /// stopwatch start to measure fw upgrade timer.
        /// </summary>
        private void StartCallTimer()
        {
            _stopWatch.Start();
        }

        /// <summary>
        /// stopwatch stop to measure fw upgrade timer.
        /// </summary>
        private void StopCallTimer()
        {
            _stopWatch.Stop();
            // Elapsed time from the trigger to Done. An aborted run never logs it.
            LogMessage(capp.LEVEL.INFO, string.Format("Time elapsed: {0:hh\\:mm\\:ss\\:ffff}", _stopWatch.Elapsed));
        }
    }
}
