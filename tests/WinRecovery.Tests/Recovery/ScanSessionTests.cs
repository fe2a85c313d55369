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

        private static object Members(IExtendedFileEntry e) =>
            (e.Name, e.Path, e.Kind, e.Size, e.Deleted, e.Recovery, e.ClusterStart, (e.Meta, e.Dates, e.RawByteOffset, e.ResidentData == null ? null : Convert.ToBase64String(e.ResidentData),
             e.Extents == null ? null : string.Join(";", e.Extents.Select(x => $"{x.ByteOffset}/{x.Length}/{x.IsSparse}"))));

        [Fact]
        public void LoadedSessionHasSameEntriesAndRecoversSameSha256()
        {
            var dates = new FileTimes(new DateTimeOffset(2023, 5, 6, 7, 8, 9, 123, TimeSpan.FromHours(3)), new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero), null);
            var entries = new[]
            {
                new FileEntry { Name = "e.bin", Path = @"\d\e.bin", Kind = FileSystemEntryKind.File, Size = 7000, Deleted = true, Recovery = RecoveryPriority.Low, ClusterStart = 4, Meta = 40, Dates = dates,
                    Extents = new List<DataExtent> { new DataExtent(30000, 4096, false), new DataExtent(0, 4096, true) } },
                new FileEntry { Name = "r.txt", Size = 3, ResidentData = new byte[] { 7, 8, 9 }, Meta = 41 },
                new FileEntry { Name = "carved_00002710.jpg", Path = @"\Carved\jpg", Size = 5000, RawByteOffset = 10000, Recovery = RecoveryPriority.Impossible, Meta = 1 }
            };
            var session = new ScanSession { DeviceDisplayName = "disk.img", DeviceTotalBytes = 42, FileSystemName = "NTFS" };
            session.Entries.AddRange(entries.Select(SerializableFileEntry.FromEntry));

            ScanSessionManager.SaveSession(_path, session);
            ScanSession loaded = ScanSessionManager.LoadSession(_path);

            Assert.Equal(("disk.img", 42L, "NTFS", session.CreatedAtString), (loaded.DeviceDisplayName, loaded.DeviceTotalBytes, loaded.FileSystemName, loaded.CreatedAtString));
            Assert.Equal(entries.Select(Members), loaded.Entries.Select(Members));
            using RawImageDevice device = RecoveryEngineTests.OpenRaw(RecoveryEngineTests.Disk);
            string target = Path.Combine(Path.GetTempPath(), "wr-ses-" + Guid.NewGuid().ToString("N"));
            for (int i = 0; i < entries.Length; i++)
            {
                RecoveryEngine.RecoverFile(entries[i], device, target, false, null, out string original, out _);
                RecoveryEngine.RecoverFile(loaded.Entries[i], device, target, false, null, out string reloaded, out _);
                Assert.Equal(original, reloaded);
            }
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
