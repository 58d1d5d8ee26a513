/*
 * Adds two public static flags to App, both starting false and shared app-wide.
 */
using System;

using Xamarin.Forms;

namespace PeldeRel
{
    public partial class App : Application
    {
        public static Boolean preLoaded = false;
        public static Boolean postLoaded = false;
    }
}
