using Microsoft.Win32;
using VoxBoxCompanion.Utilities;
using Xunit;

namespace VoxBoxCompanion.Tests
{
    /// <summary>
    /// The plug-in copy check looks for the soft clients among the installed programs, in the
    /// registry (Mono keeps one of its own).
    /// </summary>
    public class RegistryManagerTests
    {
        [Fact]
        public void InstalledClientIsFoundInEitherUninstallTree()
        {
            const string key = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\VoxBoxCompanionTests";
            Assert.False(RegistryManager.checkInstalled("Cisco Jabber Test Client"));
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(key))
            {
                entry.SetValue("DisplayName", "Cisco Jabber Test Client 14");
            }
            try
            {
                Assert.True(RegistryManager.checkInstalled("Cisco Jabber Test Client"));
                Assert.False(RegistryManager.checkInstalled("cisco jabber test client"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }
    }
}
