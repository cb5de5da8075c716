/*
 * Checks servers for newer versions of this app and of the connected device's firmware, downloads
 * updates, and accepts a firmware image only if its signature and timestamp pass. The singleton is
 * set up once through initialize, which stores the tray icon and update window, loads the metadata
 * URLs from a config file into Constants, and starts one-shot timers. Each timer callback fetches
 * JSON metadata through requestServer and compares versions. On a newer version it writes the
 * flag, the version and the download URL into the shared static Constants, swaps the tray icon and
 * enables the update window's button. The download methods keep their callbacks in shared fields,
 * so each new download replaces the callbacks of the previous one.
 */
using capp;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using VoxBoxCompanion.Headers;
using VoxBoxCompanion.Views;

namespace VoxBoxCompanion.Utilities
{
    /// <summary>
    /// Singleton that holds the check timers, the worker threads that create them, and the download
    /// callbacks shared by both download paths.
    /// </summary>
    class UpdatesManager
    {
        /// <summary>
        /// Created when the type is first used; FWUpgradeCheck reaches updateWindow through this
        /// instance rather than through this.
        /// </summary>
        private static readonly UpdatesManager _instance = new UpdatesManager();
        /// <summary>
        /// Static and set only by initialize; until then the version checks skip the tray icon
        /// change.
        /// </summary>
        private static NotifyIcon m_Notifyicon = null;
        /// <summary>
        /// Progress callback for downloadFile only; it receives percentages from the WebClient
        /// progress event.
        /// </summary>
        internal Action<int> downloadProgress;
        /// <summary>
        /// Set by downloadFirmware; it receives the whole downloaded image.
        /// </summary>
        internal Action<byte[]> downloadComplete;
        /// <summary>
        /// Set by downloadFile and called from the WebClient completion event.
        /// </summary>
        internal Action swDownloadComplete;
        /// <summary>
        /// Shared by downloadFirmware, downloadFile and the completion handler, so the download
        /// started last decides which failure callback runs.
        /// </summary>
        internal Action downloadFailed;

        /// <summary>
        /// Both timers are created inside short-lived worker threads, so they stay null until those
        /// threads have run; the stop methods check for null for this reason.
        /// </summary>
        System.Timers.Timer SWupdateCheckTimer;
        System.Timers.Timer FWupdateCheckTimer;
        Thread fwUpgradeThread;
        Thread swUpgradeThread;
        UpdateWindow updateWindow;

        public static UpdatesManager Instance { get { return _instance; } }

        /// <summary>
        /// Must run before any check, because SetUpdateUrls puts the metadata URLs into Constants
        /// that the timer callbacks read.
        /// </summary>
        public void initialize(NotifyIcon mNotifyIcon)
        {
            m_Notifyicon = mNotifyIcon;
            updateWindow = VoxBoxCompanion.Views.UpdateWindow.GetInstance(mNotifyIcon);
            SetUpdateUrls();
            // The interval is in hours: 0.003 × 60 × 60 × 1000 = 10,800 ms, so a first check runs
            // about 10.8 seconds after start-up, once.
            startSWUpgradeCheck(0.003, false);
            // 24 hours gives 86,400,000 ms; with AutoReset false this also fires only once.
            startSWUpgradeCheck(24, false);
        }

        /// <summary>
        /// Each stop method checks for null, so it is safe to call even if a check was never
        /// started.
        /// </summary>
        public void UnInitialize()
        {
            this.stopFWUpgradeCheck();
            this.stopSWUpgradeCheck();
        }

