using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BBLogLibraryCore;
using Newtonsoft.Json;

namespace PrideVex
{
    /// <summary>
    /// JSON over HTTP for the program's web services. Subclasses set httpClient's BaseAddress and
    /// headers in their constructors. A failed status gives default(T); a network failure or a
    /// cancel throws to the caller.
    /// </summary>
    public class RESTClient : IDisposable
    {
        protected HttpClient httpClient;

        public RESTClient()
        {
            httpClient = new HttpClient();
        }

        /// <summary>
        /// GET path?query; query comes without its '?'.
        /// </summary>
        public async Task<T> GetAsync<T>(string path, string query, CancellationToken? cancelToken = null)
        {
            using (HttpResponseMessage response = await httpClient.GetAsync(WithQuery(path, query), cancelToken ?? CancellationToken.None))
            {
                return await ReadResult<T>(response, cancelToken ?? CancellationToken.None);
            }
        }

        /// <summary>
        /// POST of body: an HttpContent is sent as it is, anything else as JSON.
        /// </summary>
        public async Task<T> PostAsync<T>(string path, object body, string query = null, CancellationToken? cancelToken = null)
        {
            HttpContent content = body as HttpContent ?? new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            try
            {
                using (HttpResponseMessage response = await httpClient.PostAsync(WithQuery(path, query), content, cancelToken ?? CancellationToken.None))
                {
                    return await ReadResult<T>(response, cancelToken ?? CancellationToken.None);
                }
            }
            finally
            {
                if (content != body)
                    content.Dispose();
            }
        }

        static string WithQuery(string path, string query)
        {
            return string.IsNullOrEmpty(query) ? path : path + "?" + query;
        }

        /// <summary>
        /// The reply as T, or, for T = string, the raw text.
        /// </summary>
        static async Task<T> ReadResult<T>(HttpResponseMessage response, CancellationToken cancelToken)
        {
            if (!response.IsSuccessStatusCode)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "{0} answered {1}", response.RequestMessage?.RequestUri, (int)response.StatusCode);
                return default(T);
            }
            string text = await response.Content.ReadAsStringAsync(cancelToken);
            if (typeof(T) == typeof(string))
                return (T)(object)text;
            return JsonConvert.DeserializeObject<T>(text);
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
