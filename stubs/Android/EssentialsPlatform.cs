/*
 * Stands in for the Android entry points of Xamarin.Essentials: Platform.Init keeps the activity,
 * and OnRequestPermissionsResult keeps the last permission answers for a pending request.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        /// <summary>The last answers: request code, permissions and what the user granted.</summary>
        public static (int RequestCode, string[] Permissions, Permission[] GrantResults)? LastPermissionsResult { get; private set; }

        public static void Init(Activity activity, Bundle bundle) => CurrentActivity = activity;

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) =>
            LastPermissionsResult = (requestCode, permissions, grantResults);
    }
}
