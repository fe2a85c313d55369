using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using WinRecovery.Disk;
using WinRecovery.Security;
using Xunit;

namespace WinRecovery.Tests
{
    /// <summary>Tests that touch the engine vault run one at a time, never beside each other.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public sealed class EngineCollection
    {
    }

    internal static class TestSupport
    {
        private static readonly string RunFolder = Path.Combine(Path.GetTempPath(), "wr-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Keeps every per-app record, cache and unpacked image of this run in one folder, removed at exit.</summary>
        [ModuleInitializer]
        internal static void IsolateAppData()
        {
            Directory.CreateDirectory(RunFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", RunFolder);
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try { Directory.Delete(RunFolder, true); } catch { }
            };
        }

        /// <summary>The values an activation server sends in the token's eng claim (test data).</summary>
        internal static void UnlockEngine()
        {
            EngineConstantVault.Unlock(new[] { "BootSectorSignature=AA55", "ExtSuperblockMagic=EF53", "HfsPlusVolumeMagic=482B" });
        }

        /// <summary>Unpacks Data/NAME.gz into a temp file and opens it as the app opens an image.</summary>
        internal static RawImageDevice OpenImage(string gzName)
        {
            string target = Path.Combine(RunFolder, Guid.NewGuid().ToString("N") + ".img");
            using (var source = new GZipStream(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", gzName)), CompressionMode.Decompress))
            using (var output = File.Create(target))
            {
                source.CopyTo(output);
            }

            return new RawImageDevice(target);
        }
    }
}
