/*
 * Builds an in-process ASP.NET request so tests can call the feedback web service directly, plus
 * helpers around it. Service sets the AppDomain hosting data, installs an HttpContext over a fake
 * worker request and returns a new service; it must run before the service is used. NewHelpSystem
 * adds a uniquely named community and returns its key, Tid encodes a topic id from that key, and
 * MailsTo reads mail files from the shared folder. Tests run one at a time because they share
 * HttpContext.Current and that folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using B3.LiveHelpKeyKit;
using Service.FeedbackExplorer;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Feedback.Tests
{
    /// <summary>
    /// The web service as the site creates it, a request to answer, a new help system and the mail written.
    /// </summary>
    public static class TestSite
    {
        public const string MailFolder = "/tmp/feedback-test-mail";

        public static FeedbackExplorer Service(string userAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Firefox/120.0", string referer = "http://127.0.0.1:8080/Help/Default.htm", string verb = "GET")
        {
            // Created first so MailsTo's Directory.GetFiles does not throw on a missing folder.
            Directory.CreateDirectory(MailFolder);
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            // App virtual root "/" maps to the test base directory.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory + "/");
            // User has an empty name and no roles.
            HttpContext.Current = new HttpContext(new Request(userAgent, referer, verb)) { User = new GenericPrincipal(new GenericIdentity(""), new string[0]) };
            return new FeedbackExplorer();
        }

        public static string NewHelpSystem(FeedbackExplorer service)
        {
            string name = "Help " + Guid.NewGuid();
            XmlDocument list = service.AddCommunity(name);
            // The GUID makes the XPath match only this community and contains no apostrophe to
            // break the quoted name.
            return ((XmlElement)list.SelectSingleNode("//Community[@Name='" + name + "']")).GetAttribute("LiveHelpKey");
        }

        public static string Tid(string liveHelpKey, string topicPath)
        {
            return new LiveHelpOutputEncryptedId(liveHelpKey, topicPath).Encoded;
        }

        public static string[] MailsTo(string address)
        {
            // Matches the address anywhere in the file text, and files left by earlier tests are
            // included too.
            return Directory.GetFiles(MailFolder, "*.eml").Select(File.ReadAllText).Where(mail => mail.Contains(address)).ToArray();
        }

        private class Request : SimpleWorkerRequest
        {
            private readonly string mUserAgent;
            private readonly string mReferer;
            private readonly string mVerb;

            public Request(string userAgent, string referer, string verb)
                : base("/", AppDomain.CurrentDomain.BaseDirectory, "Service.FeedbackExplorer/FeedbackExplorer.asmx", "", TextWriter.Null)
            {
                mUserAgent = userAgent;
                mReferer = referer;
                mVerb = verb;
            }

            public override string GetKnownRequestHeader(int index)
            {
                // Only User-Agent and Referer are replaced; other known headers come from
                // SimpleWorkerRequest.
                return index == HeaderUserAgent ? mUserAgent : index == HeaderReferer ? mReferer : base.GetKnownRequestHeader(index);
            }

            public override string GetHttpVerbName()
            {
                return mVerb;
            }

            public override string MapPath(string virtualPath)
            {
                // Example: "~/App_Data/x" becomes BaseDirectory joined with "App_Data/x".
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('~', '/'));
            }

            public override string GetRemoteAddress()
            {
                return "::ffff:10.1.2.3";
            }

            public override string GetServerName()
            {
                return "127.0.0.1";
            }

            public override int GetLocalPort()
            {
                return 8080;
            }
        }
    }
}
