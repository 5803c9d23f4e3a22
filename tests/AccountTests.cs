/*
 * Exercises account registration, activation and profiles through the SOAP service and the shared
 * server controller. Register starts an activation for a fresh address and takes the secret from
 * the one mail that address received; RegisterActive then finishes that activation. The other test
 * classes reuse both helpers to make readers. Each test uses new Guid-based addresses and keys, so
 * no test sees another's users.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Services.Protocols;
using System.Xml;
using B3.LiveHelpServerKit;
using Xunit;

namespace Feedback.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Registers a reader and gives its Guid and the secret of the activation link mailed to it.
        /// </summary>
        public static string Register(Service.FeedbackExplorer.FeedbackExplorer service, string address, out string secret)
        {
            string userGuid = service.StartActivateUser("reader", address, "Ann", "Lee", "NZ", "6011", "F", "en");
            // Single fails the test unless exactly one mail went to this new address.
            string mail = TestSite.MailsTo(address).Single();
            // Takes the 36-character lower-case Guid after SecretGuid= in the activation link;
            // with no match the group is empty and secret becomes an empty string.
            secret = Regex.Match(mail, @"http://127\.0\.0\.1:8080/FinishActivateUser\.aspx\?SecretGuid=([0-9a-f-]{36})").Groups[1].Value;
            return userGuid;
        }

        public static string RegisterActive(Service.FeedbackExplorer.FeedbackExplorer service, string address)
        {
            string secret;
            string userGuid = Register(service, address, out secret);
            // Activation goes through the shared controller rather than the SOAP client and must
            // report success.
            Assert.True(LiveHelpServerController.Current.FinishActivateUser(secret));
            return userGuid;
        }

        [Fact]
        public void RegistrationMailsTheActivationLinkAndActivationMakesTheUserActive()
        {
            var service = TestSite.Service();
            string secret;
            string userGuid = Register(service, Guid.NewGuid() + "@example.org", out secret);
            Assert.Equal("Pending", service.CheckUserStatus(userGuid));

            var configuration = new FeedbackServerWebSiteConfiguration(null, "/");
            var controller = new LiveHelpServerController(configuration.SQLServer, configuration.DatabaseName, configuration.SQLUsername, configuration.SQLPassword, null);
            // An unknown Guid and a string that is not a Guid both return false instead of
            // throwing; only the mailed secret activates the user.
            Assert.False(controller.FinishActivateUser(Guid.NewGuid().ToString()));
            Assert.False(controller.FinishActivateUser("not a guid"));
            Assert.True(controller.FinishActivateUser(secret));
            Assert.Equal("Active", service.CheckUserStatus(userGuid));
        }

        [Fact]
        public void UnknownUserHasNoStatusAndNoProfile()
        {
            var service = TestSite.Service();
            // An unknown user is a SOAP fault whose detail carries ErrorCode 4, while the profile
            // calls answer null and "False" instead of faulting.
            SoapException fault = Assert.Throws<SoapException>(() => service.CheckUserStatus(Guid.NewGuid().ToString()));
            Assert.Contains("ErrorCode=\"4\"", fault.Detail.OuterXml);
            Assert.Null(LiveHelpServerController.Current.GetUserProfile(Guid.NewGuid()));
            Assert.Equal("False", service.UpdateUserProfile(Guid.NewGuid().ToString(), "<UserProfile />"));
        }

        [Fact]
        public void ProfileIsStoredAndUpdated()
        {
            var service = TestSite.Service();
            string secret;
            string userGuid = Register(service, Guid.NewGuid() + "@example.org", out secret);
            XmlDocument profile = service.GetUserProfile(userGuid);
            Assert.Equal("Ann", profile.SelectSingleNode("/UserProfile/Item[@Name='FirstName']").InnerText);
            // A new profile holds the first name given at registration, with reply notification
            // off.
            Assert.Equal("False", profile.SelectSingleNode("/UserProfile/Item[@Name='CommentReplyNotification']").InnerText);

            profile.SelectSingleNode("/UserProfile/Item[@Name='CommentReplyNotification']").InnerText = "True";
            Assert.Equal("True", service.UpdateUserProfile(userGuid, profile.OuterXml));
            Assert.Equal("True", service.GetUserProfile(userGuid).SelectSingleNode("/UserProfile/Item[@Name='CommentReplyNotification']").InnerText);
        }

        [Fact]
        public void RegisteredUsersAreTheActiveOnesInTheRange()
        {
            var service = TestSite.Service();
            string key = TestSite.NewHelpSystem(service);
            // The start is one second back, so users registered within this second fall inside the
            // range.
            DateTime start = DateTime.Now.AddSeconds(-1);
            string secret;
            string pending = Register(service, Guid.NewGuid() + "@example.org", out secret);
            string active = RegisterActive(service, Guid.NewGuid() + "@example.org");

            XmlDocument users = service.GetRegisteredUsers3(key, start, null);
            Assert.NotNull(users.SelectSingleNode("/Users/User[@UserGuid='" + active + "' and @FirstName='Ann']"));
            Assert.Null(users.SelectSingleNode("/Users/User[@UserGuid='" + pending + "']"));
            // A range that ends at the start leaves out the user registered after it.
            Assert.Empty(service.GetRegisteredUsers3(key, null, start).SelectNodes("/Users/User[@UserGuid='" + active + "']").Cast<XmlNode>());
            Assert.Throws<SoapException>(() => service.GetRegisteredUsers("no such key"));

            string pid = TestSite.Tid(key, null);
            // CheckValidUser accepts the active user and refuses the pending one under the same
            // help system.
            Assert.True(service.CheckValidUser(pid, active));
            Assert.False(service.CheckValidUser(pid, pending));
        }
    }
}
