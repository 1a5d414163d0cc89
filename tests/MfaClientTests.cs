using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ApprovalService;
using CredProvider.NET.Interop2;
using Xunit;

namespace SydeRio.Tests
{
    /// <summary>
    /// MfaClient against the approval service stand-in, with the users of its approval-service.json.
    /// </summary>
    public class MfaClientTests : RegistryTest, IDisposable
    {
        private readonly ApprovalServer server = new ApprovalServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "approval-service.json"));
        private readonly string apiHost;

        public MfaClientTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server.Start(port);
            apiHost = "http://127.0.0.1:" + port;

            CalbeTorConfig.SetStringRegistryValue("apiHost", apiHost, null);
            CalbeTorConfig.SetStringRegistryValue("integrationId", "sample-integration", null);
            CalbeTorConfig.SetStringRegistryValue("signingKey", "sample-signing-key", null);
        }

        public void Dispose()
        {
            server.Stop();
        }

        private static bool Authenticate(string username)
        {
            return MfaClient.getInstance().runLorvetecMfaAuthentication(username, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);
        }

        /// <summary>Starts a sign-in for alice, then answers her push from the device side.</summary>
        private bool PushAnsweredWith(string answer)
        {
            Task<bool> signIn = Task.Run(() => Authenticate("alice"));
            using (var device = new HttpClient())
            {
                for (int attempt = 0; attempt < 100; attempt++)
                {
                    var response = device.PostAsync(apiHost + "/device/" + answer, new StringContent("{\"username\":\"alice\"}")).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        Assert.True(signIn.Wait(TimeSpan.FromSeconds(10)));
                        return signIn.Result;
                    }
                    Thread.Sleep(50);
                }
            }
            throw new TimeoutException("no push reached the device");
        }

        [Fact]
        public void ApprovedPushPassesAndTheServiceTimeOffsetIsWritten()
        {
            CalbeTorConfig.SetIntRegistryValue("timeOffset", 999, @"Software\Lorvetec\alice");

            Assert.True(PushAnsweredWith("approve"));

            Assert.InRange(CalbeTorConfig.GetIntRegistryValue("timeOffset", @"Software\Lorvetec\alice"), -1, 1);
        }

        [Fact]
        public void DeniedPushFails()
        {
            Assert.False(PushAnsweredWith("deny"));
        }

        [Fact]
        public void PolicyDecisionDecidesWithoutAPush()
        {
            Assert.True(Authenticate("bob"));
            Assert.False(Authenticate("carol"));
            Assert.False(Authenticate("unknown-user"));
        }

        [Fact]
        public void FailsWithoutAServiceThatTrustsIt()
        {
            CalbeTorConfig.SetStringRegistryValue("signingKey", "wrong-key", null);
            Assert.False(Authenticate("bob"));

            CalbeTorConfig.SetStringRegistryValue("signingKey", "", null);
            Assert.False(Authenticate("bob"));

            CalbeTorConfig.SetStringRegistryValue("signingKey", "sample-signing-key", null);
            // With the listener closed the request gets no answer at all, and that too must count
            // as a failure.
            server.Stop();
            Assert.False(Authenticate("bob"));
        }
    }
}
