/*
 * Looks up values in the Windows registry and, when a softclient plugin or its registration
 * appears to be missing, launches an elevated helper executable to copy the plugins.
 * CopyPluginstoSoftclients calls checkInstalled for each of two softclients, then checks plugin
 * folders on disk and a per-user registry entry, setting one shared flag along the way. Only if
 * that flag is set does it start VoxBoxPluginCopy.exe and wait for it to exit. GetWMIState
 * separately reads a string value under the Winmgmt service key and parses it as a number. Errors
 * are logged or written to the console rather than thrown to the caller.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.Xml.Serialization;
using System.IO;
using capp;
using System.Xml.XPath;
using System.Windows;
using System.ServiceProcess;

namespace VoxBoxCompanion.Utilities
{
    public class RegistryManager
    {
        /// <summary>
        /// Gets the WMI state/
        /// </summary>
        /// <returns></returns>
        public int GetWMIState()
        {
            // -1 is the result whenever the key or value is missing or parsing fails.
            int retVal = -1;
            try {
                string keyPath = @"SYSTEM\CurrentControlSet\services\Winmgmt";
                using (RegistryKey localKey = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    if (localKey != null)
                    {
                        string val;
                        // The value must be stored as a string; a value of any other registry type
                        // makes the "as" cast give null, so the method falls through to -1.
                        val = localKey.GetValue("VOXBOX_UPGRADE_TIMEOUT", null) as string;
                        if (val != null)
                        {
                            // Int16.Parse limits the result to -32768..32767; "120" returns 120,
                            // while "abc" or "40000" throws and is caught below, so the method
                            // returns -1.
                            return Int16.Parse(val);
                        }
                    }
                }
            }
            catch (NullReferenceException ex) {
                LogHelper.Error("[{0}][RegistryManager::GetWMIState]Exception {1}", 0, ex.Message);
            }
            catch (Exception ex)
            {
                LogHelper.Exception(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Shared instance for callers of the instance method GetWMIState; the other members are
        /// static.
        /// </summary>
        public static RegistryManager Instance = new RegistryManager();
        
        /// <summary>
        /// Checks if the software is installed
        /// </summary>
        /// <param name="c_name"></param>
        /// <returns></returns>
        public static bool checkInstalled(string c_name)
        {
            string displayName;
            try
            {
                // The 64-bit uninstall list is searched first, then the 32-bit Wow6432Node list,
                // and the method returns on the first match in either.
                string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath);
                if (key != null)
                {
                    foreach (RegistryKey subkey in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName)))
                    {
                        displayName = subkey.GetValue("DisplayName") as string;
                        // Contains is an ordinal, case-sensitive substring test, so "Communicator"
                        // also matches a DisplayName such as "Communicator Desktop", but
                        // "communicator" would not.
                        if (displayName != null && displayName.Contains(c_name))
                            return true;
                    }
                    // Reached only when no entry in this list matched, because a match returns
                    // from inside the loop.
                    key.Close();
                }
                keyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                key = Registry.LocalMachine.OpenSubKey(keyPath);
                if (key != null)
                {
                    foreach (RegistryKey subkey in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName)))
                    {
                        displayName = subkey.GetValue("DisplayName") as string;
                        if (displayName != null && displayName.Contains(c_name))
                            return true;
                    }
                    key.Close();
                }
            }
            catch (NullReferenceException ex)
            {
                LogHelper.Error("[{0}][RegistryManager::checkInstalled]Exception : {1}", 0, ex.Message);                
            }
            catch (Exception e)
            {
                LogHelper.Error("[{0}][RegistryManager::checkInstalled]Exception : {1}", 0, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Copies the capp plugins to softclients
        /// </summary>
        public static void CopyPluginstoSoftclients()
        {
            // Set by either softclient check below; a single true value is enough to launch the
            // copy helper once.
            bool copyrequired = false;

            try
            {
                if (checkInstalled("Communicator"))
                {
                    string bspath1 = @"C:\Program Files (x86)\BroadSoft\Communicator\connectors";
                    string bspath2 = @"C:\Program Files\BroadSoft\Communicator\connectors";
                    // The second folder is checked only when the first folder does not exist, not
                    // when it exists but lacks the plugin.
                    if (Directory.Exists(bspath1))
                    {
                        if (!File.Exists(Path.Combine(bspath1, "capp.plugin.BSFT.dll")))
                        {
                            copyrequired = true;
                        }
                    }
                    else if (Directory.Exists(bspath2))
                    {
                        if (!File.Exists(Path.Combine(bspath2, "capp.plugin.BSFT.dll")))
                        {
                            copyrequired = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Exception in checking Communicator installed.");
            }

            try
            {
                if (checkInstalled("Cisco Jabber"))
                {
                    // Stays empty when the plugin DLL is in neither folder, and the registry
                    // comparison below then uses "".
                    string file_path = "";
                    string ciscopath1 = @"C:\Program Files (x86)\Polycom\Dratavia VoxBox Companion\bin";
                    string ciscopath2 = @"C:\Program Files\Dratavia\Dratavia VoxBox Companion\bin";
                    if (Directory.Exists(ciscopath1))
                    {
                        if (File.Exists(Path.Combine(ciscopath1, "capp.plugin.Cisco.dll")))
                        {
                            // Path.Combine with one argument returns the concatenated string
                            // unchanged.
                            file_path = Path.Combine(@ciscopath1 + @"\capp.plugin.Cisco.dll");
                        }
                    }
                    else if (Directory.Exists(ciscopath2))
                    {
                        if (File.Exists(Path.Combine(ciscopath2, "capp.plugin.Cisco.dll")))
                        {
                            file_path = Path.Combine(@ciscopath2 + @"\capp.plugin.Cisco.dll");
                        }
                    }
                    string k_path = @"Software\Cisco Systems, Inc.\Unified Communications\Accessories";
                    // Opened from the current user's hive, so the result depends on which user
                    // runs this code.
                    RegistryKey c_key = Registry.CurrentUser.OpenSubKey(k_path);

                    if (c_key != null)
                    {
                        RegistryKey c_subkey = c_key.OpenSubKey("VoxboxCompanionPlugin");
                        if (c_subkey == null)
                        {
                            copyrequired = true;
                        }
                        else if (!string.Equals(c_subkey.GetValue("") as string, file_path))
                        {
                            copyrequired = true;
                        }
                        if (c_subkey != null)
                            c_subkey.Close();
                        c_key.Close();
                    }
                    else
                    {
                        // With no parent key at all, the registration is treated as missing.
                        copyrequired = true;
                    }
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Exception in checking Cisco installed.");
            }
            try
            {
                if (copyrequired)
                {
                    ProcessStartInfo processStartInfo = new ProcessStartInfo();
                    // The "runas" verb asks Windows to start the helper elevated, which normally
                    // shows a UAC prompt; declining the prompt throws and is caught below.
                    processStartInfo.Verb = "runas";
                    // The file name is relative, so it is resolved from the working directory or
                    // the search path, not from a fixed install folder.
                    processStartInfo.FileName = "VoxBoxPluginCopy.exe";

                    try
                    {
                        using (Process process = Process.Start(processStartInfo))
                        {
                            // Blocks the caller until the helper finishes, so the copy is complete
                            // before this method returns.
                            process.WaitForExit();
                        }
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Exception in copyrequired.");
                    }
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Exception in copyrequired.");
            }
        }
    }
}