        /// <summary>
        /// Calls query image and return version of the firmware
        /// </summary>
        public String getAvailableFirmwareVersion()
        {
            String version = "";
            string JsonData = "";

            try
            {
                // requestServer returns null on failure. UTF8.GetString then throws
                // ArgumentNullException, which the catch below handles, and JsonData stays empty.
                JsonData = System.Text.Encoding.UTF8.GetString(this.requestServer(Constants.urlFwMeta, 0));
            }
            catch (Exception)
            {
                LogHelper.Info("[{0}][UpdatesManager::getAvailableFirmwareVersion]Unable to get firmware version from server", Constants.connectedDeviceSerial);
            }
            try
            {
				
                // An empty body skips parsing, so the method returns "" and leaves
                // Constants.urlFirmware as it was.
                if (JsonData.Length > 0)
                {
                    DeviceMetaData fwMetaData = JsonConvert.DeserializeObject<DeviceMetaData>(JsonData);
					// Revisions are keyed by hardware revision; a device at revision 3 looks up
					// "Rev_3". If Revisions is missing from the JSON, ContainsKey throws and the
					// catch below logs it.
					string hwRev = "Rev_" + Constants.connectedDeviceHWRev;
                    if (fwMetaData.Revisions.ContainsKey(hwRev))
                    {
                        version = fwMetaData.Revisions[hwRev].Version;
                        // Plain string concatenation, so the revision's https value must already
                        // end where the image name can be appended directly.
                        Constants.urlFirmware = fwMetaData.Revisions[hwRev].URL.https + Constants.DEVICE_IMAGE_NAME;
                        LogHelper.Info("[{0}][UpdatesManager::getAvailableFirmwareVersion]Got data from server--->{1}, {2}", Constants.connectedDeviceSerial, version, Constants.urlFirmware);
                    }
                }
            }
            catch (Exception)
            {
                LogHelper.Info("[{0}][UpdatesManager::getAvailableFirmwareVersion]Exception while deserializing Json data", Constants.connectedDeviceSerial);
            }

            return version;
        }

