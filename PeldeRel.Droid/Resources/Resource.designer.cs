/*
 * The ids that Debian's aapt (packages aapt and android-framework-res) assigns to the resources
 * under Resources/, as it prints them in R.java. Made, from PeldeRel.Droid, by:
 *   mkdir -p /tmp/r && aapt package -f --ignore-assets '!*.cs' -M Properties/AndroidManifest.xml -S Resources -I /usr/share/android-framework-res/framework-res.apk -J /tmp/r -F /tmp/r/res.apk
 * ('!*.cs' keeps this file out of the resources aapt reads.)
 * aapt takes only lower-case file names, so layout/tabbar.xml, layout/toolbar.xml and the pictures
 * the shared app names (FamilySilhouette.png and the others) keep their C# names here, as Xamarin's
 * designer keeps them.
 */
namespace PeldeRel.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int FamilyDownloading = 0x7f020000;
            public const int FamilySilhouette = 0x7f020001;
            public const int HidePass = 0x7f020002;
            public const int ic_cake_grey_600_24dp = 0x7f020003;
            public const int ic_date_range_grey_600_24dp = 0x7f020004;
            public const int ic_email_grey_600_24dp = 0x7f020005;
            public const int ic_map_grey_600_24dp = 0x7f020006;
            public const int ic_more_vert_24dp = 0x7f020007;
            public const int ic_phone_grey_600_24dp = 0x7f020008;
            public const int ic_refresh_24dp = 0x7f020009;
            public const int icon = 0x7f02000a;
            public const int icon_round = 0x7f02000b;
            public const int MemberDashboardImage = 0x7f02000c;
            public const int ShowPass = 0x7f02000d;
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
