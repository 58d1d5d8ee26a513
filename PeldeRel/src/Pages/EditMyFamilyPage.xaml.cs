/*
 * Shows a loading indicator while the web view loads, and hides it when the web view calls back; a
 * non-empty callback message is shown in an alert and then closes the page.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditMyFamilyPage : ContentPage
    {
        public EditMyFamilyPage()
        {
            InitializeComponent();
            editMyFamilyWebView.RegisterAction(async (message) => await PageLoadHandler(message));
        }

        public async Task PageLoadHandler(string message)
        {
            loadingIndicator.IsRunning = false;
            loadingLabel.IsVisible = false;
            // A null or empty message only hides the indicator and the page stays open.
            if (!String.IsNullOrEmpty(message))
            {
                await DisplayAlert("", message, "Ok");
                await Navigation.PopAsync();
            }
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // The label text is filled in after the directory lookup finishes, so the page can
            // show the control before the text is set.
            var familyLabelSingular = await (Application.Current as App).DirectoryPropertyFamilyLabelSingular(App.DirectoryId);
            loadingLabel.Text = $"Just a sec ... we're connecting to your {familyLabelSingular.ToLower()}";
        }
    }
}
