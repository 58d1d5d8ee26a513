/*
 * Runs the welcome screen: it hides the navigation bar, opens the sign-in, create-login, about,
 * help and report-problem screens from taps, and reports errors through one messaging channel.
 * Each tap handler catches its own exceptions and sends an ExceptionSender under the "Exception"
 * key. The constructor subscribes HandleException to that same key, so this page both raises and
 * shows its own errors. The subscription stays active until UnsubscribeFromMessaging removes it.
 */
using PeldeRel.Messaging;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WelcomePage : ContentPage
    {
        public WelcomePage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);

            // Any ExceptionSender sent with the "Exception" key, including from other pages,
            // reaches HandleException while this page is subscribed.
            MessagingCenter.Subscribe<ExceptionSender>(this, "Exception", HandleException);

            // Labels have no click event, so taps are wired through gesture recognizers; the async
            // lambda lets the action sheet be awaited inside the command.
            ReportProblemLink.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => { await ReportProblemLink_Clicked(); }) });
            AboutLink.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(AboutLink_Clicked) });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            MobileAnalytics.TrackNavigation("WelcomePage");
        }

        public void UnsubscribeFromMessaging()
        {
            MessagingCenter.Unsubscribe<ExceptionSender>(this, "Exception");
        }

        private void SignInButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                Navigation.PushAsync(new SignInPage());
            }
            catch (Exception ex)
            {
                // The prefixed message becomes the alert text once HandleException receives it.
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
            }
        }

        private void CreateLoginButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                Navigation.PushAsync(new CreateLoginPage());
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
            }
        }

        private void AboutLink_Clicked()
        {
            try
            {
                Navigation.PushAsync(new AboutPage());
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
            }
        }

        private async Task ReportProblemLink_Clicked()
        {
            try
            {
                string helptype = await DisplayActionSheet("Help and Feedback", "Cancel", null, "? Help", "! Report an issue to developer");
                // A cancelled or empty choice skips the switch, so dismissing the sheet does
                // nothing.
                if (!string.IsNullOrEmpty(helptype) && helptype != "Cancel")
                {
                    switch (helptype)
                    {
                        case "? Help":
                            // The help choice opens an external address through the platform
                            // launcher, and this page stays on the navigation stack.
                            await Xamarin.Essentials.Launcher.TryOpenAsync("https://support.example/collection/775-member-help");
                            break;
                        case "! Report an issue to developer":
                            await Navigation.PushAsync(new ReportProblemPage());
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender { Message = "Unable to perform action. " + ex.Message, Exception = ex }, "Exception");
            }
        }

        /// <summary>
        /// Logs first, then shows the alert on the main thread because the message may arrive from
        /// any thread; the alert is not awaited, so the handler returns before the user dismisses
        /// it.
        /// </summary>
        public void HandleException(ExceptionSender sender)
        {
            Utility.LogException(sender.Exception);

            Device.BeginInvokeOnMainThread(() =>
            {
                DisplayAlert("Warning", sender.Message, "Ok");
            });
        }
    }
}
