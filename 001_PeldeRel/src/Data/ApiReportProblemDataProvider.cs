using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PeldeRel.Data
{
    public class ApiReportProblemDataProvider : ApiDataProviderBase
    {
        public async Task ReportProblem(string description)
        {
            if (!IsConnectedAndAllowed())
            {
                throw new System.Exception("Unable to connect to a network.");
            }

            HttpClient client = GetHttpClient();

            var reportProblemRequest = new RequestBody { Description = description };
            string json = JsonConvert.SerializeObject(reportProblemRequest);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            string requestUri = App.UrlReportProblem();
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri))
            {
                requestMessage.Content = content;

                HttpResponseMessage response = await client.SendAsync(requestMessage);

                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    ResponseFail responseFail = null;
                    try
                    {
                        responseFail = JsonConvert.DeserializeObject<ResponseFail>(await response.Content.ReadAsStringAsync());
                    }
                    catch
                    {
                    }
                    throw new System.Exception($"{response.StatusCode} {responseFail?.Message ?? "Unable to send the report."}");
                }
            }
        }

        class RequestBody
        {
            public string Description { get; set; }
        }
        class ResponseFail
        {
            public string Message { get; set; }
        }
    }
}
