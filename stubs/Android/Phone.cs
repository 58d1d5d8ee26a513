/*
 * The stand-in phone: starts an app's launcher activity on a main looper thread as Android does,
 * and runs the text screen (see README): after each command, once the main queue is idle, it
 * prints the page on top with numbered views, and the next command acts on those numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Android.Headless
{
    public sealed class Phone : IDisposable
    {
        readonly TextWriter output;
        readonly List<Shown> shown = new List<Shown>();
        Looper looper;

        public Phone(TextWriter output = null) => this.output = output ?? TextWriter.Null;

        /// <summary>How long a command may keep the app busy before the screen is printed anyway.</summary>
        public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(60);

        public Activity Activity { get; private set; }

        public bool Closed { get; private set; }

        /// <summary>The last screen printed.</summary>
        public string Screen { get; private set; }

        public IReadOnlyList<Exception> Crashes => looper?.Crashes ?? new List<Exception>();

        Platform Platform => (Activity as FormsAppCompatActivity)?.Platform;

        /// <summary>The class marked [Activity(MainLauncher = true)], as Android finds it in the manifest.</summary>
        public static Type FindLauncherActivity(Assembly app) =>
            app.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

        /// <summary>Creates the launcher activity on a new main thread, calls OnCreate, OnStart and
        /// OnResume, and prints the first screen.</summary>
        public string Launch(Assembly app)
        {
            var type = FindLauncherActivity(app);
            // The app's private folder is $HOME: .NET on Linux gives XDG_DOCUMENTS_DIR for Personal.
            var home = Environment.GetEnvironmentVariable("HOME");
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", home);
            looper = Looper.PrepareMainLooper();
            looper.Send(() =>
            {
                Activity = (Activity)Activator.CreateInstance(type);
                Activity.PerformCreate(null);
                Activity.PerformStart(false);
                return true;
            });
            return Print(null);
        }

        /// <summary>Runs one command of the text screen and returns what it printed.</summary>
        public string Run(string command)
        {
            var note = looper.Send(() => Execute(command.Trim()));
            return Print(note);
        }

        /// <summary>Hands the activity started for a result its answer, as the other app would.</summary>
        public string AnswerActivity(Result resultCode, Android.Content.Intent data)
        {
            looper.Send(() =>
            {
                Activity.PerformActivityResult(resultCode, data);
                return true;
            });
            return Print(null);
        }

        public void Dispose() => looper?.Quit();

        string Print(string note)
        {
            string text = null;
            for (var round = 0; round < 50; round++)
            {
                looper.WaitIdle(IdleTimeout, () => Platform?.Dialog != null);
                var (screen, changed) = looper.Send(Render);
                text = screen;
                if (!changed)
                {
                    break;
                }
            }
            if (note != null)
            {
                text = note + Environment.NewLine + text;
            }
            Screen = text;
            output.Write(text);
            output.Flush();
            return text;
        }

        string Execute(string command)
        {
            var parts = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var verb = parts.Length > 0 ? parts[0].ToLowerInvariant() : "look";
            var dialog = Platform?.Dialog;
            if (dialog != null && verb != "look" && verb != "back" && verb != "quit")
            {
                return AnswerDialog(dialog, command);
            }
            Shown item = null;
            if (verb == "tap" || verb == "hold" || verb == "type" || verb == "toggle" || verb == "pinch")
            {
                if (parts.Length < 2 || !int.TryParse(parts[1], out var number) || number < 1 || number > shown.Count)
                {
                    return $"? no view {(parts.Length < 2 ? "given" : parts[1])}";
                }
                item = shown[number - 1];
            }
            switch (verb)
            {
                case "look":
                    return null;
                case "tap":
                    return Act(item.Tap, "nothing to tap");
                case "hold":
                    return Act(item.Hold, "nothing to hold");
                case "toggle":
                    return Act(item.Toggle, "not a switch");
                case "type":
                    // The whole text replaces the field's Text at once, so TextChanged fires once
                    // and Completed is never raised. Typing on a phone's keyboard changes the text
                    // key by key.
                    return item.Type == null ? "? not a text field" : Act(() => item.Type(parts.Length > 2 ? parts[2] : ""), null);
                case "pinch":
                    return item.Pinch == null ? "? nothing to pinch"
                        : parts.Length > 2 && double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var scale)
                            ? Act(() => item.Pinch(scale), null) : "? pinch N scale";
                case "back":
                    Activity.OnBackPressed();
                    if (Activity.IsFinishing)
                    {
                        // When back finishes the activity, only OnStop is driven. Android would
                        // pause the activity first and destroy it afterwards.
                        Activity.PerformStop();
                        Closed = true;
                        return "[home] the app is closed";
                    }
                    return null;
                case "menu":
                    var flyout = Platform?.VisiblePages().OfType<FlyoutPage>().LastOrDefault();
                    if (flyout == null)
                    {
                        return "? no menu here";
                    }
                    flyout.IsPresented = true;
                    return null;
                case "sleep":
                    // The activity is stopped without first being paused, which Android would do.
                    Activity.PerformStop();
                    return "[sleep]";
                case "resume":
                    Activity.PerformStart(true);
                    return "[resume]";
                case "network":
                    var network = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
                    if (network != "wifi" && network != "cellular" && network != "none")
                    {
                        return "? network wifi|cellular|none";
                    }
                    // Xamarin.Essentials' Connectivity offers no setter; on a phone the network
                    // state comes from the system.
                    Xamarin.Essentials.Connectivity.SetNetwork(network);
                    return $"[network] {network}";
                case "quit":
                    Activity.PerformStop();
                    Closed = true;
                    return "[quit]";
                default:
                    return "? commands: look, tap N, hold N, type N text, toggle N, pinch N scale, back, menu, sleep, resume, network wifi|cellular|none, quit";
            }
        }

        static string Act(Action action, string missing)
        {
            if (action == null)
            {
                return "? " + missing;
            }
            action();
            return null;
        }

        string AnswerDialog(object dialog, string answer)
        {
            var choices = Choices(dialog);
            var index = int.TryParse(answer, out var number) ? number - 1 : choices.FindIndex(c => c.Text == answer);
            if (index < 0 || index >= choices.Count)
            {
                return "? answer the dialog with a number or its text (or back)";
            }
            Platform.Answer(choices[index].Answer);
            return null;
        }

        static List<(string Text, object Answer)> Choices(object dialog)
        {
            var choices = new List<(string, object)>();
            if (dialog is AlertArguments alert)
            {
                if (alert.Accept != null)
                {
                    choices.Add((alert.Accept, true));
                }
                if (alert.Cancel != null)
                {
                    choices.Add((alert.Cancel, false));
                }
            }
            else if (dialog is ActionSheetArguments sheet)
            {
                foreach (var button in (sheet.Buttons ?? Enumerable.Empty<string>()).Where(b => b != null))
                {
                    choices.Add((button, button));
                }
                if (sheet.Destruction != null)
                {
                    choices.Add((sheet.Destruction, sheet.Destruction));
                }
                if (sheet.Cancel != null)
                {
                    choices.Add((sheet.Cancel, sheet.Cancel));
                }
            }
            return choices;
        }

        /// <summary>On the main thread: shows the pages on screen and writes the page on top.</summary>
        (string, bool) Render()
        {
            shown.Clear();
            var platform = Platform;
            if (platform == null || Closed)
            {
                return (Closed ? "" : "(nothing on screen)" + Environment.NewLine, false);
            }
            var pages = platform.VisiblePages();
            var elements = new List<VisualElement>();
            var text = new System.Text.StringBuilder();
            var top = pages.Last();
            text.AppendLine($"== {top.GetType().Name}{(string.IsNullOrEmpty(top.Title) ? "" : ": " + top.Title)} ==");
            foreach (var item in pages.SelectMany(p => p.ToolbarItems))
            {
                Add(text, 0, "toolbar " + item.Text + (item.IsEnabled ? "" : " (disabled)"), new Shown { Tap = item.IsEnabled ? ((IMenuItemController)item).Activate : null });
            }
            if (top is ContentPage content)
            {
                Walk(text, content.Content, 0, elements, platform);
            }
            var dialog = platform.Dialog;
            if (dialog != null)
            {
                var (title, message) = dialog is AlertArguments alert ? ("alert", alert.Title + Environment.NewLine + alert.Message) : ("choose", ((ActionSheetArguments)dialog).Title);
                text.AppendLine($"!! {title}: {Indent(message?.Trim() ?? "")}");
                var choices = Choices(dialog);
                for (var i = 0; i < choices.Count; i++)
                {
                    text.AppendLine($"  {i + 1}) {choices[i].Text}");
                }
            }
            var changed = platform.Update(elements);
            return (text.ToString(), changed);
        }

        void Walk(System.Text.StringBuilder text, Element element, int depth, List<VisualElement> elements, Platform platform)
        {
            if (element is VisualElement visual)
            {
                if (!visual.IsVisible)
                {
                    return;
                }
                elements.Add(visual);
            }
            var gestures = Gestures(element);
            switch (element)
            {
                case Label label:
                    var words = label.FormattedText?.ToString() ?? label.Text;
                    if (!string.IsNullOrEmpty(words) || gestures.Tap != null)
                    {
                        Add(text, depth, "label " + words, gestures);
                    }
                    return;
                case InputView input:
                    var name = input.StyleId ?? (input as Entry)?.Placeholder ?? (input as SearchBar)?.Placeholder ?? input.GetType().Name;
                    var value = (input as Entry)?.IsPassword == true ? "(password) " + new string('*', input.Text?.Length ?? 0) : input.Text;
                    gestures.Type = typed => input.Text = typed;
                    Add(text, depth, $"{(input is Editor ? "editor" : "entry")} {name}: {value}", gestures);
                    return;
                case Button button:
                    // SendClicked raises Clicked and runs the Command, but Pressed and Released
                    // are not raised, as a finger on a phone would raise them.
                    gestures.Tap = button.IsEnabled ? button.SendClicked : (Action)null;
                    Add(text, depth, "button " + button.Text + (button.IsEnabled ? "" : " (disabled)"), gestures);
                    return;
                case Switch toggle:
                    gestures.Toggle = () => toggle.IsToggled = !toggle.IsToggled;
                    Add(text, depth, "switch " + (toggle.IsToggled ? "on" : "off"), gestures);
                    return;
                case Image image:
                    var zoom = 1.0;
                    for (var e = (Element)image; e is VisualElement v; e = e.Parent)
                    {
                        zoom *= v.Scale;
                    }
                    Add(text, depth, "image " + Source(image.Source) + (zoom == 1 ? "" : $" (zoom {zoom:0.##})"), gestures);
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        Add(text, depth, "busy", gestures);
                    }
                    return;
                case WebView web:
                    Add(text, depth, "web " + ((web.Source as UrlWebViewSource)?.Url ?? "(html)"), gestures);
                    return;
                case ListView list:
                    WalkList(text, list, depth, elements, platform);
                    return;
            }
            if (element is VisualElement withRenderer && platform.RendererOf(withRenderer) is IVisualElementRenderer renderer && renderer.GetType().GetProperty("Control")?.GetValue(renderer) is Android.Webkit.WebView native)
            {
                Add(text, depth, $"web {native.Url} {native.Title}".TrimEnd() + "\n" + native.Text, gestures);
                return;
            }
            foreach (var child in element?.LogicalChildren ?? Enumerable.Empty<Element>())
            {
                Walk(text, child, depth, elements, platform);
            }
        }

        void WalkList(System.Text.StringBuilder text, ListView list, int depth, List<VisualElement> elements, Platform platform)
        {
            if (list.Header is View header)
            {
                Walk(text, header, depth, elements, platform);
            }
            else if (list.Header != null)
            {
                Add(text, depth, "header " + list.Header, new Shown());
            }
            ITemplatedItemsList<Cell> items = list.TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (var g = 0; g < items.Count; g++)
                {
                    var group = items.GetGroup(g);
                    Add(text, depth, "group " + CellText(group.HeaderContent), new Shown());
                    for (var i = 0; i < group.Count; i++)
                    {
                        var (gi, ii, cell) = (g, i, group[i]);
                        Add(text, depth + 1, "row " + CellText(cell), new Shown { Tap = () => list.NotifyRowTapped(gi, ii, cell) });
                    }
                }
            }
            else
            {
                for (var i = 0; i < items.Count; i++)
                {
                    var (ii, cell) = (i, items[i]);
                    Add(text, depth, "row " + CellText(cell), new Shown { Tap = () => list.NotifyRowTapped(ii, cell) });
                }
            }
        }

        static string CellText(Cell cell)
        {
            var texts = new List<string>();
            void Collect(Element e)
            {
                if (e is VisualElement v && !v.IsVisible)
                {
                    return;
                }
                var words = e switch
                {
                    Label l => l.FormattedText?.ToString() ?? l.Text,
                    Button b => b.Text,
                    Image i => i.Source == null ? null : "image " + Source(i.Source),
                    _ => null,
                };
                if (!string.IsNullOrEmpty(words))
                {
                    texts.Add(words);
                }
                foreach (var child in e.LogicalChildren)
                {
                    Collect(child);
                }
            }
            switch (cell)
            {
                case ViewCell view when view.View != null:
                    Collect(view.View);
                    break;
                case TextCell textCell:
                    texts.Add(textCell.Text);
                    texts.Add(textCell.Detail);
                    break;
            }
            return string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t)));
        }

        static string Source(ImageSource source) => source switch
        {
            null => "(none)",
            FileImageSource file => file.File,
            UriImageSource uri => uri.Uri?.ToString(),
            StreamImageSource _ => "(picture)",
            _ => source.ToString(),
        };

        /// <summary>What a finger on the element does: the nearest tap, long press and pinch
        /// handlers on it or on the views around it, as Android passes touches up.</summary>
        static Shown Gestures(Element element)
        {
            var shown = new Shown();
            for (var e = element; e != null && !(e is Page); e = e.Parent)
            {
                if (e is View view)
                {
                    var owner = view;
                    // The first TapGestureRecognizer of the nearest view that has one gets
                    // SendTapped directly, whatever its NumberOfTapsRequired, so a single tap also
                    // stands for a double tap.
                    shown.Tap ??= view.GestureRecognizers.OfType<TapGestureRecognizer>().Select(r => (Action)(() => r.SendTapped(owner))).FirstOrDefault()
                        ?? MrGestures.Tap(view);
                    shown.Hold ??= MrGestures.Hold(view);
                    shown.Pinch ??= view.GestureRecognizers.OfType<PinchGestureRecognizer>().Select(r => (Action<double>)(scale =>
                    {
                        // One pinch is a single start, update and end at the view's center with
                        // the full scale. A real two-finger gesture sends many small updates.
                        var center = new Point(0.5, 0.5);
                        r.SendPinchStarted(owner, center);
                        r.SendPinch(owner, scale, center);
                        r.SendPinchEnded(owner);
                    })).FirstOrDefault();
                }
            }
            return shown;
        }

        void Add(System.Text.StringBuilder text, int depth, string line, Shown item)
        {
            shown.Add(item);
            var hints = (item.Tap != null && !line.StartsWith("button") && !line.StartsWith("row") && !line.StartsWith("toolbar") ? " (tap)" : "")
                + (item.Hold != null ? " (hold)" : "") + (item.Pinch != null ? " (pinch)" : "");
            text.AppendLine($"{shown.Count,3} {new string(' ', depth * 2)}{Indent(line)}{hints}".TrimEnd());
        }

        static string Indent(string line) =>
            string.Join(Environment.NewLine + "      ", (line ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).Where((l, i) => l.Length > 0 || i == 0));

        sealed class Shown
        {
            public Action Tap;
            public Action Hold;
            public Action Toggle;
            public Action<string> Type;
            public Action<double> Pinch;
        }
    }
}
