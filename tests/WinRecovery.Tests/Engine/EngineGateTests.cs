/*
 * Checks that the engine refuses to work while its constant vault is locked. File system
 * constructors must throw, and activation must fail both on refusing server answers and on an
 * offline cache with no record. Each test locks the vault by unlocking with an empty list, and
 * restores it through TestSupport.UnlockEngine in a finally block so that later tests in the
 * Engine collection still run unlocked.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Security;
using WinRecovery.Core;
using WinRecovery.FileSystems;
using WinRecovery.Security;
using Xunit;

namespace WinRecovery.Tests.Engine
{
    /// <summary>The engine activation gate: each test locks the vault and unlocks it again for the others.</summary>
    [Collection("Engine")]
    public sealed class EngineGateTests
    {
        private const string ActivationUrl = "http://127.0.0.1:9/api/v1/engine/activate";

        public EngineGateTests()
        {
            TestSupport.UnlockEngine();
        }

        private static string B64(string json)
        {
            // Encodes the JSON as base64url, the form each dot-separated part of the token below
            // takes.
            return PelralixEd25519Verifier.Base64UrlEncode(Encoding.UTF8.GetBytes(json));
        }

        [Fact]
        public void LockedVault_FileSystemConstructorsThrow()
        {
            using (var device = TestSupport.OpenImage("fat12.img.gz"))
            {
                var constructors = new Func<IBlockDevice, IFileSystem>[]
                {
                    d => new NtfsFileSystem(d), d => new FatFileSystem(d), d => new ExFatFileSystem(d),
                    d => new ExtFileSystem(d), d => new HfsPlusFileSystem(d)
                };
                // Unlocking with no values leaves the vault locked, which IsUnlocked confirms
                // before the constructors are tried.
                EngineConstantVault.Unlock(Array.Empty<string>());
                try
                {
                    Assert.False(EngineConstantVault.IsUnlocked);
                    // Each constructor must throw the engine security exception, even though the
                    // image itself is readable.
                    Assert.All(constructors, create => Assert.Throws<WinRecoveryEngineSecurityException>(() => create(device)));
                }
                finally
                {
                    TestSupport.UnlockEngine();
                }
            }
        }

        public static TheoryData<HttpStatusCode, string> RefusingAnswers()
        {
            // A token shaped like the vendor's, carrying an eng claim, under a key id no one registered
            // and with a signature that is only filler.
            string token = B64("{\"alg\":\"EdDSA\",\"typ\":\"PELRALIX-LIC\",\"kid\":\"test-unknown\"}") + "." +
                B64("{\"iss\":\"pelralix-lic\",\"aud\":\"WINRECOVERY\",\"eng\":[\"BootSectorSignature=AA55\",\"ExtSuperblockMagic=EF53\",\"HfsPlusVolumeMagic=482B\"]}") + "." +
                PelralixEd25519Verifier.Base64UrlEncode(new byte[64]);
            // Two refusals: a 403 with an empty JSON body, and a 200 whose token must fail
            // verification.
            return new TheoryData<HttpStatusCode, string>
            {
                { HttpStatusCode.Forbidden, "{}" },
                { HttpStatusCode.OK, "{\"token\":\"" + token + "\"}" }
            };
        }

        [Theory]
        [MemberData(nameof(RefusingAnswers))]
        public async Task EnsureActivated_IsFalseAndLeavesVaultLockedWhenServerRefuses(HttpStatusCode status, string body)
        {
            var server = new Sdk.StubHandler((int)status, body);
            EngineConstantVault.Unlock(Array.Empty<string>());
            try
            {
                // Activation must return false, leave the vault locked, and have sent exactly one
                // request whose body carries the app's audience name.
                Assert.False(await EngineActivationManager.EnsureActivatedAsync(ActivationUrl, server.Client()));
                Assert.False(EngineConstantVault.IsUnlocked);
                Assert.Contains("WINRECOVERY", Assert.Single(server.Calls).Body);
            }
            finally
            {
                TestSupport.UnlockEngine();
            }
        }

        [Fact]
        public void OfflineCache_WithoutRecordIsFalse()
        {
            EngineConstantVault.Unlock(Array.Empty<string>());
            try
            {
                // With no stored record for this machine's id, the offline path must fail and
                // leave the vault locked.
                Assert.False(EngineActivationManager.TryActivateFromOfflineCache(EngineActivationManager.GetCurrentHwid()));
                Assert.False(EngineConstantVault.IsUnlocked);
            }
            finally
            {
                TestSupport.UnlockEngine();
            }
        }
    }
}
