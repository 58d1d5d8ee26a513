/*
 * Stand-in for the gesture library (not served): a StackLayout and a Label that raise Tapped and
 * LongPressing. On a phone the library's renderers raise them from touches; here the stand-in
 * phone's screen raises them for its "tap" and "hold" commands. The licence key is kept and
 * checked by no one.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

[assembly: InternalsVisibleTo("Android")]
[assembly: InternalsVisibleTo("PeldeRel.Tests")]

namespace MR.Gestures
{
    public class TapEventArgs : EventArgs
    {
        public int NumberOfTaps { get; internal set; } = 1;
    }

    public class LongPressEventArgs : EventArgs
    {
    }

    public class StackLayout : Xamarin.Forms.StackLayout
    {
        public event EventHandler<TapEventArgs> Tapped;
        public event EventHandler<LongPressEventArgs> LongPressing;

        internal bool HasTapped => Tapped != null;
        internal bool HasLongPressing => LongPressing != null;

        internal void RaiseTapped() => Tapped?.Invoke(this, new TapEventArgs());
        internal void RaiseLongPressing() => LongPressing?.Invoke(this, new LongPressEventArgs());
    }

    public class Label : Xamarin.Forms.Label
    {
        public event EventHandler<TapEventArgs> Tapped;
        public event EventHandler<LongPressEventArgs> LongPressing;

        internal bool HasTapped => Tapped != null;
        internal bool HasLongPressing => LongPressing != null;

        internal void RaiseTapped() => Tapped?.Invoke(this, new TapEventArgs());
        internal void RaiseLongPressing() => LongPressing?.Invoke(this, new LongPressEventArgs());
    }
}

namespace MR.Gestures.Android
{
    public static class Settings
    {
        public static string LicenseKey { get; set; }
    }
}
