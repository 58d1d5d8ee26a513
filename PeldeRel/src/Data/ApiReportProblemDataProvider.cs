/*
 * Sends a problem description to the server and returns nothing on success. Both a missing network
 * and a non-OK answer surface as exceptions. For an answer, the exception text is the status name
 * followed by the server's Message, or by a fixed text.
 */
using System.Net.Http;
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

            HttpResponseMessage response = await PostJson(client, App.UrlReportProblem(), new RequestBody { Description = description });

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                ResponseFail responseFail = null;
                // The empty catch keeps a parse error from hiding the status. For example, a 500
                // answer with an HTML body throws "InternalServerError Unable to send the report."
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
