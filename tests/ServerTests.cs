/*
 * Checks the server's health, password, secret-key checks and licence answers through the SOAP
 * client; the tests expect test-password and test-secret to be accepted and other values refused.
 */
using System;
using System.Web.Services.Protocols;
using Xunit;

namespace Feedback.Tests
{
    public class ServerTests
    {
        [Fact]
        public void PingAndVersionAnswerFromTheDatabase()
        {
            var service = TestSite.Service();
            service.Ping();
            // The version expected from the database is 1.
            Assert.Equal(1, service.GetVersion());
        }

        [Fact]
        public void ServerPasswordComesFromTheSetting()
        {
            var service = TestSite.Service();
            Assert.True(service.GetServerPasswordEnabled());
            Assert.True(service.ValidateServerPassword("test-password"));
            Assert.False(service.ValidateServerPassword("wrong"));
        }

        [Fact]
        public void PerformTestChecksTheSecretKey()
        {
            var service = TestSite.Service();
            Assert.True(service.PerformTest("test-secret"));
            Assert.False(service.PerformTest("wrong"));
        }

        [Fact]
        public void SendTestEmailMailsOnlyWithTheSecretKey()
        {
            var service = TestSite.Service();
            string address = Guid.NewGuid() + "@example.org";
            service.SendTestEmail("test-secret", "127.0.0.1", null, null, address);
            Assert.Single(TestSite.MailsTo(address));
            // A wrong secret faults with ErrorCode 1 and sends nothing, so the address still has
            // one mail.
            SoapException fault = Assert.Throws<SoapException>(() => service.SendTestEmail("wrong", "127.0.0.1", "user", "password", address));
            Assert.Contains("ErrorCode=\"1\"", fault.Detail.OuterXml);
            Assert.Single(TestSite.MailsTo(address));
        }

        [Fact]
        public void LicenceIsAlwaysRefused()
        {
            var service = TestSite.Service();
            // The licence is reported expired and not in trial.
            Assert.True(service.IsKeyExpired());
            Assert.False(service.IsInTrial());
        }
    }
}
