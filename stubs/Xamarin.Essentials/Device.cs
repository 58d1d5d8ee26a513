/*
 * Stand-in for Xamarin.Essentials' device information (AppInfo, DeviceInfo, VersionTracking), as
 * the stand-in phone of stubs/Android reports it. The served package's netstandard build throws
 * for all of these. The requested theme is the device setting DEVICE_THEME (Light or Dark; Light
 * when unset). VersionTracking keeps the versions launched in a file in the app's folder ($HOME),
 * so a second launch sees what the first recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Android")]
[assembly: InternalsVisibleTo("AndroidLauncher")]
[assembly: InternalsVisibleTo("PeldeRel.Tests")]

namespace Xamarin.Essentials
{
    public enum AppTheme
    {
        Unspecified,
        Light,
        Dark
    }

    public static class AppInfo
    {
        internal const string VersionString = "2.11";
        internal const string BuildString = "211";

        public static AppTheme RequestedTheme =>
            Enum.TryParse(Environment.GetEnvironmentVariable("DEVICE_THEME"), true, out AppTheme theme) && theme != AppTheme.Unspecified ? theme : AppTheme.Light;
    }

    public readonly struct DevicePlatform
    {
        readonly string name;

        DevicePlatform(string name) => this.name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => name;
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;

        public static string VersionString => "11";

        public static string Manufacturer => "Stand-in";

        public static string Model => "Headless phone";
    }

    public static class VersionTracking
    {
        static List<string> versions;

        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".versiontracking");

        public static string CurrentVersion => AppInfo.VersionString;

        public static string CurrentBuild => AppInfo.BuildString;

        /// <summary>True on the first launch of this version, as recorded by the launch before Track.</summary>
        public static bool IsFirstLaunchForVersion(string version) =>
            CurrentVersion == version && IsFirstLaunchForCurrentVersion;

        static bool IsFirstLaunchForCurrentVersion { get; set; }

        public static void Track()
        {
            versions = File.Exists(FilePath) ? new List<string>(File.ReadAllLines(FilePath)) : new List<string>();
            IsFirstLaunchForCurrentVersion = !versions.Contains(CurrentVersion);
            if (IsFirstLaunchForCurrentVersion)
            {
                versions.Add(CurrentVersion);
                File.WriteAllLines(FilePath, versions);
            }
        }
    }
}
