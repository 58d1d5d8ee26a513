/*
 * Stands in for the Android OS types MainActivity and a Forms renderer use (Android.App,
 * Android.OS, Android.Content, Android.Content.PM, Android.Runtime, Android.Views). The activity
 * keeps the state Android would keep (theme, window features, a phone's display metrics, the
 * request started for a result) and runs its lifecycle when the stand-in phone (Phone) calls it.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string RoundIcon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public bool Exported { get; set; }
    }

    public class Activity : Context
    {
        public Window Window { get; } = new Window();
        public int ThemeResId { get; private set; }
        public bool IsFinishing { get; private set; }
        /// <summary>The intent and request code of the last StartActivityForResult.</summary>
        public (Intent Intent, int RequestCode)? PendingRequest { get; private set; }

        public virtual void SetTheme(int resId) => ThemeResId = resId;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }

        public virtual void OnBackPressed() => Finish();

        public void Finish() => IsFinishing = true;

        /// <summary>No other app is installed on the stand-in phone: the request waits until the
        /// phone answers it (Phone.AnswerActivity), as a started activity would.</summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            PendingRequest = (intent, requestCode);
            Console.WriteLine($"[starts] {intent?.Action} for result {requestCode}");
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        internal void PerformCreate(Bundle bundle) => OnCreate(bundle);
        internal void PerformStart(bool restart)
        {
            if (restart)
            {
                OnRestart();
            }
            OnStart();
            OnResume();
        }
        internal void PerformStop()
        {
            OnPause();
            OnStop();
        }
        internal void PerformActivityResult(Result resultCode, Intent data)
        {
            var request = PendingRequest ?? throw new InvalidOperationException("No activity was started for a result.");
            PendingRequest = null;
            OnActivityResult(request.RequestCode, resultCode, data);
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();
    }

    public class Intent
    {
        public Intent(string action) => Action = action;

        public string Action { get; set; }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        /// <summary>The stand-in phone's screen: 1080 x 2340 pixels at density 3.</summary>
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics { WidthPixels = 1080, HeightPixels = 2340, Density = 3 };
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Views
{
    public enum WindowFeatures { ActionBar = 8, NoTitle = 1 }

    public class Window
    {
        public List<WindowFeatures> Features { get; } = new List<WindowFeatures>();

        public bool RequestFeature(WindowFeatures featureId)
        {
            Features.Add(featureId);
            return true;
        }
    }

    /// <summary>A native view: what a renderer's Control is.</summary>
    public class View
    {
        public View(Context context) => Context = context;

        public Context Context { get; }
    }
}
