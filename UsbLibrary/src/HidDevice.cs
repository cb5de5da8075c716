/*
 * Represents one HID device: it holds the device's descriptive properties and report buffers,
 * opens a HidStream and runs a reader thread that raises OnInputReport for each input report.
 * OpenReaderStream needs DevicePath, SerialNumber and Caps set first, and starts the reader only
 * if the stream opens. Write sends data through the same stream. Dispose releases the stream and
 * handles. The reader loop stops once _disposed is set or Stream is null, and an IOException
 * during a read disposes the device.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using capp;

namespace UsbLibrary
{
    ///<summary>
    ///Provides methods to create a read/write stream to an HID device.
    ///</summary>
    public sealed class HidDevice : IDisposable
    {

#region Members

        /// <summary>
        /// Backing delegate for OnInputReport. The event accessors update it without locks, and the
        /// reader loop reads it.
        /// </summary>
        private OnHidStreamEvent _onInputReport;

        //buffers
        public byte[] InputReportBuffer;
        public char[] OutputReportBuffer;

        public NativeApi.HIDP_DATA[] OutputData;
        public int OutputDataLength;
        public NativeApi.HIDP_BUTTON_CAPS[] OutputButtonCaps;
        public NativeApi.HIDP_VALUE_CAPS[] OutputValueCaps;
        public char[] FeatureReportBuffer;
        public NativeApi.HIDP_DATA[] FeatureData;
        public int FeatureDataLength;
        public NativeApi.HIDP_BUTTON_CAPS[] FeatureButtonCaps;
        public NativeApi.HIDP_VALUE_CAPS[] FeatureValueCaps;
        Thread _readerThread;
        private bool _disposed = false;
        #endregion

#region Properties
        public IntPtr Handle { get; set; }
        public SafeFileHandle Shandle { get; set; }
        public string SerialNumber { get; set; }
        public string DevicePath { get; set; }
        public string ManufacturerName { get; set; }
        public string ProductName { get; set; }
        public string RevisionNumber { get; set; }
        public NativeApi.HIDD_ATTRIBUTES Attributes { get; set; }
        public NativeApi.HIDP_CAPS Caps { get; set; }
        public IntPtr Ppd { get; set; }
        public int InputDataLength { get; set; }
        public NativeApi.HIDP_BUTTON_CAPS[] InputButtonCaps { get; set; }
        public NativeApi.HIDP_VALUE_CAPS[] InputValueCaps { get; set; }
        public NativeApi.HIDP_DATA[] InputData { get; set; }

        /// <summary>
        /// Shared by OpenReaderStream, the reader loop, Write and Dispose. It is null until a
        /// stream opens, after a failed open, and after disposal.
        /// </summary>
        HidStream Stream { get; set; }

        public int BatteryPercentage { get; set; }
        public int BatteryState { get; set; }
        public byte BatteryHealth { get; set; }
        public string FirmwareVersion { get; set; }

        public string HwRev { get; set; }

        public string PartNum { get; set; }

        public bool NoiseBlockEnabled { get; set; }

        /// <summary>
        /// OnInputReport Event, fires when device writes an input report
        /// </summary>
        public event OnHidStreamEvent OnInputReport
        {
            add
            {
                // Compare-and-swap loop: the combined list is stored only if the field still holds
                // the snapshot. Otherwise CompareExchange returns the newer value and the loop
                // retries, so handlers added at the same time on other threads are not lost.
                OnHidStreamEvent handler = _onInputReport;
                OnHidStreamEvent assumed;
                do
                {
                    assumed = handler;
                    OnHidStreamEvent combined = (OnHidStreamEvent)Delegate.Combine(assumed, value);
                    handler = Interlocked.CompareExchange(ref _onInputReport, combined, assumed);
                }
                while (handler != assumed);
            }
            remove
            {
                // Same retry pattern as add. Removing a handler that is not subscribed leaves the
                // list as it was.
                OnHidStreamEvent handler = _onInputReport;
                OnHidStreamEvent assumed;
                do
                {
                    assumed = handler;
                    OnHidStreamEvent remaining = (OnHidStreamEvent)Delegate.Remove(assumed, value);
                    handler = Interlocked.CompareExchange(ref _onInputReport, remaining, assumed);
                }
                while (handler != assumed);
            }
        }

#endregion

        ~HidDevice()
        {
            // Passing false skips the managed stream and safe handle. Only the fields are reset.
            Dispose(disposing: false);
        }


        public void Dispose()
        {
            LogHelper.Info("[{0:X12}][HIDDevice::Dispose]Disposing", 0);
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
            LogHelper.Info("[{0:X12}][HIDDevice::Dispose]Disposed", 0);
        }

        private void Dispose(bool disposing)
        {
            // Because of this guard, second and later calls do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    if (Stream != null)
                    {
                        Stream.Dispose();
                    }
                    Shandle.Dispose();
                    if (Handle != IntPtr.Zero)
                    {
                        NativeApi.CloseHandle(Handle);
                    }
                }
                Stream = null;
                Handle = IntPtr.Zero;
                Shandle = null;
                // The reader loop checks this flag, so setting it ends the loop at its next pass.
                _disposed = true;
            }
        }

        #region Methods

        public bool OpenReaderStream()
        {
            bool val = false;
            // The stream buffers take their sizes from the input and output report byte lengths in
            // Caps.
            Stream = new HidStream(DevicePath, SerialNumber, Caps.InputReportByteLength, Caps.OutputReportByteLength);
            if (Stream.Open())
            {
                StartReadThread();
                val = true;
            }
            else
            {
                // After a failed open, Stream is disposed and cleared, so Write logs a failure
                // instead of using a closed stream.
                Stream.Dispose();
                Stream = null;
            }
            return val;
        }

        private void StartReadThread()
        {
            _readerThread = new Thread(DoWork)
            {
                Name = "HID Read Thread:" + DevicePath
            };
            // The device itself is passed as the thread argument. DoWork casts it back and uses it
            // as the event sender.
            _readerThread.Start(this);
        }

        /// <summary>
        /// This method is async void, so after each awaited read the loop may resume on the
        /// continuation's thread rather than the named thread.
        /// </summary>
        private async void DoWork(object obj)
        {
            HidDevice device = (HidDevice)obj;
            while (!_disposed)
            {
                try
                {
                    // Dispose may clear Stream after the loop's check.
                    HidStream stream = Stream;
                    if (stream == null)
                    {
                        break;
                    }
                    // Each completed read is stored in InputReportBuffer and wrapped in event args
                    // with the device before the handlers are called.
                    InputReportBuffer = await stream.ReadAsync();
                    HidDataReceivedEventArgs e = new HidDataReceivedEventArgs(device, InputReportBuffer);
                    if (_onInputReport != null)
                    {
                        _onInputReport(obj, e);
                    }
                    // The loop clears the buffer after the handlers return, so handlers that keep
                    // the data must copy it.
                    InputReportBuffer = null;
                }
                catch (TaskCanceledException)
                {
                    LogHelper.Warn("[{0}][HIDDevice::DoWork]TaskCanceledException", device.SerialNumber);
                }
                catch (TypeInitializationException)
                {
                    LogHelper.Warn("[{0}][HIDDevice::DoWork]TypeInitialization Exception", device.SerialNumber);
                }
                catch (ObjectDisposedException)
                {
                    LogHelper.Warn("[{0}][HIDDevice::DoWork]ObjectDisposedException", device.SerialNumber);
                }
                catch (IOException ex)
                {
                    LogHelper.Warn("[{0}][HIDDevice::DoWork]SystemIOException", device.SerialNumber);
                    LogHelper.Warn("Exception Message:{0}", ex.Message);
                    // A device I/O error disposes the device. That clears Stream and sets
                    // _disposed, so the loop ends.
                    Dispose();
                }
            }
            if (Stream != null)
            {
                Stream.Close();
            }
            LogHelper.Info("[{0}][HIDDevice::DoWork]ReadWorker thread: Closed", device.SerialNumber);
        }

        /// <summary>
        /// Write bytes to device
        /// </summary>
        /// <param name="data">Bytes to send</param>
        /// <param name="length">Length of data</param>
        public bool Write(byte[] data, int length = -1)
        {
            bool val = false;
            try
            {
                // The length argument, including the default -1, goes to HidStream.Write
                // unchanged. The result is the stream's own success flag.
                val = Stream.Write(data, length);
            }
            catch (NullReferenceException e)
            {
                LogHelper.Error("[{0}][HIDDevice::Write]Write failed for packet {1}", SerialNumber, BitConverter.ToString(data));
                LogHelper.Exception(e);
            }
            return val;
        }
        #endregion
    }
}
