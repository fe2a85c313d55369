/*
 * Round-trips a scan session through save and load and checks that the loaded entries match the
 * originals field by field. It also checks that each readable entry recovers to the same SHA-256
 * from both versions. The entries are the NTFS image's deleted files plus one hand-made carved
 * entry. Members flattens every compared property into a tuple so that sequences compare by value.
 * A second test expects empty, whitespace, truncated or wrongly shaped JSON to load as null rather
 * than throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WinRecovery.Core;
using WinRecovery.Core.Session;
using WinRecovery.Disk;
using WinRecovery.FileSystems;
using WinRecovery.Recovery;
using Xunit;

namespace WinRecovery.Tests.Recovery
{
    [Collection("Engine")]
    public sealed class ScanSessionTests
    {
        private readonly string _path = Path.GetTempFileName();

        public ScanSessionTests()
        {
            TestSupport.UnlockEngine();
        }

        /// <summary>
        /// Resident bytes become Base64 and extents become one joined string, so equality compares
        /// content rather than array references.
        /// </summary>
        private static object Members(IExtendedFileEntry e) =>
            (e.Name, e.Path, e.Kind, e.Size, e.Deleted, e.Recovery, e.ClusterStart, (e.Meta, e.Dates, e.RawByteOffset, e.ResidentData == null ? null : Convert.ToBase64String(e.ResidentData),
             e.Extents == null ? null : string.Join(";", e.Extents.Select(x => $"{x.ByteOffset}/{x.Length}/{x.IsSparse}"))));

        [Fact]
        public void LoadedSessionHasSameEntriesAndRecoversSameSha256()
        {
            using RawImageDevice device = TestSupport.OpenImage("ntfs.img.gz");
            List<IFileEntry> entries = RecoveryEngineTests.DeletedEntries(device);
            // The test expects this raw slice to hold the same bytes as Big, making it the third
            // hash checked below.
            entries.Add(new FileEntry { Name = "carved_00140E00.bin", Path = @"\Carved\bin", Size = 10000, RawByteOffset = 0x140E00, Recovery = RecoveryPriority.Impossible });
            var session = new ScanSession { DeviceDisplayName = "ntfs.img", DeviceTotalBytes = device.TotalBytes, FileSystemName = "NTFS" };
            session.Entries.AddRange(entries.Select(SerializableFileEntry.FromEntry));

            ScanSessionManager.SaveSession(_path, session);
            ScanSession loaded = ScanSessionManager.LoadSession(_path);

            Assert.Equal(("ntfs.img", device.TotalBytes, "NTFS", session.CreatedAtString), (loaded.DeviceDisplayName, loaded.DeviceTotalBytes, loaded.FileSystemName, loaded.CreatedAtString));
            // The cast requires every entry, the hand-made one included, to implement
            // IExtendedFileEntry.
            Assert.Equal(entries.Select(e => Members((IExtendedFileEntry)e)), loaded.Entries.Select(Members));
            string target = Path.Combine(Path.GetTempPath(), "wr-ses-" + Guid.NewGuid().ToString("N"));
            var hashes = new List<string>();
            for (int i = 0; i < entries.Count; i++)
            {
                // Entries without a readable source are skipped, so hashes collects only the three
                // readable ones in list order.
                if (!VolumeGeometry.HasReadableDataSource(entries[i])) continue;
                RecoveryEngine.RecoverFile(entries[i], device, target, false, null, out string original, out _);
                // Both entries read from the same device, so equal hashes show the reloaded
                // location data is complete.
                RecoveryEngine.RecoverFile(loaded.Entries[i], device, target, false, null, out string reloaded, out _);
                Assert.Equal(original, reloaded);
                hashes.Add(reloaded);
            }
            string notes = RecoveryEngineTests.Sha(RecoveryEngineTests.Notes), big = RecoveryEngineTests.Sha(RecoveryEngineTests.Big);
            Assert.Equal(new[] { notes, big, big }, hashes);
        }

        [Theory]
        [InlineData("")]
        [InlineData("  \r\n")]
        [InlineData("{\"Entries\": [ {\"Name\": ")]
        [InlineData("[1, 2]")]
        public void EmptyOrBrokenFileLoadsAsNull(string content)
        {
            File.WriteAllText(_path, content);

            Assert.Null(ScanSessionManager.LoadSession(_path));
        }
    }
}
