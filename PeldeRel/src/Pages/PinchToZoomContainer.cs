/*
 * Lets a single child view be pinch-zoomed and panned while keeping the scaled content inside the
 * container's edges. Pinching scales the content about the pinch point with its anchor fixed at
 * the top-left, and panning shifts its translation. Both handlers share the committed offsets,
 * x/xOffset and y/yOffset, which are updated when either gesture completes, so each new gesture
 * continues from where the previous one stopped.
 */
using System;
using Xamarin.Forms;

namespace PeldeRel.Pages
{
    public class PinchToZoomContainer : ContentView
    {
        /// <summary>
        /// currentScale accumulates across pinches and never drops below 1; startScale is the
        /// content's scale when a pinch begins.
        /// </summary>
        double currentScale = 1;
        double startScale = 1;
        double xOffset = 0;
        double yOffset = 0;
        double x, y;

        public PinchToZoomContainer()
        {
            PinchGestureRecognizer pinchGesture = new PinchGestureRecognizer();
            pinchGesture.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinchGesture);

            var panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(panGesture);
        }

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Running:
                    // Translation is clamped between zero and the negative overflow. With content
                    // width 1000 and screen width 400 the range is [-600, 0], so x = -100 with
                    // TotalX = -700 gives -800, which is clamped to -600.
                    Content.TranslationX = Math.Max(Math.Min(0, x + e.TotalX), -Math.Abs(Content.Width - App.ScreenWidth));
                    Content.TranslationY = Math.Max(Math.Min(0, y + e.TotalY), -Math.Abs(Content.Height - App.ScreenHeight));
                    break;

                case GestureStatus.Completed:
                    x = xOffset = Content.TranslationX;
                    y = yOffset = Content.TranslationY;
                    break;
            }
        }

        void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Started)
            {
                startScale = Content.Scale;
                // A top-left anchor makes scaling grow right and down, so the translation maths
                // below measures from the content's origin.
                Content.AnchorX = 0;
                Content.AnchorY = 0;
            }

            if (e.Status == GestureStatus.Running)
            {
                // e.Scale is the ratio for this update only. With startScale 1 and e.Scale 1.1,
                // currentScale rises by 0.1.
                currentScale += (e.Scale - 1) * startScale;
                currentScale = Math.Max(1, currentScale);

                var renderedX = Content.X + xOffset;
                var deltaX = renderedX / Width;
                var deltaWidth = Width / (Content.Width * startScale);
                var originX = (e.ScaleOrigin.X - deltaX) * deltaWidth;

                var renderedY = Content.Y + yOffset;
                var deltaY = renderedY / Height;
                var deltaHeight = Height / (Content.Height * startScale);
                var originY = (e.ScaleOrigin.Y - deltaY) * deltaHeight;

                var targetX = xOffset - (originX * Content.Width) * (currentScale - startScale);
                var targetY = yOffset - (originY * Content.Height) * (currentScale - startScale);

                // Translation may range from minus the extra size down to zero; at width 300 and
                // scale 2 that is [-300, 0].
                Content.TranslationX = targetX.Clamp(-Content.Width * (currentScale - 1), 0);
                Content.TranslationY = targetY.Clamp(-Content.Height * (currentScale - 1), 0);
                Content.Scale = currentScale;
            }

            if (e.Status == GestureStatus.Completed)
            {
                xOffset = x = Content.TranslationX;
                yOffset = y = Content.TranslationY;
            }
        }
    }

    public static class DoubleExtensions
    {
        /// <summary>
        /// Raises to min, then lowers to max; if min exceeds max, the result is max.
        /// </summary>
        public static double Clamp(this double self, double min, double max)
        {
            return Math.Min(max, Math.Max(self, min));
        }
    }

}
