namespace UsbLibrary
{
    /// <summary>
    /// Selects the interface a firmware packet goes to: Audio for the trigger and reset, DFU for
    /// host ready and frame data. HidDevice is what getDeviceType returns outside upgrade mode.
    /// </summary>
    public enum HidDeviceType
    {
        HidDevice = 0,
        Audio,
        DFU
    }

    public enum HidEventType
    {
        OnDeviceAdded,
        OnDeviceRemoved,
        DataReceived,
        OnDeviceBtn3DbSet,
        OnDeviceBtn3DbClear,
        OnFirmwareUpgradeResponse,
        OnDeviceLog
    }

    /// <summary>
    /// Unknown stands for any of the vendor's products.
    /// </summary>
    public enum ProductType
    {
        Unknown,
        Telstar,
        Antman
    }

    /// <summary>
    /// MonitorReset: flashed and back in normal mode.
    /// </summary>
    public enum FirmwareUpgradeState
    {
        None,
        Started,
        WaitingForDfu,
        InProgress,
        FlashingDone,
        MonitorReset,
        Failed
    }

    /// <summary>
    /// Kept as AbortReason on the upgrader. It stays None until an upgrade fails.
    /// </summary>
    public enum ErrorEventState
    {
        None,
        StateMachine,
        WriteFailure,
        Timeout,
        DeviceBusy,
        TriggerFailure,
        InvalidResponse
    }

    /// <summary>
    /// Kind of a FirmwareUpgraderEvent. Only SendPacket carries a report. ProgressUpdate arrives as
    /// a FirmwareUpgraderProgressEvent with Percent set.
    /// </summary>
    public enum FirmwareEvent
    {
        SendPacket,
        WaitingForDfu,
        ProgressUpdate,
        FlashingDone,
        Error
    }

    public enum HidReportType
    {
        Input,
        Output,
        Feature
    }

    public enum DspAlgorithmType
    {
        NoiseBlock
    }

    public struct USBDeviceInfo
    {
        public string Name;
        public string Caption;
        public string Description;
        public string Manufacturer;
        public string DeviceID;
        public string PNPDeviceID;
        public string ClassGUID;
        public string Service;
    }

    public delegate void OnHidUpdateEvent(HidUpdateEvent args);

    public delegate void OnChangeEvent(object sender, HidMonitorEvent e);

    public delegate void OnHidStreamEvent(object sender, HidDataReceivedEventArgs e);

    public delegate void OnFirmwareStateChageEvent(object sender, FirmwareUpgraderEvent e);
}
