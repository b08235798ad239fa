using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Infrastructure.Common.Enums;
using Newtonsoft.Json;

namespace Wrapper
{
    /// <summary>
    /// The client of the product's own APIs: posts a body as JSON to a route of one API and reads
    /// the JSON answer. Each API's base address is a setting that the caller sets.
    /// </summary>
    public class CommunicationWrapper
    {
        public static Dictionary<APIs, string> BaseAddresses { get; } = new Dictionary<APIs, string>();

        private static readonly HttpClient mClient = new HttpClient();

        private readonly APIs mApi;

        public CommunicationWrapper(APIs pApi)
        {
            mApi = pApi;
        }

        public async Task<T> PostAsync<T>(string pRoute, object pBody)
        {
            StringContent lContent = new StringContent(JsonConvert.SerializeObject(pBody), Encoding.UTF8, "application/json");
            using (HttpResponseMessage lResponse = await mClient.PostAsync(BaseAddresses[mApi].TrimEnd('/') + pRoute, lContent))
            {
                lResponse.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await lResponse.Content.ReadAsStringAsync());
            }
        }
    }
}
