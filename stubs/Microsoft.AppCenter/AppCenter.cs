/*
 * Stand-in for the crash and analytics service SDK (not served). Nothing is sent: once Start has
 * run, analytics events and tracked errors are written to appcenter.log in the app's private
 * folder ($HOME), and an exception that would crash the app is written there with the error
 * attachments the app provides. Before Start, calls are ignored, as the SDK does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        static readonly object LockObject = new object();

        internal static bool Started { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            if (Started)
                return;
            Started = true;
            Log($"Start {string.Join(", ", services.Select(s => s.Name))}");
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crashes.Crashes.ReportCrash(e.ExceptionObject as Exception);
        }

        internal static void Log(string entry)
        {
            if (!Started)
                return;
            lock (LockObject)
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "appcenter.log");
                File.AppendAllText(path, $"{DateTime.UtcNow:O} {entry}{Environment.NewLine}");
            }
        }

        internal static string Format(IDictionary<string, string> properties) =>
            properties == null ? "" : string.Join("; ", properties.Select(p => $"{p.Key}={p.Value}"));
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null) =>
            AppCenter.Log($"Event {name} {AppCenter.Format(properties)}");
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorReport
    {
        public Exception Exception { get; internal set; }
    }

    public class ErrorAttachmentLog
    {
        public string Text { get; private set; }
        public string FileName { get; private set; }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName) =>
            new ErrorAttachmentLog { Text = text, FileName = fileName };
    }

    public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);

    public static class Crashes
    {
        public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null) =>
            AppCenter.Log($"Error {exception?.GetType().Name}: {exception?.Message} {AppCenter.Format(properties)}");

        internal static void ReportCrash(Exception exception)
        {
            AppCenter.Log($"Crash {exception}");
            foreach (var attachment in GetErrorAttachments?.Invoke(new ErrorReport { Exception = exception }) ?? Enumerable.Empty<ErrorAttachmentLog>())
            {
                AppCenter.Log($"Attachment {attachment.FileName}{Environment.NewLine}{attachment.Text}");
            }
        }
    }
}
