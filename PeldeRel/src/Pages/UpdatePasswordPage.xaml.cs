/*
 * Lets the user change their password on this page. The constructor wires a tap that toggles
 * masking on all three entries, and it chains the keyboard's return key through them. OnAppearing
 * sets the guidance text and records the visit. The button handler checks connectivity, validates
 * the fields and sends the change to the API. On success it stores the new password in the app's
 * properties and closes the page. The button stays disabled while the handler runs.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net.Http;
using PeldeRel.Models;
using PeldeRel.Data;
using PeldeRel.Messaging;


namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdatePasswordPage : ContentPage
    {
        public UpdatePasswordPage()
        {
            InitializeComponent();
            Title = "Update Password";

            // Show/Hide Password
            var showHidePasswordTap = new TapGestureRecognizer();
            // Each entry's masking is inverted separately. The icon follows PasswordEntry's new
            // state: a masked entry shows ShowPass.png and an unmasked one shows HidePass.png.
            showHidePasswordTap.Tapped += (s, e) =>
            {
                PasswordEntry.IsPassword = !PasswordEntry.IsPassword;
                PasswordConfirmEntry.IsPassword = !PasswordConfirmEntry.IsPassword;
                OldPasswordEntry.IsPassword = !OldPasswordEntry.IsPassword;
                ShowHidePasswordButton.Source = PasswordEntry.IsPassword ? "ShowPass.png" : "HidePass.png";
            };
            ShowHidePasswordButton.GestureRecognizers.Add(showHidePasswordTap);

            //Keyboard Focus
            OldPasswordEntry.ReturnCommand = new Command(() => PasswordEntry.Focus());
            // Return moves focus from the old password to the new one, then to the confirmation.
            // The last entry only drops focus and does not submit the form.
            PasswordEntry.ReturnCommand = new Command(() => PasswordConfirmEntry.Focus());
            PasswordConfirmEntry.ReturnCommand = new Command(() => PasswordConfirmEntry.Unfocus());
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ChangePasswordLabel1.Text = "It's a good idea to use a strong password that you're not using elsewhere.\r\n                        \r\n    Password must be at least 8 characters and contain at least two of the following special characters: Capital Letters, Numbers or Symbols.";

            
            // Track page
            MobileAnalytics.TrackNavigation("UpdatePasswordPage");
        }

        async void ChangePasswordButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Disabled first so a second tap cannot start another request while this one is
                // awaiting. Each early return re-enables it, and finally re-enables it on every
                // path.
                ChangePasswordButton.IsEnabled = false;

                if (!Utility.IsConnectedAndAllowed())
                {
                    var displayAlertMessage = App.DisplayAlertMessageNoNetwork();
                    await DisplayAlert(displayAlertMessage.Title, displayAlertMessage.Message, displayAlertMessage.Cancel);
                    ChangePasswordButton.IsEnabled = true;
                    return;
                }

                // Validate Fields...
                var oldPassword = OldPasswordEntry.Text;
                var password = PasswordEntry.Text;
                var confirm = PasswordConfirmEntry.Text;

                // Checks run in order, so a missing old password is reported before a missing new
                // one. Null and empty are treated alike, and whitespace-only text passes.
                if (string.IsNullOrEmpty(oldPassword))
                {
                    await DisplayAlert("", "You must supply your existing password.", "Ok");
                    ChangePasswordButton.IsEnabled = true;
                    return;
                }
                if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(confirm))
                {
                    await DisplayAlert("", "You must supply and confirm a password", "Ok");
                    ChangePasswordButton.IsEnabled = true;
                    return;
                }
                // String inequality is ordinal, so "Abc" and "abc" count as a mismatch.
                if (password != confirm)
                {
                    await DisplayAlert("", "The passwords entered did not match.", "Ok");
                    ChangePasswordButton.IsEnabled = true;
                    return;
                }

                ChangePasswordIndicator.IsRunning = true;

                var updatePasswordProvider = new ApiUpdatePasswordDataProvider();

                // The confirmation is sent along with the new password even though the two are
                // already known to be equal.
                UpdatePasswordStatus state = await updatePasswordProvider.UpdatePasswordRequest(oldPassword, password, confirm);

                //Stop Async Indicator
                ChangePasswordIndicator.IsRunning = false;

                if (state.Success)
                {
                    // The local copy is replaced only after the server reports success.
                    // SavePropertiesAsync then writes Application.Properties to storage.
                    await ((App)Application.Current).SetUserPropertyPassword(password);
                    await Application.Current.SavePropertiesAsync();

                    await DisplayAlert("Your password has been updated.", "", "Ok");
                    await Navigation.PopAsync();

                }
                else
                {
                    // The provider's message becomes the alert body, and the page stays open for
                    // another try.
                    await DisplayAlert("Update Password Failed", state.Message, "Ok");
                }
            }
            catch (Exception exception)
            {
                ChangePasswordIndicator.IsRunning = false;
                // The error is not shown here; it is sent to whatever subscribes to the
                // "Exception" message.
                MessagingCenter.Send(new ExceptionSender { Message = $"Unable to perform action. {exception.Message}", Exception = exception }, "Exception");
            }
            finally
            {
                // This also runs after the early returns and after PopAsync.
                ChangePasswordIndicator.IsRunning = false;
                ChangePasswordButton.IsEnabled = true;

            }
        }
    }
}
