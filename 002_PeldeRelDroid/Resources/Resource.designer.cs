/*
 * The ids that Debian's aapt (packages aapt and android-framework-res) assigns to the resources
 * under Resources/, as it prints them in R.java. Made, from 002_PeldeRelDroid, by:
 *   mkdir -p /tmp/r && aapt package -f --ignore-assets '!*.cs' -M Properties/AndroidManifest.xml -S Resources -I /usr/share/android-framework-res/framework-res.apk -J /tmp/r -F /tmp/r/res.apk
 * ('!*.cs' keeps this file out of the resources aapt reads.)
 * aapt takes only lower-case file names, so layout/tabbar.xml and layout/toolbar.xml keep the
 * names Tabbar and Toolbar here, as Xamarin's designer keeps the C# names of its layouts.
 */
namespace PeldeRel.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int icon = 0x7f020000;
            public const int icon_round = 0x7f020001;
        }

        public partial class Layout
        {
            public const int Tabbar = 0x7f030000;
            public const int Toolbar = 0x7f030001;
        }

        public partial class Style
        {
            public const int MainTheme = 0x7f040000;
            public const int splashscreen = 0x7f040001;
        }
    }
}
