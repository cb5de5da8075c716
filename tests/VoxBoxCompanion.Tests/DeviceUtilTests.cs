/*
 * Checks how DeviceUtil turns Windows hardware-id strings and device paths into vendor id, product
 * id, revision, usage page and device type. It then feeds those values to its vendor and page
 * checks.
 */
using UsbLibrary;
using Xunit;

namespace VoxBoxCompanion.Tests
{
    public class DeviceUtilTests
    {
        [Fact]
        public void HardwareIdsGiveVendorProductRevisionAndUsagePage()
        {
            int vid, pid, page;
            string revision;
            // Hex fields are parsed as numbers: VID_095D gives 0x095D and PID_0050 gives 0x0050.
            // REV_0100 is kept as the text "0100", and the page 0xFFF1 is taken from the "UP:FFF1"
            // entry.
            DeviceUtil.RetrieveDeviceProperties(new[]
            {
                @"HID\VID_095D&PID_0050&REV_0100&MI_03&Col03",
                @"HID\VID_095D&PID_0050&MI_03&Col03",
                "HID_DEVICE_UP:FFF1_U:0001",
                "HID_DEVICE"
            }, out vid, out pid, out revision, out page);

            Assert.Equal(0x095D, vid);
            Assert.Equal(0x0050, pid);
            Assert.Equal("0100", revision);
            Assert.Equal(0xFFF1, page);
            Assert.True(DeviceUtil.IsDrataviaDevice(vid, ProductType.Unknown));
            Assert.True(DeviceUtil.IsSupportedVendorPage(pid, page));
            // The same product id fails with the upgrade-mode page, so the page check depends on
            // the page and not only on the product.
            Assert.False(DeviceUtil.IsSupportedVendorPage(pid, HidConstants.TELSTAR_UPGRADE_MODE_VENDOR_PAGE));
        }

        [Fact]
        public void DevicePathsGiveTypeAndVendor()
        {
            const string dfu = @"\\?\hid#vid_095d&pid_0075#8&37eef695&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
            const string normal = @"USB\VID_047F&PID_1200&MI_03\4&7aafe76&0&0000";

            // Both paths name vendor and product. Only the hid#-style path is typed DFU.
            Assert.Equal(HidDeviceType.DFU, DeviceUtil.getDeviceType(dfu));
            Assert.Equal(HidDeviceType.HidDevice, DeviceUtil.getDeviceType(normal));
            Assert.Equal(0x047F, DeviceUtil.GetVid(normal));
            Assert.Equal(0x1200, DeviceUtil.GetPid(normal));
            Assert.True(DeviceUtil.IsDrataviaDevice(normal, ProductType.Antman));
            // IsDrataviaDevice is false for the DFU path under Antman and for vendor 046D, but
            // true for the 047F path.
            Assert.False(DeviceUtil.IsDrataviaDevice(dfu, ProductType.Antman));
            Assert.False(DeviceUtil.IsDrataviaDevice(@"USB\VID_046D&PID_C52B\6&1b2c&0&1", ProductType.Unknown));
        }
    }
}
