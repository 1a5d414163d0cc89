// Stand-in for the approval service that MfaClient asks for the second factor, which can't be had
// here. It serves the service's three signed calls on 127.0.0.1 at the port it is given, reading
// its integration id, signing key and each user's policy decision from approval-service.json
// beside it, and takes the user's phone's answer to a push through /device/approve and
// /device/deny.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApprovalService
{
    public class ApprovalServer
    {
        private readonly string integrationId;
        private readonly string signingKey;
        private readonly JObject decisions;
        // Push transactions by id: the user and "waiting", "allow" or "deny".
        private readonly Dictionary<string, KeyValuePair<string, string>> pushes = new Dictionary<string, KeyValuePair<string, string>>();
        private readonly HttpListener listener = new HttpListener();

        public ApprovalServer(string configPath)
        {
            JObject config = JObject.Parse(File.ReadAllText(configPath));
            integrationId = (string)config["integrationId"];
            signingKey = (string)config["signingKey"];
            decisions = (JObject)config["users"];
        }

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            new ApprovalServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "approval-service.json")).Start(port);
            Console.WriteLine("Approval service stand-in listening on http://127.0.0.1:{0}/", port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                int status;
                JObject answer;
                try
                {
                    answer = Answer(context.Request.Url.AbsolutePath, context.Request.Headers, body, out status);
                }
                catch (Exception e)
                {
                    status = 400;
                    answer = new JObject { ["error"] = e.Message };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(string path, System.Collections.Specialized.NameValueCollection headers, string body, out int status)
        {
            JObject request = JObject.Parse(body);
            status = 200;
            lock (pushes)
            {
                switch (path)
                {
                    case "/device/approve":
                    case "/device/deny":
                        string pending = pushes.Keys.FirstOrDefault(tx => pushes[tx].Key == (string)request["username"] && pushes[tx].Value == "waiting");
                        if (pending == null)
                        {
                            status = 404;
                            return new JObject { ["error"] = "no pending push" };
                        }
                        string settled = path == "/device/approve" ? "allow" : "deny";
                        pushes[pending] = new KeyValuePair<string, string>(pushes[pending].Key, settled);
                        return new JObject { ["status"] = settled };
                }

                if (headers["X-Calbetor-Id"] != integrationId || headers["X-Calbetor-Signature"] != Sign(headers["X-Calbetor-Signature-Time"] + body))
                {
                    status = 401;
                    return new JObject { ["error"] = "unknown integration or bad signature" };
                }

                switch (path)
                {
                    case "/api/v1/verify/check_user":
                        string decision = (string)decisions[(string)request["username"]] ?? "enroll_person";
                        return new JObject { ["policy_decision"] = decision };
                    case "/api/v1/verify/start_auth":
                        if ((string)request["method"] != "push")
                        {
                            status = 400;
                            return new JObject { ["error"] = "only push is offered" };
                        }
                        string tx = Guid.NewGuid().ToString("N");
                        pushes[tx] = new KeyValuePair<string, string>((string)request["username"], "waiting");
                        return new JObject { ["tx"] = tx };
                    case "/api/v1/verify/check_auth":
                        if (!pushes.TryGetValue((string)request["tx"] ?? string.Empty, out KeyValuePair<string, string> push))
                        {
                            status = 404;
                            return new JObject { ["error"] = "unknown tx" };
                        }
                        return new JObject { ["status"] = push.Value };
                    default:
                        status = 404;
                        return new JObject { ["error"] = "not found" };
                }
            }
        }

        // HMAC-SHA256 of the ASCII text under the ASCII signing key, as lowercase hex.
        private string Sign(string payload)
        {
            using (var hmac = new HMACSHA256(Encoding.ASCII.GetBytes(signingKey)))
            {
                return string.Concat(hmac.ComputeHash(Encoding.ASCII.GetBytes(payload)).Select(b => b.ToString("x2")));
            }
        }
    }
}
