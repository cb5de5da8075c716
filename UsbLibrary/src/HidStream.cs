/*
 * Moves fixed-size HID reports to and from a device path through a FileStream over a handle from
 * the native CreateFile call. Open must succeed before any read or write, and until then Write
 * returns false. Both directions share one stream and one handle. Close lets the object be opened
 * again, whereas Dispose is final.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using System.IO;
using capp;

namespace UsbLibrary
{
    public class HidStream : IDisposable
    {
        private FileStream _fileStream;
        private SafeFileHandle _safeFileHandle;
        /// <summary>
        /// Open points this at the same instance as _fileStream, so closing either one closes the
        /// shared handle.
        /// </summary>
        private FileStream _outputFileStream;
        private SafeFileHandle _outputSafeFileHandle;
        /// <summary>
        /// Its token is handed to every ReadAsync; Close replaces it because a disposed source
        /// cannot issue tokens again.
        /// </summary>
        private CancellationTokenSource _cancelTokenSource;
        private readonly string _serialNumber;
        private readonly string _devicePath;
        /// <summary>
        /// Reused by every ReadAsync, so the array it returns is overwritten by the next read.
        /// </summary>
        private byte[] _inputReportdata;
        /// <summary>
        /// Scratch buffer of exactly the output report size; Write always sends all of it.
        /// </summary>
        private byte[] _outputReportdata;
        private readonly int _inputReportByteLength;

        private readonly int _outputReportByteLength;

        public HidStream(string devicePath, string serial, int inputReportByteLength, int outputReportByteLength)
        {
            if (string.IsNullOrEmpty(devicePath))
            {
                throw new ArgumentException(nameof(devicePath));
            }

            _serialNumber = serial;
            _cancelTokenSource = new CancellationTokenSource();
            // Placeholders that own nothing, so Open sees IsInvalid and disposing them before Open
            // closes no real handle.
            _safeFileHandle = new SafeFileHandle(NativeApi.InvalidHandleValue, false);
            _outputSafeFileHandle = new SafeFileHandle(NativeApi.InvalidHandleValue, false);

            _devicePath = devicePath;
            _inputReportByteLength = inputReportByteLength;
            _inputReportdata = new byte[_inputReportByteLength];
            _outputReportByteLength = outputReportByteLength;
            _outputReportdata = new byte[outputReportByteLength];
        }

        public void Dispose()
        {
            if (_fileStream != null)
            {
                _fileStream.Close();
                _fileStream = null;
            }

            if (_outputFileStream != null)
            {
                _outputFileStream.Close();
                _outputFileStream = null;
            }

            _cancelTokenSource.Dispose();
            _safeFileHandle.Dispose();
            _outputSafeFileHandle.Dispose();
        }

        public bool Open()
        {
            var result = false;
            // A call while a valid handle is held returns false and leaves the open stream as it
            // is.
            if (_safeFileHandle.IsInvalid || _safeFileHandle.IsClosed)
            {
                const FileAccess enumAccessFlags = FileAccess.ReadWrite;
                var enumShareFlags = FileShare.ReadWrite;

                var file = NativeApi.CreateFile(_devicePath, enumAccessFlags, enumShareFlags, IntPtr.Zero, FileMode.Open,
                    0x40000000u, IntPtr.Zero);

                // CreateFile signals failure with the invalid handle value; result then stays
                // false and no stream is created.
                if (file != NativeApi.InvalidHandleValue)
                {
                    // The stream owns the device handle, so closing it closes the handle.
                    _safeFileHandle = new SafeFileHandle(file, true);
                    // Opened in asynchronous mode for ReadAsync, with the stream buffer sized to
                    // one input report.
                    _fileStream = new FileStream(_safeFileHandle, FileAccess.ReadWrite, _inputReportByteLength, true);
                    result = true;
                    _outputFileStream = _fileStream;
                }
            }

            return result;
        }

        public void Close()
        {
            if (_fileStream != null)
            {
                _fileStream.Close();
                _fileStream = null;
            }

            if (_outputFileStream != null)
            {
                _outputFileStream.Close();
                _outputFileStream = null;
            }

            _cancelTokenSource.Dispose();
            // A fresh source lets a stream opened again read.
            _cancelTokenSource = new CancellationTokenSource();
            _safeFileHandle.Dispose();
            _outputSafeFileHandle.Dispose();
        }

        public bool Write(byte[] data, int length = -1)
        {
            var ret = false;
            // A length of -1 means the whole array, so a 3-byte array is sent with length 3.
            if (length == -1 && data != null)
            {
                length = data.Length;
            }

            // A closed stream, null data, a non-positive length or one above the report size
            // returns false without any I/O.
            if (_outputFileStream != null && data != null && length > 0 && length <= _outputReportByteLength)
            {
                // Clearing first zero-pads short payloads: with a 64-byte report and 3 data bytes,
                // 61 trailing zeros are sent. Only the first length bytes of data are copied.
                Array.Clear(_outputReportdata, 0, _outputReportByteLength);
                Array.Copy(data, _outputReportdata, length);
                try
                {
                    LogMessage(LEVEL.VERBOSE,
                        $"OUT Report:{BitConverter.ToString(_outputReportdata.Take(length < 12 ? length : 12).ToArray())}");
                    // The whole report is written, not just length bytes, and Flush pushes it out
                    // before success is reported.
                    _outputFileStream.Write(_outputReportdata, 0, _outputReportByteLength);
                    _outputFileStream.Flush();
                    ret = true;
                }
                catch (Exception ex)
                {
                    // I/O and cancellation failures turn into a false return with an error log;
                    // any other exception reaches the caller.
                    if (ex is IOException || ex is OperationCanceledException)
                    {
                        ret = false;
                        LogMessage(LEVEL.ERROR,
                            $"Error: {ex.Message}. Write failed for OUTPUT report {BitConverter.ToString(_outputReportdata.Take(length < 12 ? length : 12).ToArray())}");
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return ret;
        }

        public void Read(byte[] data)
        {
            var readOffset = 0;
            var requestedLength = data.Length;
            // One Read can return fewer bytes than asked, so reads repeat until data is full,
            // blocking until the device supplies them.
            while (readOffset != requestedLength)
            {
                var bytesRead = _fileStream.Read(data, readOffset, requestedLength - readOffset);
                readOffset += bytesRead;
            }
        }

        public async Task<byte[]> ReadAsync()
        {
            // The returned byte count is ignored, so clearing first leaves unfilled bytes as zeros
            // rather than old data.
            Array.Clear(_inputReportdata, 0, _inputReportdata.Length);
            await _fileStream.ReadAsync(_inputReportdata, 0, _inputReportdata.Length, _cancelTokenSource.Token);
            LogMessage(LEVEL.VERBOSE,
                $" IN Report:{BitConverter.ToString(_inputReportdata.Take(_inputReportdata.Length < 12 ? _inputReportdata.Length : 12).ToArray())}");
            // The internal buffer itself is returned; callers that keep the data must copy it
            // before the next read.
            return _inputReportdata;
        }

        private void LogMessage(LEVEL logLevel, string message,
            [CallerMemberName] string memberName = "")
        {
            // Tags each line with the serial and the calling member padded to nine characters, so
            // Write is followed by four spaces.
            LogHelper.LogMessage(logLevel, $"[{_serialNumber}][Upgrader:{memberName,-9}]{message}");
        }
    }
}
