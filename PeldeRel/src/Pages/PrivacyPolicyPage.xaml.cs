/*
 * Shows the XAML-defined privacy policy with a fixed title, and reports the page name to
 * MobileAnalytics each time the page appears.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyPolicyPage : ContentPage
    {
        public PrivacyPolicyPage()
        {
            InitializeComponent();

            Title = "Privacy Policy";
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // OnAppearing fires on every return to this page, not only after construction, so each
            // visit is reported again.
            MobileAnalytics.TrackNavigation(nameof(PrivacyPolicyPage));
        }
    }
}
