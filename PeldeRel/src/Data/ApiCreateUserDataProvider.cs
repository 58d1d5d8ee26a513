/*
 * Sends a new account's email and password as a JSON POST to the create-user address and turns the
 * answer into a CreateUserStatus. It uses the shared plain client from ApiDataProviderBase, which
 * carries no access token. A 200 OK gives success. Any other status gives its code, plus the
 * service's message when the body can be read.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using PeldeRel.Models;
using Newtonsoft.Json;

namespace PeldeRel.Data
{
    public class ApiCreateUserDataProvider : ApiDataProviderBase
    {
        public async Task<CreateUserStatus> CreateUser(string email, string password)
        {
            // Being offline throws instead of returning a failed status, so callers must handle
            // both outcomes.
            if (!IsConnectedAndAllowed())
            {
                throw new System.Exception("Unable to connect to a network.");
            }

            HttpClient client = GetHttpClient();

            var createUserRequest = new RequestBody { Email = email, Password = password };
            string json = JsonConvert.SerializeObject(createUserRequest);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            string requestUri = App.UrlCreateUser();
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri))
            {
                requestMessage.Content = content;

                HttpResponseMessage response = await client.SendAsync(requestMessage);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return new CreateUserStatus { Success = true, StatusCode = response.StatusCode };
                }
                else
                {
                    // An empty or non-JSON body lands in the catch, either from the parse or from
                    // reading Message on a null result, and the status then has no message.
                    try
                    {
                        var responseFail = JsonConvert.DeserializeObject<ResponseFail>(await response.Content.ReadAsStringAsync());
                        return new CreateUserStatus { Success = false, StatusCode = response.StatusCode, Message = responseFail.Message };
                    }
                    catch
                    {
                        return new CreateUserStatus { Success = false, StatusCode = response.StatusCode };
                    }
                }
            }
        }

        /// <summary>
        /// Serialized with the property names as written, so the JSON fields are Email and
        /// Password.
        /// </summary>
        class RequestBody
        {
            public string Email { get; set; }
            public string Password { get; set; }
        }
        class ResponseFail
        {
            public string Message { get; set; }
        }
    }
}
