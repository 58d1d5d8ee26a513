/*
 * The phone's finger on MR.Gestures elements: raises their Tapped and LongPressing events.
 */
using System;
using Xamarin.Forms;

namespace Android.Headless
{
    static class MrGestures
    {
        public static Action Tap(View view) => null;

        public static Action Hold(View view) => null;
    }
}
