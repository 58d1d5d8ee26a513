using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using PeldeRel.Models;
using Newtonsoft.Json;

namespace PeldeRel.Data
{
    public class ApiResetPasswordDataProvider : ApiDataProviderBase
    {
        public async Task<ResetPasswordStatus> ResetPasswordRequest(string email)
        {
            if (!IsConnectedAndAllowed())
            {
                throw new System.Exception("Unable to connect to a network.");
            }

            HttpClient client = GetHttpClient();

            var resetPasswordRequest = new RequestBody { Email = email };
            string json = JsonConvert.SerializeObject(resetPasswordRequest);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            string requestUri = App.UrlForgotPassword();
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri))
            {
                requestMessage.Content = content;

                HttpResponseMessage response = await client.SendAsync(requestMessage);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return new ResetPasswordStatus { Success = true, StatusCode = response.StatusCode };
                }
                else
                {
                    try
                    {
                        var responseFail = JsonConvert.DeserializeObject<ResponseFail>(await response.Content.ReadAsStringAsync());
                        return new ResetPasswordStatus { Success = false, StatusCode = response.StatusCode, Error = responseFail.error, ErrorDescription = responseFail.error_description };
                    }
                    catch
                    {
                        return new ResetPasswordStatus { Success = false, StatusCode = response.StatusCode };
                    }
                }
            }
        }

        class RequestBody
        {
            public string Email { get; set; }
        }
        class ResponseFail
        {
            public string error { get; set; }
            public string error_description { get; set; }
        }
    }
}
