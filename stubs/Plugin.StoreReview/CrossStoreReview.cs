/*
 * Stand-in for the store review plugin (not served). On Android it opens the app's page in the
 * store app; here that address goes to the stand-in phone's launcher, which prints and lists it.
 */
using Xamarin.Essentials;

namespace Plugin.StoreReview
{
    public interface IStoreReview
    {
        void OpenStoreReviewPage(string appId);
    }

    public static class CrossStoreReview
    {
        public static IStoreReview Current { get; } = new StoreReviewImplementation();

        class StoreReviewImplementation : IStoreReview
        {
            public void OpenStoreReviewPage(string appId) => Launcher.OpenAsync($"market://details?id={appId}");
        }
    }
}
