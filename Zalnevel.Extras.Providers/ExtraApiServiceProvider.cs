using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Zalnevel.Extras.Providers
{
    /// <summary>
    /// Records each start of an extra with the vendor's tracking service, which answers whether
    /// the extra may run for the site.
    /// </summary>
    public class ExtraApiServiceProvider
    {
        private readonly Uri trackingAddress;

        /// <summary>
        /// The service's text for the user when it refuses the extra.
        /// </summary>
        public string DeniedMessage { get; private set; }

        public ExtraApiServiceProvider(string trackingAddress)
        {
            this.trackingAddress = new Uri(trackingAddress);
        }

        public bool PostExtraTrackingRecord(string ikn, int extraId, string userId, int schoolId, string data1, string data2, string version)
        {
            var record = new { Ikn = ikn, ExtraId = extraId, UserId = userId, SchoolId = schoolId, Data1 = data1, Data2 = data2, Version = version };
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var answer = JsonConvert.DeserializeObject<TrackingAnswer>(client.UploadString(trackingAddress, JsonConvert.SerializeObject(record)));
                DeniedMessage = answer.Allowed ? null : answer.Message;
                return answer.Allowed;
            }
        }

        private class TrackingAnswer
        {
            public bool Allowed { get; set; }
            public string Message { get; set; }
        }
    }
}
