/*
 * Checks that a line logged through LogHelper ends up in the zip that LogCollector writes. The
 * test logs a unique line, archives the logs, then reads the VoxBoxCompanion.log entry back from
 * ArchivePath.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using capp;
using VoxBoxCompanion.Utilities;
using Xunit;

namespace VoxBoxCompanion.Tests
{
    public class LogCollectorTests
    {
        [Fact]
        public void ArchiveHoldsWhatTheProgramLogged()
        {
            // The Guid makes the line unique, so text from an earlier run cannot satisfy the
            // check.
            string line = "[LogCollectorTests]" + Guid.NewGuid();
            LogHelper.Info("{0}", line);
            Assert.True(new LogCollector().ArchiveLogs());
            using (ZipArchive archive = ZipFile.OpenRead(LogCollector.ArchivePath))
            using (var reader = new StreamReader(archive.Entries.Single(e => e.Name == "VoxBoxCompanion.log").Open()))
            {
                Assert.Contains(line, reader.ReadToEnd());
            }
        }
    }
}
