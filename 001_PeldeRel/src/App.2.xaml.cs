using System;

using Xamarin.Forms;

using PeldeRel.Models;
using PeldeRel.Pages;

namespace PeldeRel
{
    public partial class App : Application
    {
        public static Boolean preLoaded = false;
        public static Boolean postLoaded = false;

        public App()
        {
            InitializeComponent();
            MainPage = new NavigationPage(new SignInPage())
            {
                BarBackgroundColor = Color.FromHex(Utility.GetHexColors().White),
                BarTextColor = Color.FromHex(Utility.GetHexColors().TealBlue)
            };
        }

        public static DisplayAlertMessage DisplayAlertMessageNoNetwork()
        {
            return new DisplayAlertMessage
            {
                Title = "Internet Connection Not Found",
                Message = "You are not currently connected to the internet, or the internet is not accessible. " +
                    "You won't be able to make requests to your directory until you are connected. " +
                    "Please make sure you are connected to the internet before proceeding.",
                Cancel = "Ok"
            };
        }
    }
}
