/*
 * Groups a device handle, its firmware upgrader and the upgrade's progress and firmware details,
 * and releases both disposable objects together.
 */
using System;

namespace UsbLibrary
{
	internal sealed class UpgraderObj : IDisposable
	{
		public HidDevice device { get; internal set; }
		public FirmwareUpgrader dfuHelper { get; internal set; }
		public string SerialNumber { get; internal set; }
		public string PendingFirmware { get; internal set; }
		public int UpgradePecentage { get; internal set; }
		public FirmwareUpgradeState UpgradeState { get; internal set; }
		public string CurrentFirmware { get; internal set; }

		public void Dispose()
		{
			// The upgrader is disposed before the device, and each field is nulled so a second
			// Dispose call skips objects already released.
			if (this.dfuHelper != null)
			{
				this.dfuHelper.Dispose();
				this.dfuHelper = null;
			}

			if (this.device != null)
			{
				this.device.Dispose();
				this.device = null;
			}
		}
	}
}
