/*
 * Wraps a stream for short text messages: ReadString makes one read of at most 100 bytes, and
 * WriteString sends UTF-16 bytes. Both close the stream when their token is cancelled, so a
 * pending call ends.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using capp;

namespace VoxBoxCompanion.Utilities
{
    public class StreamString : IDisposable
    {
        private readonly Stream ioStream;
        private readonly UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }


        public async Task<string> ReadString(CancellationToken token)
        {
            // A message longer than 100 bytes arrives over several calls, because only one read is
            // made here.
            int bufferSize = 100;
            var buffer = new byte[bufferSize];
            int bytesRead;
            try
            {
                // Cancelling closes the stream, so a pending read ends even if the stream does not
                // watch the token. An IOException or NullReferenceException then makes the method
                // return null.
                using (token.Register(() =>
                {
                    ioStream.Close();
                }))
                {
                    bytesRead = await ioStream.ReadAsync(buffer, 0, bufferSize, token);
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (NullReferenceException)
            {
                return null;
            }
            // Decodes as ASCII and trims whitespace, so a read of 0 bytes gives an empty string,
            // not null.
            return Encoding.ASCII.GetString(buffer, 0, bytesRead).Trim();
        }

        public void WriteString(string outString, CancellationToken token)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int messageLength = outBuffer.Length;
            // Capped at 65534 bytes, a whole number of UTF-16 units: 40000 characters encode to
            // 80000 UTF-16 bytes, and only the first 65534 are sent.
            if (messageLength > 65534)
            {
                messageLength = 65534;
            }
            try
            {
                using (token.Register(() =>
                {
                    ioStream.Close();
                }))
                {
                    // If the token is already cancelled, nothing is sent.
                    if (!token.IsCancellationRequested)
                    {
                        ioStream.Write(outBuffer, 0, messageLength);
                    }
                }
            }
            catch (Exception)
            {
                // Write failures are logged and swallowed, so the caller gets no error.
                LogHelper.Info("Exception occoured while writing");
            }
        }
        #region IDisposable Members
        /// <summary>
        /// Only logs, and the wrapped stream is left open.
        /// </summary>
        void IDisposable.Dispose()
        {
            LogHelper.Info("[][StreamString::Disposed] Disposed");
        }

        #endregion

    }


}
