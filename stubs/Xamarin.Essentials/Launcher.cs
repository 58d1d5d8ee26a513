/*
 * Stand-in for Xamarin.Essentials' ways of opening other apps (Launcher, Browser, Map) and for the
 * Clipboard. No other app is on the stand-in phone: each address is printed as "[opens] address"
 * and kept in Opened, in order, where tests read it. The clipboard keeps its text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        internal static List<string> Opened { get; } = new List<string>();

        // schemes an Android phone has an app for
        static readonly string[] Schemes = { "tel", "sms", "mailto", "http", "https", "geo", "market" };

        public static Task<bool> CanOpenAsync(string uri) =>
            Task.FromResult(Schemes.Contains(uri.Split(':')[0].ToLowerInvariant()));

        public static Task OpenAsync(string uri)
        {
            Open(uri);
            return Task.CompletedTask;
        }

        public static async Task<bool> TryOpenAsync(string uri)
        {
            if (!await CanOpenAsync(uri))
                return false;
            Open(uri);
            return true;
        }

        internal static void Open(string uri)
        {
            lock (Opened)
            {
                Opened.Add(uri);
            }
            Console.WriteLine($"[opens] {uri}");
        }
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri)
        {
            Launcher.Open(uri);
            return Task.CompletedTask;
        }
    }

    public class Placemark
    {
        public string Thoroughfare { get; set; }
        public string SubThoroughfare { get; set; }
        public string Locality { get; set; }
        public string AdminArea { get; set; }
        public string PostalCode { get; set; }
    }

    public static class Map
    {
        public static Task OpenAsync(Placemark placemark)
        {
            // as Android does: a geo query of the address parts that are given
            var parts = new[] { placemark.Thoroughfare, placemark.SubThoroughfare, placemark.Locality, placemark.AdminArea, placemark.PostalCode }
                .Where(p => !string.IsNullOrWhiteSpace(p));
            Launcher.Open("geo:0,0?q=" + Uri.EscapeDataString(string.Join(" ", parts)));
            return Task.CompletedTask;
        }
    }

    public static class Clipboard
    {
        internal static string Text { get; private set; }

        public static bool HasText => !string.IsNullOrEmpty(Text);

        public static Task SetTextAsync(string value)
        {
            Text = value;
            return Task.CompletedTask;
        }
    }
}
