/*
 * Checks comment visibility, moderation and the notification mails sent when comments are
 * approved. Comments are added through the SOAP client and moderated either through it or through
 * a controller built from the site's database settings; the tests then read back what a reader,
 * the moderator lists and the mailboxes show. Ids collects the CommentID attributes in document
 * order, so the assertions also check the order of each list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services.Protocols;
using System.Xml;
using B3.LiveHelpCommonKit;
using B3.LiveHelpServerKit;
using Xunit;

namespace Feedback.Tests
{
    public class CommentTests
    {
        private static string[] Ids(XmlDocument comments)
        {
            return comments.SelectNodes("/Comments/Comment/@CommentID").Cast<XmlNode>().Select(id => id.Value).ToArray();
        }

        [Fact]
        public void ReadersSeeApprovedCommentsAndTheirOwn()
        {
            var service = TestSite.Service();
            string key = TestSite.NewHelpSystem(service);
            string tid = TestSite.Tid(key, "a.htm");
            string mine = service.AddComment(tid, "guid-1", "ann", "Hi", "First", null);
            string theirs = service.AddComment(tid, "guid-2", "bob", "Re: Hi", "Second", mine);
            string anonymous = service.AddComment(tid, "", "carl", "Anon", "Third", "");

            // Before approval a reader sees only their own comment, matched by Guid and name; the
            // anonymous comment is matched by an empty Guid and the name carl.
            Assert.Equal(new[] { mine }, Ids(service.GetTopicComments(tid, "guid-1", "ann")));
            Assert.Equal(new[] { anonymous }, Ids(service.GetTopicComments(tid, "", "carl")));
            service.SetCommentStatus(key, new List<string> { theirs }, (byte)CommentStatus.Approved);
            XmlDocument visible = service.GetTopicComments(tid, "guid-1", "ann");
            // Once approved, bob's reply shows to ann after her own comment, with her comment as
            // parent and its body as text.
            Assert.Equal(new[] { mine, theirs }, Ids(visible));
            Assert.Equal(mine, visible.SelectSingleNode("/Comments/Comment[@CommentID='" + theirs + "']/@ParentCommentID").Value);
            Assert.Equal("Second", visible.SelectSingleNode("/Comments/Comment[@CommentID='" + theirs + "']").InnerText);

            Assert.Equal(3, Ids(service.GetAllTopicComments(key, "a.htm")).Length);
            // The pending list holds ann's and the anonymous comment, not the approved reply.
            Assert.Equal(new[] { mine, anonymous }, Ids(service.GetPendingComments(key)));
            Assert.Equal(3, Ids(service.GetComments(key, null, null, null)).Length);
            // A range starting an hour ahead returns no comments.
            Assert.Empty(Ids(service.GetComments(key, null, DateTime.Now.AddHours(1), null)));
            Assert.Throws<SoapException>(() => service.AddComment(TestSite.Tid("no such key", "a.htm"), "", "x", "s", "c", null));
        }

        [Fact]
        public void ApprovalMailsTheReadersWhoAskedAndRejectionMailsNone()
        {
            var service = TestSite.Service();
            string key = TestSite.NewHelpSystem(service);
            string annAddress = Guid.NewGuid() + "@example.org", bobAddress = Guid.NewGuid() + "@example.org", carlAddress = Guid.NewGuid() + "@example.org";
            string ann = AccountTests.RegisterActive(service, annAddress);
            string bob = AccountTests.RegisterActive(service, bobAddress);
            string carl = AccountTests.RegisterActive(service, carlAddress);
            // Ann asks for reply mails, bob for mails on the same help system and carl for mails
            // on the same topic.
            foreach (var user in new[] { Tuple.Create(ann, "CommentReplyNotification"), Tuple.Create(bob, "CommentSameHelpSystemNotification"), Tuple.Create(carl, "CommentSameTopicNotification") })
            {
                UserProfile profile = LiveHelpServerController.Current.GetUserProfile(new Guid(user.Item1));
                profile.Items[user.Item2] = "True";
                LiveHelpServerController.Current.UpdateUserProfile(user.Item1, profile);
            }
            string question = service.AddComment(TestSite.Tid(key, "a.htm"), ann, "ann", "Q", "Question", null);
            // Carl's comment is on b.htm, so the comments on a.htm are not on his topic.
            service.AddComment(TestSite.Tid(key, "b.htm"), carl, "carl", "Other", "Elsewhere", null);
            string answer = service.AddComment(TestSite.Tid(key, "a.htm"), bob, "bob", "A", "Answer", question);
            string rejected = service.AddComment(TestSite.Tid(key, "a.htm"), bob, "bob", "Spam", "Spam", question);

            var configuration = new FeedbackServerWebSiteConfiguration(null, "/");
            var pageController = new LiveHelpServerController(configuration.SQLServer, configuration.DatabaseName, configuration.SQLUsername, configuration.SQLPassword, null);
            // Setting the second reply to status 2 sends ann no mail with an unsubscribe link;
            // setting the answer to status 1 then sends her exactly one, linking to her own Guid.
            pageController.SetCommentStatus(key, new List<string> { rejected }, Byte.Parse("2"));
            Assert.Empty(TestSite.MailsTo(annAddress).Where(mail => mail.Contains("Unsubscribe")));
            pageController.SetCommentStatus(key, new List<string> { answer }, Byte.Parse("1"));
            string mailToAnn = TestSite.MailsTo(annAddress).Single(mail => mail.Contains("Unsubscribe"));
            Assert.Contains("http://127.0.0.1:8080/Service.FeedbackExplorer/Unsubscribe.aspx?Guid=" + ann, mailToAnn);
            // Neither bob, who wrote the answer, nor carl, on another topic, got a mail from that
            // approval.
            Assert.Empty(TestSite.MailsTo(bobAddress).Where(mail => mail.Contains("Unsubscribe")));
            Assert.Empty(TestSite.MailsTo(carlAddress).Where(mail => mail.Contains("Unsubscribe")));

            // Approving the edited question mails bob once, and the stored text is the edited
            // body.
            service.UpdateComment(question, "Q", "Edited question", (byte)CommentStatus.Approved);
            Assert.Single(TestSite.MailsTo(bobAddress).Where(mail => mail.Contains("Unsubscribe")));
            Assert.Equal("Edited question", service.GetAllTopicComments(key, "a.htm").SelectSingleNode("/Comments/Comment[@CommentID='" + question + "']").InnerText);
            SoapException fault = Assert.Throws<SoapException>(() => service.SetCommentStatus(key, new List<string> { "999999999" }, 1));
            // An unknown comment id faults with ErrorCode 5.
            Assert.Contains("ErrorCode=\"5\"", fault.Detail.OuterXml);
        }
    }
}
