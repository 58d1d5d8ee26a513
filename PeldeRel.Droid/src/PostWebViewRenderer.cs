/*
 * Shows the members web app's Edit My Family page in an Android web view: fetches the user's
 * family id, posts the credentials to the page's address and tells the PostWebView the outcome
 * through InvokeAction (empty text once the page has loaded, a message when it could not).
 */
using System;
using System.Linq;
using Android.Content;
using Android.Webkit;
using PeldeRel.CustomControls;
using PeldeRel.Data;
using PeldeRel.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(PostWebView), typeof(PostWebViewRenderer))]

namespace PeldeRel.Droid
{
    public class PostWebViewRenderer : ViewRenderer<PostWebView, Android.Webkit.WebView>
    {
        public PostWebViewRenderer(Context context) : base(context)
        {
        }

        protected override async void OnElementChanged(ElementChangedEventArgs<PostWebView> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement != null)
            {
                e.OldElement.Cleanup();
            }

            if (e.NewElement == null)
            {
                return;
            }

            var webView = new Android.Webkit.WebView(Context);
            webView.Settings.JavaScriptEnabled = true;
            webView.SetWebViewClient(new PostWebViewClient(e.NewElement));
            SetNativeControl(webView);

            try
            {
                var familyIds = await new ApiUserFamilyIdListDataProvider().ListFamilyIds();
                var familyId = familyIds?.FirstOrDefault()?.FamilyId.ToString();
                if (familyId == null)
                {
                    var familyLabelSingular = await ((App)App.Current).DirectoryPropertyFamilyLabelSingular(App.DirectoryId);
                    e.NewElement.InvokeAction($"We could not find your {familyLabelSingular.ToLower()} in this directory.");
                    return;
                }
                webView.PostUrl(App.UrlEditMyFamilyPage(familyId), App.PostDataEditMyFamilyPage());
            }
            catch (Exception ex)
            {
                e.NewElement.InvokeAction(ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // A page left before its outcome came must not hear of it.
            if (disposing)
            {
                Element?.Cleanup();
            }
            base.Dispose(disposing);
        }

        class PostWebViewClient : WebViewClient
        {
            readonly PostWebView element;
            bool reported;

            public PostWebViewClient(PostWebView element)
            {
                this.element = element;
            }

            public override void OnReceivedError(Android.Webkit.WebView view, ClientError errorCode, string description, string failingUrl)
            {
                Report($"The page could not be loaded: {description}");
            }

            public override void OnReceivedHttpError(Android.Webkit.WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
            {
                if (request.IsForMainFrame)
                {
                    Report($"The page could not be loaded ({errorResponse.StatusCode} {errorResponse.ReasonPhrase}).");
                }
            }

            public override void OnPageFinished(Android.Webkit.WebView view, string url)
            {
                Report("");
            }

            // Android may call OnPageFinished after an error too: only the first outcome counts.
            void Report(string message)
            {
                if (!reported)
                {
                    reported = true;
                    element.InvokeAction(message);
                }
            }
        }
    }
}
