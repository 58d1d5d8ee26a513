/*
 * Shows the letter grid as a modal page and reports a choice through PickerClosed. The constructor
 * enables only buttons whose letter appears in keys, since every button starts disabled. Both
 * click handlers raise PickerClosed before popping the modal, so a handler must be attached before
 * the page is shown.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldeRel.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListViewScrollToPicker : ContentPage
    {
        public ListViewScrollToPicker(string[] keys)
        {
            InitializeComponent();
            
            // The default string comparer is ordinal and case-sensitive, so only exact single
            // uppercase letters match: "a" or "AB" enable nothing.
            var letterButtons = new System.Collections.Generic.Dictionary<string, Button>
            {
                { "A", AButton },
                { "B", BButton },
                { "C", CButton },
                { "D", DButton },
                { "E", EButton },
                { "F", FButton },
                { "G", GButton },
                { "H", HButton },
                { "I", IButton },
                { "J", JButton },
                { "K", KButton },
                { "L", LButton },
                { "M", MButton },
                { "N", NButton },
                { "O", OButton },
                { "P", PButton },
                { "Q", QButton },
                { "R", RButton },
                { "S", SButton },
                { "T", TButton },
                { "U", UButton },
                { "V", VButton },
                { "W", WButton },
                { "X", XButton },
                { "Y", YButton },
                { "Z", ZButton }
            };
            
            foreach (var key in keys)
            {
                // On a miss TryGetValue leaves letterButton null, so unmatched keys are skipped
                // and duplicate keys simply enable the same button again.
                letterButtons.TryGetValue(key, out var letterButton);
                if (letterButton != null)
                    letterButton.IsEnabled = true;
            }
        }

        public delegate void PickerClosedDelegate(string key);

        public event PickerClosedDelegate PickerClosed;

        private async void SelectButton_OnClicked(object sender, EventArgs e)
        {
            try
            {
                var selectedButton = (Button) sender;
                // The button's Text is the letter reported, so Text must stay a bare letter.
                PickerClosed(selectedButton.Text);
                await Navigation.PopModalAsync();
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // If this is reached the pop is skipped and the picker stays open.
                Utility.LogException(ex);
            }
        }
        
        private async void DismissButton_OnClicked(object sender, EventArgs e)
        {
            // The empty string cannot match any letter, so the subscriber can tell a cancel from a
            // pick.
            PickerClosed("");
            await Navigation.PopModalAsync();
        }
    }
}
