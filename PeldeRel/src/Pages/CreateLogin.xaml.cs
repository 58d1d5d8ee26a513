/*
 * Lets a user sign up: it collects an email address and a password typed twice, checks the
 * connection and the input on the device, then asks ApiCreateUserDataProvider to create the
 * account. The constructor wires a tap that toggles masking on both password boxes and chains the
 * keyboard return key from email to password to confirmation. OnAppearing fills the instruction
 * labels and records the navigation. On success the user is told to confirm by email and is taken
 * to SignInPage; on failure the server message, or else the status code, is shown.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PeldeRel.Models;
using PeldeRel.Data;
using PeldeRel.Messaging;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateLoginPage : ContentPage
    {
        ObservableCollection<Models.Directory> directories = new ObservableCollection<Models.Directory>();

        public CreateLoginPage()
        {
            InitializeComponent();

            Title = "Create Login";

            // Add the show/hide password functionality
            var showHidePasswordTapGestureRecognizer = new TapGestureRecognizer();
            // Each entry flips its own IsPassword, so the two stay matched only if they start
            // matched; the icon follows PasswordEntry alone, showing ShowPass.png while the text
            // is masked.
            showHidePasswordTapGestureRecognizer.Tapped += (s, e) =>
            {
                PasswordEntry.IsPassword = !PasswordEntry.IsPassword;
                PasswordConfirmEntry.IsPassword = !PasswordConfirmEntry.IsPassword;
                ShowHidePasswordButton.Source = PasswordEntry.IsPassword ? "ShowPass.png" : "HidePass.png";
            };
            ShowHidePasswordButton.GestureRecognizers.Add(showHidePasswordTapGestureRecognizer);

            // Setup the return key on the keyboard
            EmailAddressEntry.ReturnCommand = new Command(() => PasswordEntry.Focus());
            PasswordEntry.ReturnCommand = new Command(() => PasswordConfirmEntry.Focus());
            // The last field only dismisses the keyboard here; creating the login still needs the
            // button.
            PasswordConfirmEntry.ReturnCommand = new Command(() => PasswordConfirmEntry.Unfocus());
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Both label texts are set again each time the page appears, replacing whatever the
            // layout held.
            CreateLoginLabel1.Text = "Get started by using your email address to connect to your the directory for your organization.\r\n                        \r\n    It's a good idea to use a strong password that you're not using elsewhere.\r\n                        \r\n    Password must be at least 8 characters and contain at least two of the following special characters: Capital Letters, Numbers or Symbols.";

            CreateLoginLabel2.Text = @"Email Address in your Organization's Directory";

            MobileAnalytics.TrackNavigation(nameof(CreateLoginPage));
        }

        async void CreateLoginButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Disabling the button blocks a second submission while awaits are pending; each
                // early return below re-enables it before leaving.
                CreateLoginButton.IsEnabled = false;

                if (!Utility.IsConnectedAndAllowed())
                {
                    var alert = App.DisplayAlertMessageNoNetwork();
                    await DisplayAlert(alert.Title, alert.Message, alert.Cancel);
                    CreateLoginButton.IsEnabled = true;
                    return;
                }
                
                // Validate credentials & details
                string email = EmailAddressEntry.Text?.Trim();
                // Only the email is trimmed, so an address of just spaces is caught as empty,
                // while spaces in a password count as characters.
                string password = PasswordEntry.Text;
                string confirm = PasswordConfirmEntry.Text;
                if (string.IsNullOrEmpty(email))
                {
                    await DisplayAlert("", "You must supply an email address.", "Ok");
                    CreateLoginButton.IsEnabled = true;
                    return;
                }
                if (!Utility.IsValidEmail(email))
                {
                    await DisplayAlert("", "You must supply a valid email address.", "Ok");
                    CreateLoginButton.IsEnabled = true;
                    return;
                }
                if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(confirm))
                {
                    await DisplayAlert("", "You must supply and confirm a password", "Ok");
                    CreateLoginButton.IsEnabled = true;
                    return;
                }
                // String inequality here is ordinal and case-sensitive, so "Pass1" and "pass1" do
                // not match.
                if (password != confirm)
                {
                    await DisplayAlert("", "The passwords entered did not match.", "Ok");
                    CreateLoginButton.IsEnabled = true;
                    return;
                }

                // If we've passed validation, then let's try to create the login
                CreateLoginIndicator.IsRunning = true;
                ApiCreateUserDataProvider dataProvider = new ApiCreateUserDataProvider();

                // The call is awaited; if it throws, the catch below handles it and no alert from
                // this method is shown.
                CreateUserStatus createUserStatus = await dataProvider.CreateUser(email, password);

                CreateLoginIndicator.IsRunning = false;
                
                if (createUserStatus.Success)
                {
                    await DisplayAlert("Check Your Email", "A confirmation email has been sent to the email address you supplied. \n\nIn order to complete the sign-in process, you need to verify your email address by clicking on the link sent to you in that email.\n\nOnce you confirm your email you may sign in to the app.", "Ok");

                    // PushAsync stacks the sign-in page on top, so this page remains beneath it in
                    // the navigation history.
                    await Navigation.PushAsync(new SignInPage());
                }
                else
                {
                    // An empty or null message from the server falls back to showing the numeric
                    // status code instead.
                    if (!string.IsNullOrEmpty(createUserStatus.Message))
                        await DisplayAlert("Create Login Failed", createUserStatus.Message, "Ok");
                    else
                        await DisplayAlert("Create Login Failed", $"Status Code: {createUserStatus.StatusCode}", "Ok");
                }
            }
            catch (Exception ex)
            {
                CreateLoginIndicator.IsRunning = false;
                // Errors are published under the "Exception" key for any MessagingCenter
                // subscriber of ExceptionSender to report, rather than shown by this page.
                MessagingCenter.Send<ExceptionSender>(new ExceptionSender()
                {
                    Message = "Unable to perform action. " + ex.Message,
                    Exception = ex
                }, "Exception");
            }
            finally
            {
                // The finally block also runs after the early returns and after navigation, so the
                // indicator stops and the button is usable on every path.
                CreateLoginIndicator.IsRunning = false;
                CreateLoginButton.IsEnabled = true;
            }
        }
    }
}
