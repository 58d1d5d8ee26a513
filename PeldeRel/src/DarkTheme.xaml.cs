/*
 * Code-behind that fills this resource dictionary from its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DarkTheme : ResourceDictionary
    {
        public DarkTheme()
        {
            // Skipping this call leaves the dictionary empty, so no theme keys resolve.
            InitializeComponent();
        }
    }
}
