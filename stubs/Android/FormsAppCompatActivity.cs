/*
 * Stands in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android), headless:
 * FormsAppCompatActivity loads the Application and drives its lifecycle, the Platform keeps the
 * alerts and action sheets the pages ask for, shows pages (appearing, disappearing) and creates
 * the renderers registered for the elements it shows, as Android's platform does.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        Application application;
        bool started;

        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        /// <summary>What the activity shows: the application's pages and their dialogs.</summary>
        public Platform Platform { get; private set; }

        /// <summary>
        /// Unlike Xamarin.Forms, which throws ArgumentNullException for a null application, this
        /// accepts one and fails only later when the Platform reads its pages. It also sets no
        /// content view, so nothing is laid out or drawn.
        /// </summary>
        protected void LoadApplication(Application application)
        {
            if (!Forms.IsInitialized)
            {
                throw new InvalidOperationException("Call Forms.Init (Context, Bundle) before LoadApplication.");
            }
            Platform?.Dispose();
            Application.SetCurrentApplication(application);
            this.application = application;
            Platform = new Platform(this, application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started)
            {
                started = true;
                application?.SendStart();
            }
            else
            {
                application?.SendResume();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            application?.SendSleep();
        }

        public override void OnBackPressed()
        {
            if (Platform?.SendBackButtonPressed() != true)
            {
                base.OnBackPressed();
            }
        }
    }

    public sealed class Platform : IDisposable
    {
        readonly Context context;
        readonly Application application;
        readonly List<object> dialogs = new List<object>();
        readonly Dictionary<VisualElement, IVisualElementRenderer> renderers = new Dictionary<VisualElement, IVisualElementRenderer>();
        List<Page> shown = new List<Page>();

        internal Platform(Context context, Application application)
        {
            this.context = context;
            this.application = application;
            // Alerts and action sheets are only recorded here, for the screen to print and answer.
            // Xamarin.Forms' Android platform shows a native Android dialog for each.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, arguments) => Open(arguments));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, arguments) => Open(arguments));
        }

        /// <summary>The open alert (AlertArguments) or action sheet (ActionSheetArguments) on top, or null.</summary>
        public object Dialog
        {
            get
            {
                lock (dialogs)
                {
                    return dialogs.LastOrDefault();
                }
            }
        }

        void Open(object dialog)
        {
            lock (dialogs)
            {
                dialogs.Add(dialog);
            }
        }

        /// <summary>Answers the dialog on top: for an alert true is accept, for an action sheet the button's text.</summary>
        public void Answer(object answer)
        {
            var dialog = Dialog;
            lock (dialogs)
            {
                dialogs.Remove(dialog);
            }
            if (dialog is AlertArguments alert)
            {
                alert.SetResult((bool)answer);
            }
            else if (dialog is ActionSheetArguments sheet)
            {
                sheet.SetResult((string)answer);
            }
        }

        /// <summary>The pages on screen from the root to the page on top: modal pages over the main
        /// page, a navigation page's current page, a flyout page's detail (its flyout when open).</summary>
        public List<Page> VisiblePages()
        {
            var pages = new List<Page>();
            var modals = application.NavigationProxy.ModalStack;
            var page = modals.Count > 0 ? modals[modals.Count - 1] : application.MainPage;
            while (page != null)
            {
                pages.Add(page);
                page = page switch
                {
                    FlyoutPage flyout => flyout.IsPresented ? flyout.Flyout : flyout.Detail,
                    IPageContainer<Page> container => container.CurrentPage,
                    _ => null,
                };
            }
            return pages;
        }

        /// <summary>Shows the pages now on screen as Android's platform would: pages that left get
        /// Disappearing (and their renderers go once they left every stack), pages that came get
        /// Appearing, and each element shown gets its registered renderer. True if anything changed.</summary>
        public bool Update(IEnumerable<VisualElement> shownElements)
        {
            var now = VisiblePages();
            var changed = false;
            foreach (var page in Enumerable.Reverse(shown).Where(p => !now.Contains(p)))
            {
                page.SendDisappearing();
                changed = true;
            }
            foreach (var page in now.Where(p => !shown.Contains(p)))
            {
                page.IsPlatformEnabled = true;
                page.SendAppearing();
                changed = true;
            }
            shown = now;
            foreach (var element in renderers.Keys.Where(e => !IsInStacks(e)).ToList())
            {
                renderers[element].Dispose();
                renderers.Remove(element);
            }
            return changed | (shownElements != null && shownElements.Select(CreateRenderer).Any(created => created));
        }

        public IVisualElementRenderer RendererOf(VisualElement element) => renderers.TryGetValue(element, out var renderer) ? renderer : null;

        bool CreateRenderer(VisualElement element)
        {
            if (renderers.ContainsKey(element) || !(Registrar.Registered.GetHandlerType(element.GetType()) is Type type) || !typeof(IVisualElementRenderer).IsAssignableFrom(type))
            {
                return false;
            }
            // The renderer gets only the Context. It is never measured, laid out or added to a
            // view hierarchy, as it would be on a real Android screen.
            var renderer = (IVisualElementRenderer)Activator.CreateInstance(type, context);
            renderers[element] = renderer;
            renderer.SetElement(element);
            return true;
        }

        bool IsInStacks(Element element)
        {
            var roots = application.NavigationProxy.ModalStack.Append(application.MainPage).ToList();
            for (var e = element; e != null; e = e.Parent)
            {
                if (roots.Contains(e))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Android's back key: closes the dialog on top, else the modal page on top (unless
        /// it handles the key), else asks the main page. False when nothing took it.</summary>
        public bool SendBackButtonPressed()
        {
            if (Dialog is AlertArguments)
            {
                Answer(false);
                return true;
            }
            if (Dialog is ActionSheetArguments sheet)
            {
                Answer(sheet.Cancel);
                return true;
            }
            var modals = application.NavigationProxy.ModalStack;
            if (modals.Count > 0)
            {
                if (!modals[modals.Count - 1].SendBackButtonPressed())
                {
                    application.NavigationProxy.PopModalAsync();
                }
                return true;
            }
            return application.MainPage?.SendBackButtonPressed() == true;
        }

        public void Dispose()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            foreach (var renderer in renderers.Values)
            {
                renderer.Dispose();
            }
            renderers.Clear();
        }
    }

    public interface IVisualElementRenderer : IDisposable
    {
        VisualElement Element { get; }
        void SetElement(VisualElement element);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.View, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context) { }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public event EventHandler<ElementChangedEventArgs<TElement>> ElementChanged;

        void IVisualElementRenderer.SetElement(VisualElement element) => SetElement((TElement)element);

        public void SetElement(TElement element)
        {
            var old = Element;
            if (old != null)
            {
                old.PropertyChanged -= OnElementPropertyChanged;
            }
            Element = element;
            if (element != null)
            {
                element.PropertyChanged += OnElementPropertyChanged;
            }
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) => ElementChanged?.Invoke(this, e);

        /// <summary>
        /// This is empty in this stub. Xamarin.Forms' VisualElementRenderer updates the native view
        /// here when the element's properties change.
        /// </summary>
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && Element != null)
            {
                Element.PropertyChanged -= OnElementPropertyChanged;
            }
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context) : base(context) { }

        public TNativeView Control { get; private set; }

        /// <summary>
        /// This only stores the control. Xamarin.Forms' ViewRenderer also adds it as a child view
        /// of the renderer.
        /// </summary>
        protected void SetNativeControl(TNativeView control) => Control = control;

        protected virtual TNativeView CreateNativeControl() => default;
    }
}