        /// <summary>
        /// Returns the server's app version or "" on any failure; as a side effect it stores the
        /// download URL in Constants.urlSoftware.
        /// </summary>
        public String getAvailableSoftwareVersion()
        {
            String version = "";
            string JsonData = "";

            try
            {
                JsonData = System.Text.Encoding.UTF8.GetString(this.requestServer(Constants.urlSwMeta, 0));
            }
            catch (Exception)
            {
                LogHelper.Info("[{0}][UpdatesManager::getAvailableSoftwareVersion]Unable to get software version from server", Constants.connectedDeviceSerial);
            }
            try
            {
                if (JsonData.Length > 0)
                {
                    SWMetaData swMetaData = JsonConvert.DeserializeObject<SWMetaData>(JsonData);
                    version = swMetaData.Version;
                    // Unlike firmware, the https value is used as the full download URL; a missing
                    // URL object throws here and the exception is logged below.
                    Constants.urlSoftware = swMetaData.URL.https;
                    LogHelper.Info("[{0}][UpdatesManager::getAvailableSoftwareVersion]Got data --->{1}, {2}", Constants.connectedDeviceSerial, version, Constants.urlSoftware);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("[{0}][UpdatesManager::getAvailableSoftwareVersion]Exception while deserializing Json data", Constants.connectedDeviceSerial);
                LogHelper.Exception(ex);
            }

            return version;
        }


        /// <summary>
        /// Connect to the server and get response
        /// </summary>
        /// <param name="URL">String URL to connect to socket</param>
        /// <param name="responseSize">When getting response, pass the max response size</param>
        /// <returns>Bytes of response in HTTP/FTP</returns>
        public byte[] requestServer(String URL, long responseSize)
        {
            byte[] buffer = null;
            Stream responseStream = null;

            try
            {
                // Only http, https and ftp are served; any other URL falls through to the Invalid
                // branch and the method returns null.
                URLType url = this.getURLType(URL);

                switch (url)
                {
                    case URLType.HTTP:
                    case URLType.HTTPS:
                        var request = (HttpWebRequest)WebRequest.Create(URL);
                        var response = (HttpWebResponse)request.GetResponse();
                        responseStream = response.GetResponseStream();
                        if (responseSize == 0)
                        {
                            // For example, a Content-Length of 1000 gives 1010; when the length is
                            // unknown (-1) it gives 9. The returned array does not depend on this
                            // size.
                            responseSize = response.ContentLength + 10; // Added some padding to buffer size
                        }
                        break;
                    case URLType.FTP:
                        var ftpRequest = (FtpWebRequest)WebRequest.Create(URL);
                        ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                        var ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                        responseStream = ftpResponse.GetResponseStream();
                        if (responseSize == 0)
                        {
                            responseSize = ftpResponse.ContentLength + 10; // Added some padding to buffer size
                        }
                        break;
                    // responseStream stays null here, so the read phase is skipped and null is
                    // returned.
                    default:
                        LogHelper.Info("[{0}][UpdatesManager::requestServer]Invalid URL : {1}", Constants.connectedDeviceSerial, URL);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("[{0}][UpdatesManager::requestServer]Exception : {1}", Constants.connectedDeviceSerial, ex.Message);
            }
            try
            {
                if (null != responseStream)
                {
                    buffer = new byte[responseSize];
                    using (var ms = new MemoryStream())
                    {
                        responseStream.CopyTo(ms);
                        // Replaces the preallocated buffer, so the result has exactly as many
                        // bytes as the stream delivered.
                        buffer = ms.ToArray();
                    }
                }
            }
            catch (WebException webex)
            {
                LogHelper.Info("[{0}][UpdatesManager::requestServer]Webexception status  : {1}", Constants.connectedDeviceSerial, webex.Status);
            }
            catch (Exception e)
            {
                LogHelper.Info("[{0}][UpdatesManager::requestServer]Exception in streaming image {1}", Constants.connectedDeviceSerial, e.StackTrace);
            }
            finally
            {
                // Closing the response stream also releases the response and its connection.
                if (null != responseStream)
                {
                    responseStream.Close();
                }
            }

            return buffer;
        }

        private URLType getURLType(string serverURL)
        {
            Uri uri;

            if (Uri.TryCreate(serverURL, UriKind.Absolute, out uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp)
                {
                    return URLType.HTTP;
                }
                if (uri.Scheme == Uri.UriSchemeHttps)
                {
                    return URLType.HTTPS;
                }
                if (uri.Scheme == Uri.UriSchemeFtp)
                {
                    return URLType.FTP;
                }
            }

            return URLType.Invalid;
        }

        /// <summary>
        /// async void, so callers cannot await it; results arrive only through the callbacks, which
        /// are stored in the shared fields before the download begins.
        /// </summary>
        public async void downloadFirmware(String downloadURL, Action<byte[]> downloadDone = null, Action downloadfailed = null, Action<int> value = null)
        {

            try
            {
                this.downloadComplete = downloadDone;
                this.downloadFailed = downloadfailed;

                byte[] buffer = null;

                // The blocking request runs on a pool thread. The code after the await resumes on
                // the caller's synchronization context if it has one, so a WinForms caller gets
                // its callbacks on the UI thread.
                await Task.Run(() =>
                {
                    buffer = this.requestServer(downloadURL, 0); // responseSize not required
                });

                // requestServer catches its own errors and returns null, so a failed download
                // usually shows up here and not in the catch blocks; an empty body also counts as
                // a failure.
                if (null == buffer || buffer.Length == 0)
                {
                    if (this.downloadFailed != null)
                    {
                        this.downloadFailed();
                    }
                    return;
                }

                if (this.downloadComplete != null)
                {
                    this.downloadComplete(buffer);
                }
            }
            catch (WebException)
            {
                if (this.downloadFailed != null)
                {
                    this.downloadFailed();
                }
            }
            catch (Exception)
            {
                LogHelper.Info("[{0}][UpdatesManager::downloadFile]Exception in downloading image.", Constants.connectedDeviceSerial);
                if (this.downloadFailed != null)
                {
                    this.downloadFailed();
                }
            }
        }

        /// <summary>
        /// Starts an asynchronous file download and returns at once. Errors during the transfer
        /// reach webClient_DownloadFileCompleted through e.Error; the catches here only see setup
        /// errors, for example a malformed URL rejected by new Uri.
        /// </summary>
        public void downloadFile(String downloadURL, String pathURL, Action downloadDone = null, Action downloadfailed = null, Action<int> value = null)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
                    webClient.DownloadFileCompleted += webClient_DownloadFileCompleted;
                    // The callbacks are assigned before DownloadFileAsync starts, so the first
                    // events already find them.
                    downloadProgress = value;
                    swDownloadComplete = downloadDone;
                    downloadFailed = downloadfailed;
                    webClient.DownloadFileAsync(new Uri(downloadURL), pathURL);
                }
            }
            catch (WebException)
            {
                if (this.downloadFailed != null)
                {
                    this.downloadFailed();
                }
            }
            catch (Exception)
            {
                LogHelper.Info("[{0}][UpdatesManager::downloadFile]Exception in downloading image.", Constants.connectedDeviceSerial);
                if (this.downloadFailed != null)
                {
                    this.downloadFailed();
                }
            }
        }

