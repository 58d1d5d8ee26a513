/*
 * The phone's finger on MR.Gestures elements: raises their Tapped and LongPressing events.
 */
using System;
using Xamarin.Forms;

namespace Android.Headless
{
    static class MrGestures
    {
        /// <summary>
        /// Only StackLayout and Label are handled; any other MR.Gestures view gives null.
        /// </summary>
        public static Action Tap(View view) => view switch
        {
            MR.Gestures.StackLayout layout when layout.HasTapped => layout.RaiseTapped,
            MR.Gestures.Label label when label.HasTapped => label.RaiseTapped,
            _ => null,
        };

        public static Action Hold(View view) => view switch
        {
            MR.Gestures.StackLayout layout when layout.HasLongPressing => layout.RaiseLongPressing,
            MR.Gestures.Label label when label.HasLongPressing => label.RaiseLongPressing,
            _ => null,
        };
    }
}
