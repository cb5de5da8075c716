using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using capp;

namespace VoxBoxCompanion.Utilities
{
    /// <summary>
    /// Zips the log folder into the app-data folder and hands the archive to the user's mail
    /// program.
    /// </summary>
    public class LogCollector
    {
        public static string ArchivePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dratavia", "Voxbox Companion", "VoxBoxCompanionLogs.zip");
            }
        }

        public bool ArchiveLogs()
        {
            try
            {
                if (File.Exists(ArchivePath))
                {
                    File.Delete(ArchivePath);
                }
                ZipFile.CreateFromDirectory(LogHelper.LogFolder, ArchivePath);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Writes an unsent message with the archive attached and opens it, so the mail program
        /// shows it as a new message for the user to address and send.
        /// </summary>
        public void PopupComposeEmail(string body)
        {
            string boundary = Guid.NewGuid().ToString("N");
            string message = Path.Combine(Path.GetDirectoryName(ArchivePath), "VoxBoxCompanionLogs.eml");
            StringBuilder mail = new StringBuilder();
            mail.Append("X-Unsent: 1\r\nSubject: VoxBox Companion logs\r\nMIME-Version: 1.0\r\n");
            mail.Append("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n");
            mail.Append("--" + boundary + "\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" + body + "\r\n");
            mail.Append("--" + boundary + "\r\nContent-Type: application/zip; name=\"" + Path.GetFileName(ArchivePath) + "\"\r\n");
            mail.Append("Content-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"" + Path.GetFileName(ArchivePath) + "\"\r\n\r\n");
            mail.Append(Convert.ToBase64String(File.ReadAllBytes(ArchivePath), Base64FormattingOptions.InsertLineBreaks) + "\r\n");
            mail.Append("--" + boundary + "--\r\n");
            File.WriteAllText(message, mail.ToString());
            Process.Start(message);
        }
    }
}
