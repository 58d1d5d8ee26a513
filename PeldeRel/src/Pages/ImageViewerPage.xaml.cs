/*
 * Shows a caller-supplied image: the constructor stores the source, and each appearance of the
 * page assigns it to the ViewImage control.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageViewerPage : ContentPage
    {
        public ImageSource _imageSource { get; set; }
        public ImageViewerPage(ImageSource imageSource)
        {
            InitializeComponent();
            _imageSource = imageSource;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Because this runs on every appearance, a new value set on _imageSource after
            // construction takes effect the next time the page appears.
            ViewImage.Source = _imageSource;
        }
    }
}
