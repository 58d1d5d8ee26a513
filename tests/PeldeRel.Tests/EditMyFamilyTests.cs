// Edit My Family as a person does it, through the stand-in phone's text screen: the members
// web app's page in the PostWebView renderer's web view, and the alerts that take the user back.
using System.Linq;
using Xunit;

namespace PeldeRel.Tests
{
    public sealed class EditMyFamilyTests : PhoneTest
    {
        [Fact]
        public void EditMyFamilyShowsTheFamilyPageOrAlertsAndGoesBack()
        {
            Launch();
            SignIn("anna@example.org", "Sunday2026!");
            phone.Run("menu");
            var page = On("tap", "row Edit My Family");
            Assert.StartsWith("== EditMyFamilyPage", page);
            Assert.Contains("Suggest edits: Anders", page);
            Assert.Contains("[erik@example.org]", page);
            Assert.DoesNotContain("busy", page);
            Assert.StartsWith("== MemberDashboardPage", phone.Run("back"));

            // The web app refuses the posted credentials: the page failed.
            service.Store.FindAccount("anna@example.org").Password = "Changed2026!";
            phone.Run("menu");
            var failed = On("tap", "row Edit My Family");
            Assert.Contains("!! alert:", failed);
            Assert.Contains("The page could not be loaded (401 Unauthorized).", failed);
            Assert.StartsWith("== MemberDashboardPage", phone.Run("Ok"));

            // Anna stays a person of the directory, but her family is gone: she has no family.
            lock (service.Store.Lock)
            {
                service.Store.Directories[0].Rows["Families"].First(f => (string)f["LastName"] == "Anders")["StatusTypeId"] = 99;
            }
            phone.Run("menu");
            Assert.Contains("We could not find your family in this directory.", On("tap", "row Edit My Family"));
            Assert.StartsWith("== MemberDashboardPage", phone.Run("Ok"));
        }
    }
}
