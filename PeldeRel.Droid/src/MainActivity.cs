/*
 * Launcher activity that starts the shared Forms app. It switches from the splash theme to the
 * main theme, initialises Essentials and Forms, and publishes the screen size in
 * density-independent units. It then loads App with the Personal folder for its data and the
 * images folder under it, where ImageUtility keeps the pictures, for its pictures. It also sends activity results to a single pending callback and passes
 * permission answers on to Essentials.
 */
using System;
using Android.App;
using Android.OS;
using Android.Content.PM;


using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

using PeldeRel.Droid;
using Android.Runtime;
using Android.Content;

namespace PeldeRel.Droid
{
    [Activity(Name = "com.meldalin.members.MainActivity", Label = "Directory", Icon = "@drawable/icon", RoundIcon = "@drawable/icon_round", Theme = "@style/splashscreen", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, LaunchMode = LaunchMode.SingleTop, Exported = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        Action<int, Result, Intent> resultCallbackvalue;

        protected override void OnCreate(Bundle bundle)
        {
            Window.RequestFeature(Android.Views.WindowFeatures.ActionBar);
            // Replaces the splash theme named in the Activity attribute; this has to happen before
            // base.OnCreate builds the window.
            SetTheme(Resource.Style.MainTheme);

            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(bundle);
            Xamarin.Essentials.Platform.Init(this, bundle);

            // Dividing by Density turns pixels into dp, for example 1080 px at density 3 gives
            // 360.
            App.DisplayScreenWidth = Resources.DisplayMetrics.WidthPixels / Resources.DisplayMetrics.Density;
            App.DisplayScreenHeight = Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density;
            App.DisplayScaleFactor = Resources.DisplayMetrics.Density;

            App.AppId = "com.meldalin.members";

            Xamarin.Forms.Forms.Init(this, bundle);
            MR.Gestures.Android.Settings.LicenseKey = "YOUR-MRGESTURES-LICENSE-KEY";

            var documentsFolder = FileAccessHelper.GetLocalStorageFolderPath();

            // Forms.Init has to run before this line, since App is built on top of Forms.
            LoadApplication(new App(documentsFolder, System.IO.Path.Combine(documentsFolder, "images")));
            Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);
        }

        /// <summary>
        /// Only one callback is held, so a second call made before the first result arrives
        /// replaces the first callback, and the first caller is never told.
        /// </summary>
        public void StartActivity(Intent intent, int requestCode, Action<int, Result, Intent> resultCallback)
        {
            resultCallbackvalue = resultCallback;
            StartActivityForResult(intent, requestCode);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (resultCallbackvalue != null)
            {
                resultCallbackvalue(requestCode, resultCode, data);
                // Cleared after one use, so a later result without a registered callback does not
                // reach an old one.
                resultCallbackvalue = null;
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Essentials needs these answers to finish its own pending permission requests.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
