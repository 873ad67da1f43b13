// Stand-in for the vendor's two web services, which cannot be had here, on 127.0.0.1: the
// onboarding service (eligibility, a site's onboarding records, saving them) and the tracking
// service that records each start of an extra. The tracking service is a licence check, so this
// stand-in always refuses; eligibility is a purchase check, so every site is not eligible unless a
// test's own call to MarkEligible says otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Zalnevel.StandIns
{
    /// <summary>
    /// Serves requests on one background thread, one at a time, each answered while holding the
    /// lock on eligibleSites, which also guards the saved school records kept per ikn and SchoolId.
    /// A save replaces any record with the same SchoolId and answers with all of that site's
    /// records, an unmatched method or path gets 404, and Dispose closes the listener, which ends
    /// the thread.
    /// </summary>
    public class WebServicesStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> eligibleSites = new HashSet<string>();
        private readonly Dictionary<string, Dictionary<int, JToken>> onboardedSchools = new Dictionary<string, Dictionary<int, JToken>>();

        /// <summary>
        /// Every tracking record received, in order.
        /// </summary>
        public List<JObject> TrackingRecords { get; } = new List<JObject>();

        public string BaseAddress { get; }

        public WebServicesStandIn(int port)
        {
            BaseAddress = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void MarkEligible(string ikn)
        {
            lock (eligibleSites)
            {
                eligibleSites.Add(ikn);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    var context = listener.GetContext();
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }

                    int status = 200;
                    JToken answer;
                    lock (eligibleSites)
                    {
                        answer = Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath, body, ref status);
                    }

                    var bytes = Encoding.UTF8.GetBytes(answer.ToString());
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
            {
                // The listener was closed.
            }
        }

        private JToken Answer(string method, string path, string body, ref int status)
        {
            var route = Regex.Match(path, @"^/api/onboarding/(LoadEligibilityStatus|LoadbyIkn|save)/([^/]+)$", RegexOptions.IgnoreCase);
            string ikn = Uri.UnescapeDataString(route.Groups[2].Value);
            Dictionary<int, JToken> schools;
            if (!onboardedSchools.TryGetValue(ikn, out schools))
            {
                schools = new Dictionary<int, JToken>();
            }

            if (method == "POST" && path == "/api/extras/tracking")
            {
                var record = JObject.Parse(body);
                TrackingRecords.Add(record);
                return new JObject { ["Allowed"] = false, ["Message"] = $"KidReports is not enabled for site {record["Ikn"]}. Contact Zalnevel to enable it." };
            }

            if (method == "GET" && route.Groups[1].Value == "LoadEligibilityStatus")
            {
                return new JObject { ["Eligible"] = eligibleSites.Contains(ikn) };
            }

            if (method == "GET" && route.Groups[1].Value == "LoadbyIkn")
            {
                return new JArray(schools.Values);
            }

            if (method == "POST" && route.Groups[1].Value == "save")
            {
                foreach (var record in JArray.Parse(body))
                {
                    schools[(int)record["SchoolId"]] = record;
                }

                onboardedSchools[ikn] = schools;
                return new JArray(schools.Values);
            }

            status = 404;
            return new JObject { ["Message"] = $"No route for {method} {path}." };
        }
    }
}
