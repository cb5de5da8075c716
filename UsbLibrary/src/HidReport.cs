/*
 * Holds a HID report's bytes in a private copy, with subclasses for input, output and feature
 * reports. Each subclass hides Type with a new property, so Type resolves by static type, and
 * reading it through a HidReport reference throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UsbLibrary
{
    public abstract class HidReport
    {
        private byte[] _reportBuffer;

        internal HidReport(IReadOnlyCollection<byte> buffer)
        {
            _reportBuffer = new byte[buffer.Count];
            // Copying into a fresh array makes the report independent, so the caller's collection
            // can change afterwards without affecting it.
            Array.Copy(buffer.ToArray(), 0, _reportBuffer, 0, buffer.Count);
        }

        public int Length => _reportBuffer.Length;

        public HidReportType Type
        {
            get { throw new Exception("Not implemented in base class."); }
        }

        public byte[] Bytes
        {
            get => _reportBuffer;
            // Setting copies element by element, while getting returns the internal array itself,
            // so callers can edit it in place.
            set
            {
                _reportBuffer = new byte[value.Length];
                for (var i = 0; i < value.Length; i++) _reportBuffer[i] = value[i];
            }
        }
    }

    internal class HidInReport : HidReport
    {
        public HidInReport(IReadOnlyList<byte> buffer) : base(buffer)
        {
        }

        public new HidReportType Type => HidReportType.Input;
    }

    internal class HidOutReport : HidReport
    {
        public HidDeviceType TargetDevice { get; internal set; }

        public HidOutReport(IReadOnlyList<byte> buffer) : base(buffer)
        {
        }

        public new HidReportType Type => HidReportType.Output;
    }

    internal class HidFeatureReport : HidReport
    {
        public HidFeatureReport(IReadOnlyList<byte> buffer) : base(buffer)
        {
        }

        public new HidReportType Type => HidReportType.Feature;
    }
}
