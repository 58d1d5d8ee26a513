/*
 * Collects an email address and asks the server to email a password reset link. The constructor
 * sets the title, and each appearance sets the instructions and records a navigation event. The
 * button handler disables itself, then checks the connection and the email format, showing an
 * alert and stopping at the first failure. Only after both checks pass does it call the reset
 * provider, which either confirms and pops back or reports the server's error. Exceptions are
 * broadcast via MessagingCenter, and the finally block stops the spinner and re-enables the
 * button.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PeldeRel.Models;
using PeldeRel.Data;
using PeldeRel.Messaging;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResetPasswordPage : ContentPage
    {
        public ResetPasswordPage()
        {
            InitializeComponent();

            Title = "Reset Password";
            // The return key only dismisses the keyboard; it does not submit the request.
            EmailAddressEntry.ReturnCommand = new Command(() => EmailAddressEntry.Unfocus());
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            ResetPasswordLabel.Text = "Enter your email address as it appears in your organization's directory and we'll send you a link to reset your password.";

            MobileAnalytics.TrackNavigation("ResetPasswordPage");
        }

        private async void ResetPasswordButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Disabling first stops repeated taps from sending duplicate requests while the
                // handler awaits.
                ResetPasswordButton.IsEnabled = false;
                if (!Utility.IsConnectedAndAllowed())
                {
                    var alert = App.DisplayAlertMessageNoNetwork();
                    await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
                    ResetPasswordButton.IsEnabled = true;
                    return;
                }

                // Trimming strips stray whitespace, and null text stays null so the next check
                // catches it.
                var email = EmailAddressEntry.Text?.Trim();
                if (string.IsNullOrEmpty(email))
                {
                    await DisplayAlert("", "You must supply a valid email address.", "Ok");
                    ResetPasswordButton.IsEnabled = true;
                    return;
                }
                if (!Utility.IsValidEmail(email))
                {
                    await DisplayAlert("", "You must supply a valid email address.", "OK");
                    ResetPasswordButton.IsEnabled = true;
                    return;
                }

                ResetPasswordActivityIndicator.IsRunning = true;
                var resetPasswordApiDataProvider = new ApiResetPasswordDataProvider();
                var resetPasswordStatus = await resetPasswordApiDataProvider.ResetPasswordRequest(email);
                if (resetPasswordStatus.Success)
                {
                    await DisplayAlert(null, "Thank you. Please check your email for a link to reset your password.", "OK");
                    // Leaves the page only on success; on failure the user stays here to retry.
                    await Navigation.PopAsync();
                }
                else if (!string.IsNullOrEmpty(resetPasswordStatus.Error))
                {
                  await DisplayAlert("Request Unsuccessful", resetPasswordStatus.Error ?? "", "Ok");
                }
                else
                {
                  // With no error text from the server, the status code is the only detail shown.
                  await DisplayAlert("Request Unsuccessful", $"Status Code: {resetPasswordStatus.StatusCode}", "Ok");
                }
            }
            catch (Exception exception)
            {
                // Unexpected errors go to subscribers of the "Exception" message instead of being
                // shown here.
                MessagingCenter.Send(new ExceptionSender { Message = "Unable to perform action. " + exception.Message, Exception = exception }, "Exception");
            }
            finally
            {
                ResetPasswordActivityIndicator.IsRunning = false;
                ResetPasswordButton.IsEnabled = true;
            }
        }
    }
}
