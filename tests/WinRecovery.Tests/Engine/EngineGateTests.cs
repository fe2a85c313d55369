using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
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

        /// <summary>An activation server stand-in, answered in process; it never grants activation.</summary>
        private sealed class RefusingServer : HttpMessageHandler
        {
            private readonly HttpStatusCode _status;
            private readonly string _body;
            public int Requests;
            public string RequestBody;

            public RefusingServer(HttpStatusCode status, string body)
            {
                _status = status;
                _body = body;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Requests++;
                RequestBody = await request.Content.ReadAsStringAsync(cancellationToken);
                return new HttpResponseMessage(_status) { Content = new StringContent(_body, Encoding.UTF8, "application/json") };
            }
        }

        private static string B64(string json)
        {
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
                EngineConstantVault.Unlock(Array.Empty<string>());
                try
                {
                    Assert.False(EngineConstantVault.IsUnlocked);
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
            var server = new RefusingServer(status, body);
            EngineConstantVault.Unlock(Array.Empty<string>());
            try
            {
                Assert.False(await EngineActivationManager.EnsureActivatedAsync(ActivationUrl, new HttpClient(server)));
                Assert.False(EngineConstantVault.IsUnlocked);
                Assert.Equal(1, server.Requests);
                Assert.Contains("WINRECOVERY", server.RequestBody);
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
