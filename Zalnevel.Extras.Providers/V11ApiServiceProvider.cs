using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Zalnevel.Extras.Providers
{
    /// <summary>
    /// JSON over HTTP to the vendor's web API. A failed call throws WebException.
    /// </summary>
    public class V11ApiServiceProvider
    {
        private readonly Uri baseAddress;

        public V11ApiServiceProvider(string baseAddress)
        {
            this.baseAddress = new Uri(baseAddress);
        }

        public T ExecuteGet<T>(string ikn, string path)
        {
            using (var client = CreateClient(ikn))
            {
                return JsonConvert.DeserializeObject<T>(client.DownloadString(new Uri(baseAddress, path)));
            }
        }

        /// <summary>
        /// Posts body as JSON and reads the answer back as the same type.
        /// </summary>
        public T ExecutePost<T>(string ikn, string path, T body)
        {
            using (var client = CreateClient(ikn))
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JsonConvert.DeserializeObject<T>(client.UploadString(new Uri(baseAddress, path), JsonConvert.SerializeObject(body)));
            }
        }

        private static WebClient CreateClient(string ikn)
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers["Ikn"] = ikn;
            return client;
        }
    }
}
