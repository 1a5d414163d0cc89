/*
 * Decides the second factor for a sign-in through an approval service over HTTP.
 * runLorvetecMfaAuthentication reads the host, integration ID and signing key from the registry,
 * asks check_user for a policy decision, records the service clock offset, and either allows,
 * refuses or starts a push. RunPush posts start_auth, then polls check_auth with the transaction
 * ID until allow, deny or the attempt limit. Every request goes through Service.Post, which signs
 * the timestamp and body. Any failure on the way returns false rather than throwing.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using CredProvider.NET.Interop2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SydeRio
{
    /// <summary>
    /// Asks the approval service for the second factor: the user's policy decision, then a push
    /// approval that it polls until the user allows or denies it. Every request is signed with
    /// the integration's signing key.
    /// </summary>
    public class MfaClient
    {
        /// <summary>
        /// A single shared instance, handed out by getInstance.
        /// </summary>
        private static readonly MfaClient instance = new MfaClient();
        /// <summary>
        /// One HttpClient is reused for every request of every call.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        // About a minute of polling, once a second.
        private const int PushPollAttempts = 60;
        private const int PushPollIntervalMilliseconds = 1000;

        public static MfaClient getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Returns true only for a bypass decision or an allowed push. A missing setting returns
        /// false before any network call.
        /// </summary>
        public bool runLorvetecMfaAuthentication(string username, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario)
        {
            Log.Write(string.Format("Second factor for {0} in {1}", username, usageScenario));
            string apiHost = CalbeTorConfig.GetStringRegistryValue("apiHost", null);
            string integrationId = CalbeTorConfig.GetStringRegistryValue("integrationId", null);
            string signingKey = CalbeTorConfig.GetStringRegistryValue("signingKey", null);
            if (string.IsNullOrEmpty(apiHost) || string.IsNullOrEmpty(integrationId) || string.IsNullOrEmpty(signingKey))
            {
                Log.Write("apiHost, integrationId or signingKey is missing under " + Constants.RegistryPath);
                return false;
            }

            try
            {
                // Trimming a trailing slash keeps the host from doubling the slash before
                // /api/v1/verify when the path is appended.
                var service = new Service(apiHost.TrimEnd('/'), integrationId, signingKey);
                JObject checkUser = service.Post("check_user", new JObject { ["username"] = username }, out DateTimeOffset? serverDate);
                // The offset is written from the check_user answer only; the later push requests
                // pass their date to a discard.
                WriteTimeOffset(username, serverDate);

                string decision = (string)checkUser["policy_decision"];
                Log.Write("Policy decision: " + decision);
                // A missing policy_decision casts to null and, like any unknown value, lands in
                // default and refuses.
                switch (decision)
                {
                    case Constants.POLICY_DECISION.BYPASS:
                        return true;
                    case Constants.POLICY_DECISION.AUTHENTICATE_USER:
                        return RunPush(service, username);
                    case Constants.POLICY_DECISION.LOCKED_OUT:
                        Log.Write(Constants.USER_LOCKED_OUT);
                        return false;
                    default:
                        return false;
                }
            }
            catch (Exception e)
            {
                // HTTP error statuses, network failures and malformed JSON all end here as a
                // refusal.
                Log.Write("Second factor failed: " + e);
                return false;
            }
        }

        /// <summary>
        /// The tx from start_auth identifies the push in every check_auth poll.
        /// </summary>
        private static bool RunPush(Service service, string username)
        {
            JObject start = service.Post("start_auth", new JObject { ["username"] = username, ["method"] = Constants.METHOD_TYPES.PUSH }, out _);
            string tx = (string)start["tx"];
            Log.Write(Constants.AUTH_STATUS_PUSH_WAITING);

            for (int attempt = 0; attempt < PushPollAttempts; attempt++)
            {
                JObject check = service.Post("check_auth", new JObject { ["tx"] = tx }, out _);
                string status = (string)check["status"];
                // Enum ToString gives the member name, so the status is compared with the texts
                // "allow" and "deny".
                if (status == Constants.AUTH.allow.ToString())
                {
                    Log.Write(Constants.AUTH_STATUS_SUCCESS);
                    return true;
                }
                if (status == Constants.AUTH.deny.ToString())
                {
                    Log.Write(Constants.AUTH_STATUS_DENIED);
                    return false;
                }
                // Any other status, such as a pending one, waits a second and polls again; after
                // 60 unanswered polls the push counts as refused.
                Thread.Sleep(PushPollIntervalMilliseconds);
            }
            Log.Write("No answer to the push approval");
            return false;
        }

        /// <summary>
        /// Writes the service's time less local time, in whole seconds, as the user's timeOffset.
        /// </summary>
        private static void WriteTimeOffset(string username, DateTimeOffset? serverDate)
        {
            if (serverDate == null)
            {
                return;
            }
            // The cast truncates toward zero. A server date 2.7 s ahead of local time gives 2, and
            // 2.7 s behind gives -2.
            int timeOffset = (int)(serverDate.Value - DateTimeOffset.UtcNow).TotalSeconds;
            // The offset is stored per user, under a key path built from the username, in
            // HKEY_LOCAL_MACHINE.
            CalbeTorConfig.SetIntRegistryValue("timeOffset", timeOffset, $"Software\\Lorvetec\\{username}");
            if (timeOffset != 0)
            {
                Log.Write(string.Format("{0} {1} seconds", Constants.SERVER_ASYNC, timeOffset));
            }
        }

        private class Service
        {
            private readonly string apiHost;
            private readonly string integrationId;
            private readonly string signingKey;

            public Service(string apiHost, string integrationId, string signingKey)
            {
                this.apiHost = apiHost;
                this.integrationId = integrationId;
                this.signingKey = signingKey;
            }

            /// <summary>
            /// Posts a signed JSON body to /api/v1/verify/{action} and reads the JSON answer; an
            /// error status throws.
            /// </summary>
            public JObject Post(string action, JObject body, out DateTimeOffset? serverDate)
            {
                // The exact string that is sent is also the one signed, so the signature covers
                // the body byte for byte.
                string json = body.ToString(Formatting.None);
                // The signed payload is this Unix-seconds timestamp followed directly by the JSON.
                string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                var request = new HttpRequestMessage(HttpMethod.Post, apiHost + "/api/v1/verify/" + action)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                request.Headers.Add(Constants.PZ_ID_HEADER, integrationId);
                request.Headers.Add(Constants.PZ_TIMESTAMP_HEADER, timestamp);
                request.Headers.Add(Constants.PZ_SIGNATURE_HEADER, CryptoUtil.SignPayload(timestamp + json, signingKey));
                request.Headers.Add(Constants.PZ_API_VERSION_HEADER, Constants.API_VERSION_NUMBER);

                // The request is sent and read synchronously, blocking the calling thread until
                // the service answers.
                using (HttpResponseMessage response = httpClient.SendAsync(request).GetAwaiter().GetResult())
                {
                    // An error status throws here, before serverDate is assigned, so the out value
                    // only flows on success.
                    response.EnsureSuccessStatusCode();
                    serverDate = response.Headers.Date;
                    return JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
            }
        }
    }
}