        /// <summary>
        /// Runs when the WebClient finishes. An error or a cancellation goes to downloadFailed;
        /// otherwise swDownloadComplete runs, with no check of the file's contents.
        /// </summary>
        void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                if (this.downloadFailed != null)
                {
                    this.downloadFailed();
                }
                return;
            }
            if (this.swDownloadComplete != null)
            {
                this.swDownloadComplete();
            }
        }
        /// <summary>
        /// Passes on the WebClient percentage (0–100) to the callback set by downloadFile.
        /// </summary>
        private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                if (this.downloadProgress != null)
                {
                    this.downloadProgress(e.ProgressPercentage);
                }
            }
            catch (OverflowException oe)
            {
                LogHelper.Exception(oe);
            }
        }

        /// <summary>
        /// Any non-empty buffer passes; a null buffer throws NullReferenceException.
        /// </summary>
        public bool validateImageSize(byte[] imageBuffer)
        {
            long length = imageBuffer.Length;
            if (length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the image to a fixed .cab path under the roaming AppData folder and then runs the
        /// signature check on that file. The file stays on disk afterwards.
        /// </summary>
        public Boolean isImageValid(byte[] imageBuffer)
        {
            // write the cab to the app data directory
            String voxboxAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dratavia");
            String companionAppDataPath = Path.Combine(voxboxAppData, "Voxbox Companion");
            if (!Directory.Exists(companionAppDataPath))
            {
                Directory.CreateDirectory(companionAppDataPath);
            }
            String file = Path.Combine(companionAppDataPath, "VoxBoxImage.cab");
            // File.OpenWrite does not truncate. Deleting first keeps bytes from a longer earlier
            // image from remaining at the end of the new one.
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            using (Stream stream = File.OpenWrite(file))
            {
                stream.Write(imageBuffer, 0, imageBuffer.Length);
            }

            if (File.Exists(file))
            {
                // pass it to CheckFile
                if (CheckFile(file))
                {
                    return true;
                }
            }

            LogHelper.Info("[{0}][UpdatesManager::isImageValid]Invalid Image....", Constants.connectedDeviceSerial);
            return false;
        }

        /// <summary>
        /// Returns true only if three checks all pass. The file's embedded signature must verify,
        /// the signing certificate's subject must equal that of the certificate that signed the
        /// running executable, and the signing time must lie strictly between the certificate's
        /// NotBefore and NotAfter.
        /// </summary>
        public bool CheckFile(string filename)
        {
            bool timestampValid = false;
            bool cabSignedByDratavia = false;

            cabSignedByDratavia = VoxBoxCompanion.Utilities.WinTrust.VerifyEmbeddedSignature(filename);


            // Loads the signer certificate from the signed file; this and CreateFromSignedFile
            // throw CryptographicException for unsigned input, and nothing here catches it.
            X509Certificate2 cert = new X509Certificate2(filename);
            // The signature must also be the one of the publisher that signed this program.
            cabSignedByDratavia = cabSignedByDratavia &&
                cert.Subject == X509Certificate.CreateFromSignedFile(System.Reflection.Assembly.GetEntryAssembly().Location).Subject;
            // If no timestamp is found, this is DateTime.MinValue, which is earlier than any
            // NotBefore, so the check fails.
            DateTime timestamp = UpdatesManager.getTimeStamp(filename);

            if (cabSignedByDratavia && ((timestamp.CompareTo(cert.NotBefore) > 0) && (timestamp.CompareTo(cert.NotAfter) < 0)))
            {
                timestampValid = true;
            }

            return timestampValid;
        }

        /// <summary>
        /// Reads the countersignature signing time from the file's embedded signature. On any
        /// failure it logs and returns default(DateTime), so callers never see an exception.
        /// </summary>
        public static DateTime getTimeStamp(string filename)
        { 
            DateTime signingTime; 
            signingTime = default(DateTime);
            try
            {
                int msgAndCertEncodingType;
                int msgContentType;
                int msgFormatType;
                IntPtr certStore = System.IntPtr.Zero;
                IntPtr msg = System.IntPtr.Zero;
                IntPtr context = System.IntPtr.Zero;
                // Get message handle and store handle from the signed file.
                if (!WinCrypt.CryptQueryObject(1,
                                                Marshal.StringToHGlobalUni(filename),
                                                16382,      // contentType
                                                14,         // formatType
                                                0,          // flags
                                                out msgAndCertEncodingType,
                                                out msgContentType,
                                                out msgFormatType,
                                                ref certStore,
                                                ref msg,
                                                ref context))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                // Get the size
                int pcbData = 0;

                // Two-call pattern: the first call passes no buffer and only fills pcbData with
                // the required size; the second call below fills a buffer of that size.
                if (!WinCrypt.CryptMsgGetParam(
                    msg,
                    29,
                    0,
                    System.IntPtr.Zero,
                    ref pcbData))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                byte[] bbuffer = new byte[pcbData];

                if (!WinCrypt.CryptMsgGetParam(
                    msg,
                    29,
                    0,
                    bbuffer,
                    ref pcbData))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                // The raw bytes are decoded as CMS so that the managed SignerInfo and attribute
                // objects can be walked.
                SignedCms cms = new SignedCms();

                // Decode the CMS. 
                cms.Decode(bbuffer);
                foreach (SignerInfo signer in cms.SignerInfos)
                {
                    foreach (CryptographicAttributeObject attribute in signer.UnsignedAttributes)
                    {
                        // The timestamp lives in the countersigner's signed attributes, which sit
                        // inside the signer's unsigned countersignature attribute.
                        if (attribute.Oid.Value == WinCrypt.szOID_RSA_counterSign)
                        {
                            foreach (SignerInfo cosigner in signer.CounterSignerInfos)
                            {
                                foreach (CryptographicAttributeObject cosignedAttribute in cosigner.SignedAttributes)
                                {
                                    if (cosignedAttribute.Oid.Value == WinCrypt.szOID_RSA_signingTime)
                                    {
                                        // If several signing-time attributes appear, the last one
                                        // read wins.
                                        Pkcs9SigningTime signingTimeVal = (Pkcs9SigningTime)cosignedAttribute.Values[0];
                                        signingTime = signingTimeVal.SigningTime;

                                        LogHelper.Info("[{0}][UpdatesManager::getTimeStamp]Signing Time UTC : {1}", Constants.connectedDeviceSerial, signingTime);

                                    }
                                }
                            }

                            // Returns as soon as the first signer with a countersignature has been
                            // searched, even if no signing time was found in it.
                            return signingTime;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.Error("[{0}][UpdatesManager::getTimeStamp]Exception : ", Constants.connectedDeviceSerial, e.Message);
            }
            return signingTime;
        }

        /// <summary>
        /// Checks the downloaded app file at Constants.upgradeSWPath; a missing file makes
        /// FileInfo.Length throw FileNotFoundException.
        /// </summary>
        public bool validateSoftwareSize()
        {
            FileInfo fileinfo = new FileInfo(Constants.upgradeSWPath);
            long length = fileinfo.Length;
            if (length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the text before the first underscore, so "1.2.3_build7" gives "1.2.3"; a string
        /// without an underscore comes back whole.
        /// </summary>
        public String getVersion(String timestamp)
        {
            String[] version = timestamp.Split('_');
            return version[0];
        }

        /// <summary>
        /// check and updates the firmware versions.
        /// </summary>
        /// <returns>true, if a new firmware version is available; false otherwise.</returns>
        public Boolean isNewFWAvailable(String currentFwVersion)
        {
            Boolean isNewFirmwareAvailable = false;

            if (String.IsNullOrEmpty(currentFwVersion))
            {
                return false;
            }

            String serverFirmwareVersion = String.Empty;
            serverFirmwareVersion = getAvailableFirmwareVersion();

            try
            {
                // System.Version treats missing parts as lower than zero, so "1.0" is older than
                // "1.0.0", and "1.0.12" is older than "1.1" because 0 < 1 at the minor part. An
                // empty server version stops the test before any parse.
                if (!String.IsNullOrEmpty(currentFwVersion)
                    && !String.IsNullOrEmpty(serverFirmwareVersion)
                    && Version.Parse(currentFwVersion).CompareTo(Version.Parse(serverFirmwareVersion)) < 0) // newerVersion goes in second parameter (it actually only matter if this code compares indexes of numbers like 1.1 and 1.0.12 or 1.0.0, it actually impacts results
                {
                    Constants.firmwareUpdateAvailable = true;
                    Constants.availableFwVersion = serverFirmwareVersion;
                    if (m_Notifyicon != null)
                    {
                        m_Notifyicon.Icon = VoxBoxCompanion.Headers.Constants.TrayIcon;
                    }
                    isNewFirmwareAvailable = true;

                }
            }
            catch (Exception)
            {
                LogHelper.Info("[{0}][UpdatesManager::isNewFWAvailable]Developer Build Spotted. Continuing....", Constants.connectedDeviceSerial);
                LogHelper.Debug("[{0}][UpdatesManager::isNewFWAvailable]Exception.", Constants.connectedDeviceSerial);
                // Reached only when both strings are non-empty and one of them does not parse as a
                // Version. Then any textual difference counts as an update, so "dev-build" against
                // "2.1" returns true.
                if (!currentFwVersion.Equals(serverFirmwareVersion))
                {
                    Constants.firmwareUpdateAvailable = true;
                    Constants.availableFwVersion = serverFirmwareVersion;
                    if (m_Notifyicon != null)
                    {
                        m_Notifyicon.Icon = VoxBoxCompanion.Headers.Constants.TrayIcon;
                    }
                    isNewFirmwareAvailable = true;
                }
            }

            return isNewFirmwareAvailable;
        }

        /// <summary>
        /// Same comparison as isNewFWAvailable but with no catch, so a version string that does not
        /// parse throws to the caller. The server is queried even when currentSwVersion is empty.
        /// </summary>
        public Boolean isNewSWAvailable(String currentSwVersion)
        {
            String serverSWVersion = String.Empty;
            serverSWVersion = getAvailableSoftwareVersion();

            if (!String.IsNullOrEmpty(currentSwVersion)
                && !String.IsNullOrEmpty(serverSWVersion)
                && Version.Parse(currentSwVersion).CompareTo(Version.Parse(serverSWVersion)) < 0) // newerVersion goes in second parameter (it actually only matter if this code compares indexes of numbers like 1.1 and 1.0.12 or 1.0.0, it actually impacts results
            {
                Constants.softwareUpdateAvailable = true;
                Constants.availableSwVersion = serverSWVersion;
                if (m_Notifyicon != null)
                {
                    m_Notifyicon.Icon = VoxBoxCompanion.Headers.Constants.TrayIcon;
                }
                return true;
            }


            return false;
        }

        /// <summary>
        /// The per-user config in AppData takes precedence over the one next to the executable. If
        /// neither file exists, the metadata URLs in Constants keep their previous values.
        /// </summary>
        public void SetUpdateUrls()
        {
            string ConfigFilePath = "";
            String AppDataConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dratavia", "Voxbox Companion", "GarvoVik.cfg");
            String ProgramsConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarvoVik.cfg");

            if (File.Exists(AppDataConfigFile))
            {
                ConfigFilePath = AppDataConfigFile;
                LogHelper.Info("[{0}][UpdatesManager::SetUpdateUrls] Device and App Updates will be fetched from User-Configured server.", Constants.connectedDeviceSerial);
            }
            else
            {
                ConfigFilePath = ProgramsConfigFile;
                LogHelper.Info("[{0}][UpdatesManager::SetUpdateUrls] Device and App Updates will be fetched from Dratavia server.", Constants.connectedDeviceSerial);
            }

            if (File.Exists(ConfigFilePath))
            {
                try
                {
                    ConfigFile releaseUrls = new ConfigFile();
                    string jsonContent = File.ReadAllText(ConfigFilePath);
                    // Only a non-empty file is parsed; otherwise the empty ConfigFile is kept and
                    // its null Releases throws below, which the catch logs.
                    if (!String.IsNullOrEmpty(jsonContent))
                        releaseUrls = JsonConvert.DeserializeObject<ConfigFile>(jsonContent);

                    // Each URL replaces its default only if the config gives a non-empty value, so
                    // a config can override just one of the two.
                    if (releaseUrls != null && !String.IsNullOrEmpty(releaseUrls.Releases.VoxBox))
                        Constants.urlFwMeta = releaseUrls.Releases.VoxBox;

                    if (releaseUrls != null && !String.IsNullOrEmpty(releaseUrls.Releases.Windows))
                        Constants.urlSwMeta = releaseUrls.Releases.Windows;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("[{0}][UpdatesManager::SetUpdateUrls] Unable to fetch URLs from Configuration file.", Constants.connectedDeviceSerial);
                    LogHelper.Exception(ex);
                }
            }
            else
            {
                LogHelper.Error("[{0}][UpdatesManager::SetUpdateUrls] Unable to fetch URLs from Configuration file.", Constants.connectedDeviceSerial);
            }
                         
        }

        /// <summary>
        /// The worker thread only builds and enables the timer and then ends; the Elapsed callback
        /// later runs on a thread-pool thread. time is in hours and must give an interval above
        /// zero and at most Int32.MaxValue ms, or the Timer constructor throws.
        /// </summary>
        public void startFWUpgradeCheck(double time, Boolean autoResetTimer = false)
        {
            LogHelper.Info("[{0}][UpdatesManager::startFWUpgradeCheck]Firmware Upgrade Check Started time: {1}, reset: {2}", Constants.connectedDeviceSerial, time,autoResetTimer);
            fwUpgradeThread = new Thread(() =>
            {
                FWupdateCheckTimer = new System.Timers.Timer(time * 60 * 60 * 1000); // time is in hours

                FWupdateCheckTimer.Elapsed += FWUpgradeCheck;
                FWupdateCheckTimer.AutoReset = autoResetTimer;
                FWupdateCheckTimer.Enabled = true;
            });
            fwUpgradeThread.Start();
        }

        /// <summary>
        /// Stop prevents further Elapsed events but does not interrupt a callback that is already
        /// running; Join then waits for the setup thread to finish.
        /// </summary>
        public void stopFWUpgradeCheck()
        {
            if (FWupdateCheckTimer!= null)
                FWupdateCheckTimer.Stop();
            
            if(fwUpgradeThread != null && fwUpgradeThread.IsAlive)
                fwUpgradeThread.Join();
        }

        /// <summary>
        /// Runs on a thread-pool thread. It does nothing if no device firmware version is known
        /// yet; otherwise, on a newer version, it updates the window fields and the shared
        /// description text.
        /// </summary>
        private void FWUpgradeCheck(Object source, ElapsedEventArgs e)
        {
            LogHelper.Info("[{0}][UpdatesManager::FWUpgradeCheck]In fw check", Constants.connectedDeviceSerial);

            if (Constants.connectedDeviceFW != null && isNewFWAvailable(Constants.connectedDeviceFW))
            {
                if (UpdatesManager.Instance.updateWindow!= null)
                {
                    UpdatesManager.Instance.updateWindow.fwDescriptionVar = Constants.TextFwUpgradeAvailable;
                    UpdatesManager.Instance.updateWindow.fwUpdateButtonEnabled = true;
                }
                Constants.firmwareDescriptionMessage = Constants.TextFwUpgradeAvailable;
            }
        }

        /// <summary>
        /// Same structure as startFWUpgradeCheck, with the same unit in hours and the same interval
        /// limits.
        /// </summary>
        public void startSWUpgradeCheck(double time, Boolean autoResetTimer)
        {
            LogHelper.Info("[{0}][UpdatesManager::startSWUpgradeCheck]Software Upgrade Check Started time: {1}, reset: {2}", Constants.connectedDeviceSerial, time, autoResetTimer);
            swUpgradeThread = new Thread(() =>
            {
                SWupdateCheckTimer = new System.Timers.Timer(time * 60 * 60 * 1000); // time is in hours

                SWupdateCheckTimer.Elapsed += SWUpgradeCheck;
                SWupdateCheckTimer.AutoReset = autoResetTimer;
                SWupdateCheckTimer.Enabled = true;
            });
            swUpgradeThread.Start();
        }

        /// <summary>
        /// Stops the timer, then ends the setup thread if it is still running.
        /// </summary>
        public void stopSWUpgradeCheck()
        {
            if (SWupdateCheckTimer != null)
                SWupdateCheckTimer.Stop();

            if (swUpgradeThread != null && swUpgradeThread.IsAlive)
                swUpgradeThread.Abort();
        }

        /// <summary>
        /// Sets the current-version subtitle first, so it appears even when no update is found, and
        /// then compares the app's own version with the server's.
        /// </summary>
        private void SWUpgradeCheck(Object source, ElapsedEventArgs e)
        {
            LogHelper.Info("[{0}][UpdatesManager::SWUpgradeCheck]In SW check", Constants.connectedDeviceSerial);

            if (updateWindow != null)
            {
                updateWindow.swDescriptionVar_sub = Constants.TextSwCurrentVersion;
            }
            if (isNewSWAvailable(Constants.bridgeSWVersion))
            {
                if (updateWindow!= null)
                {
                    updateWindow.swDescriptionVar = Constants.TextSwUpgradeAvailable;
                    updateWindow.swUpdateButtonEnabled = true;
                }
                Constants.softwareDescriptionMessage = Constants.TextSwUpgradeAvailable;
            }

        }
    }
    /// <summary>
    /// Shape of the app metadata JSON. Json.NET matches these public fields to JSON keys, and
    /// URL.https is the full download address.
    /// </summary>
    public class SWMetaData
    {
        public string Platform;
        public string Version;
        public Url URL;
    }

    /// <summary>
    /// Shape of the firmware metadata JSON; Revisions maps keys such as "Rev_3" to each revision's
    /// version and base URL.
    /// </summary>
    public class DeviceMetaData
    {
        public string PartNo;
        public Dictionary<string, RevisionData> Revisions;

    }
    /// <summary>
    /// One hardware revision's entry; its URL.https is a base to which the image name is appended.
    /// </summary>
    public class RevisionData
    {

        public string Version;
        public Url URL;
    }
    
	/// <summary>
	/// Wraps the JSON "https" key that both metadata formats use for their download location.
	/// </summary>
	public class Url
    {
        public string https;
    }
	
	/// <summary>
	/// Root of the JSON config read by SetUpdateUrls.
	/// </summary>
	public class ConfigFile
    {
        public ReleaseURLs Releases;
    }

    /// <summary>
    /// VoxBox holds the firmware metadata URL and Windows the app metadata URL; SetUpdateUrls reads
    /// only those two.
    /// </summary>
    public class ReleaseURLs
    {
        public string MAC;
        public string VoxBox;
        public string Windows;
    }
}
