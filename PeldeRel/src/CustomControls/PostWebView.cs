/*
 * A Xamarin.Forms view with a bindable Uri string and one stored string callback: RegisterAction
 * sets it, InvokeAction forwards data to it, and Cleanup drops it.
 */
using System;
using Xamarin.Forms;

namespace PeldeRel.CustomControls
{
    public class PostWebView : View
    {
        /// <summary>
        /// Binds one-way by default, and its initial value is null.
        /// </summary>
        public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(string), typeof(PostWebView), default(string), BindingMode.OneWay);

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        private Action<string> action;

        /// <summary>
        /// Only one callback is held, so each call replaces any earlier one.
        /// </summary>
        public void RegisterAction(Action<string> callback)
        {
            action = callback;
        }

        public void Cleanup()
        {
            action = null;
        }

        public void InvokeAction(string data)
        {
            // Calls made before registration, after Cleanup, or with null data are ignored.
            if (action == null || data == null)
            {
                return;
            }
            action(data);
        }
    }
}
