// Xamarin.Forms keeps global state (Application.Current, the platform services, MessagingCenter):
// the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
