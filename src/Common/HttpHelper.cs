using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// HTTP calls of the command API. Each call waits at most timeoutSeconds.
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// Posts the parameters form-encoded and returns the body of the answer.
        /// </summary>
        public static async Task<string> SendPostWithParams(string url, Dictionary<string, string> paramDic, int timeoutSeconds)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) })
            using (var content = new FormUrlEncodedContent(paramDic))
            using (var response = await client.PostAsync(url, content))
            {
                return await response.Content.ReadAsStringAsync();
            }
        }

        public static async Task<string> SendGet(string url, int timeoutSeconds)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) })
            {
                return await client.GetStringAsync(url);
            }
        }
    }
}
