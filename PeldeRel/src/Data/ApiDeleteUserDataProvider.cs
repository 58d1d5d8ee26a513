/*
 * Asks the service to delete the account for an email by POSTing it as JSON over the authenticated
 * client. Null comes back when no authenticated client can be had. A 200 OK gives success. Other
 * statuses give their code, plus the service's message when the body can be read.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using PeldeRel.Models;
using Newtonsoft.Json;

namespace PeldeRel.Data
{
    public class ApiDeleteUserDataProvider : ApiDataProviderBase
    {
        public async Task<DeleteUserStatus> DeleteUserAsync(string email)
        {
            if (!IsConnectedAndAllowed())
            {
                throw new System.Exception("Unable to connect to a network.");
            }

            // Null returns before any request is sent; by then GetHttpClientAuthenticated may
            // already have broadcast a sign-out.
            HttpClient httpClient = await GetHttpClientAuthenticated();

            if (httpClient == null)
                return null;

            var deleteUserRequest = new RequestBody { Email = email };
            string json = JsonConvert.SerializeObject(deleteUserRequest);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            string requestUri = App.UrlDeleteUser();
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri))
            {
                requestMessage.Content = content;

                HttpResponseMessage response = await httpClient.SendAsync(requestMessage);

                // Unlike GetAuthenticated, a 401 or 403 here sends no sign-out message and comes
                // back as a failed status.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return new DeleteUserStatus { Success = true, StatusCode = response.StatusCode };
                }
                else
                {
                    // An empty or non-JSON body ends in the catch, and the status then has no
                    // message.
                    try
                    {
                        var responseFail = JsonConvert.DeserializeObject<ResponseFail>(await response.Content.ReadAsStringAsync());
                        return new DeleteUserStatus { Success = false, StatusCode = response.StatusCode, Message = responseFail.Message };
                    }
                    catch
                    {
                        return new DeleteUserStatus { Success = false, StatusCode = response.StatusCode };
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
            public string Message { get; set; }
        }
    }
}
