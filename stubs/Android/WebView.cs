/*
 * Stands in for Android's web view (Android.Webkit) for a renderer: it loads a page over HTTP(S)
 * (GET, or POST of form data), keeps its address, title and text, and tells its WebViewClient when the
 * page finished or failed. It accepts the certificate of a loopback host, as the stand-in
 * service makes its own.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;

namespace Android.Webkit
{
    public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, Timeout = -8 }

    public interface IWebResourceRequest
    {
        bool IsForMainFrame { get; }
    }

    public class WebResourceResponse
    {
        public WebResourceResponse(int statusCode, string reasonPhrase)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }

        public int StatusCode { get; }
        public string ReasonPhrase { get; }
    }

    public class WebSettings
    {
        /// <summary>
        /// This stub never runs a page's scripts and reads this flag nowhere, whereas Android runs
        /// the page's JavaScript when it is true.
        /// </summary>
        public bool JavaScriptEnabled { get; set; }
    }

    public class WebViewClient
    {
        public virtual void OnPageFinished(WebView view, string url) { }

        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }

        public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) { }
    }

    public class WebView : Views.View
    {
        static readonly HttpClient http = new HttpClient(new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None || request.RequestUri.IsLoopback,
        });

        WebViewClient client;

        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();

        public string Url { get; private set; }

        public string Title { get; private set; }

        /// <summary>What the phone's screen prints of the page: its body's text, a line per block, a field as [its value].</summary>
        internal string Text { get; private set; }

        public void SetWebViewClient(WebViewClient client) => this.client = client;

        public void LoadUrl(string url) => Load(new HttpRequestMessage(HttpMethod.Get, url));

        /// <summary>Posts the form data (application/x-www-form-urlencoded) and shows the answer.</summary>
        public void PostUrl(string url, byte[] postData) => Load(new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new ByteArrayContent(postData ?? Array.Empty<byte>()) { Headers = { { "Content-Type", "application/x-www-form-urlencoded" } } },
        });

        /// <summary>
        /// Only the page itself is fetched: unlike Android, this stub loads no image, style sheet
        /// or script that the page links to.
        /// </summary>
        async void Load(HttpRequestMessage request)
        {
            Url = request.RequestUri.ToString();
            Title = Text = null;
            try
            {
                using var response = await http.SendAsync(request);
                var html = await response.Content.ReadAsStringAsync();
                Url = response.RequestMessage.RequestUri.ToString();
                Title = WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value.Trim());
                var body = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value;
                body = Regex.Replace(body, "<input(?![^>]*type=\"hidden\")(?:[^>]*?value=\"([^\"]*)\")?[^>]*>", "[$1]", RegexOptions.IgnoreCase);
                body = Regex.Replace(body, "<(br|/p|/h\\d|/legend|/label|/fieldset|/div)\\b[^>]*>", "\n", RegexOptions.IgnoreCase);
                Text = WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]*>", "")).Trim();
                if (!response.IsSuccessStatusCode)
                {
                    client?.OnReceivedHttpError(this, new Request(), new WebResourceResponse((int)response.StatusCode, response.ReasonPhrase));
                }
                client?.OnPageFinished(this, Url);
            }
            catch (HttpRequestException ex)
            {
                // A certificate that fails for a host other than loopback ends up here as Connect,
                // whereas Android reports it to the client's OnReceivedSslError.
                client?.OnReceivedError(this, ex.InnerException is System.Net.Sockets.SocketException socket && socket.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ? ClientError.HostLookup : ClientError.Connect, ex.Message, Url);
            }
            catch (TaskCanceledException ex)
            {
                client?.OnReceivedError(this, ClientError.Timeout, ex.Message, Url);
            }
        }

        sealed class Request : IWebResourceRequest
        {
            public bool IsForMainFrame => true;
        }
    }
}
