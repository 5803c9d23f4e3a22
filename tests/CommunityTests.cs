/*
 * Checks how help systems, called communities by the service, are created, renamed, synced,
 * configured and deleted. The tests pass XML documents built by Load and compare the service's
 * answers either by XPath or as whole serialised XML, so attribute order and quoting in those
 * answers matter.
 */
using System;
using System.Collections.Generic;
using System.Web.Services.Protocols;
using System.Xml;
using B3.LiveHelpServerKit;
using Xunit;

namespace Feedback.Tests
{
    public class CommunityTests
    {
        private static XmlDocument Load(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }

        [Fact]
        public void CommunitiesAreAddedRenamedSyncedAndDeleted()
        {
            var service = TestSite.Service();
            // Each call to GenerateLiveHelpKey gives a new key.
            Assert.NotEqual(service.GenerateLiveHelpKey(), service.GenerateLiveHelpKey());
            // Wrong administrator credentials make GetCommunities fault.
            Assert.Throws<SoapException>(() => service.GetCommunities("admin", "wrong"));
            string key = TestSite.NewHelpSystem(service), other = TestSite.NewHelpSystem(service);
            XmlDocument renamed = service.RenameCommunity("Renamed " + key, key);
            Assert.NotNull(renamed.SelectSingleNode("/Communities/Community[@LiveHelpKey='" + key + "' and @Name='Renamed " + key + "']"));
            service.SyncCommunity(key, Load("<Topics><Topic TopicPath='a.htm' Title='A' /><Topic TopicPath='b.htm' Title='B' /></Topics>"));
            service.SyncCommunity(key, Load("<Topics><Topic TopicPath='c.htm' Title='C' /></Topics>"));
            // The second sync replaces the topic list, leaving only c.htm.
            Assert.Equal("<Topics><Topic TopicPath=\"c.htm\" Title=\"C\" /></Topics>", service.GetCommunityTopics(key).OuterXml);

            LiveHelpServerController.Current.UpdateHelpSystems(new List<FeedbackHelpSystem> { new FeedbackHelpSystem { LiveHelpKey = other, HelpSystemName = "Updated" } });
            Assert.Equal("Updated", LiveHelpServerController.Current.GetHelpSystems()[other].HelpSystemName);
            // DeleteCommunities answers with the communities left, the same list GetCommunities
            // returns with the right credentials.
            XmlDocument left = service.DeleteCommunities(new List<string> { key, other });
            Assert.Null(left.SelectSingleNode("//Community[@LiveHelpKey='" + key + "' or @LiveHelpKey='" + other + "']"));
            Assert.Equal(left.OuterXml, service.GetCommunities("admin", "test-password").OuterXml);
            // Deleting a key that is already gone faults.
            Assert.Throws<SoapException>(() => service.DeleteCommunity(key));
        }

        [Fact]
        public void TargetSettingsAndSynonymsAreStored()
        {
            var service = TestSite.Service();
            string key = TestSite.NewHelpSystem(service);
            string pid = TestSite.Tid(key, null);
            // Anonymous use is off until the target setting turns it on.
            Assert.False(service.GetAnonymousEnabled(pid));
            service.ConfigureTarget(key, Load("<Target AnonymousEnabled='true' />"));
            Assert.True(service.GetAnonymousEnabled(pid));
            Assert.Equal("<Target AnonymousEnabled=\"true\" />", service.GetTarget(key).OuterXml);

            // With no synonyms stored the service answers an empty Synonyms element.
            Assert.Equal("<Synonyms />", service.GetSynonymsFile(pid, DateTime.MinValue).OuterXml);
            DateTime before = DateTime.Now.AddSeconds(-1);
            service.SetSynonymsFile(key, Load("<Synonyms><Group><Word>car</Word><Word>auto</Word></Group></Synonyms>"));
            Assert.Contains("auto", service.GetSynonymsFile(pid, before).OuterXml);
            // A time before the change returns the file; a time after it returns null.
            Assert.Null(service.GetSynonymsFile(pid, DateTime.Now.AddSeconds(1)));
        }

        [Fact]
        public void PulseStreamsMapBackToTopicsAndSearchFindsVisibleComments()
        {
            var service = TestSite.Service();
            Assert.Equal("<PulseConfiguration PulseServer=\"http://127.0.0.1:8080/\" Activated=\"True\" />", service.GetPulseConfiguration().OuterXml);
            string key = TestSite.NewHelpSystem(service);
            string tid = TestSite.Tid(key, "a.htm");
            // The stream id is stable for one topic and maps back to its path.
            Guid stream = service.GetPulseStreamID(tid);
            Assert.Equal(stream, service.GetPulseStreamID(tid));
            Assert.Equal("a.htm", service.GetTopicPathByStreamID(stream.ToString()));

            string approved = service.AddComment(tid, "", "ann", "Install help", "It works", null);
            service.AddComment(tid, "", "bob", "Pending install", "Not yet", null);
            service.AddComment(tid, "", "carl", "Other", "INSTALLED twice", null);
            // Approves the first comment and the one two ids later, which is carl's when ids run
            // consecutively; bob's stays pending.
            service.SetCommentStatus(key, new List<string> { approved, (int.Parse(approved) + 2).ToString() }, 1);
            string page = service.GetPulseSearchResults(TestSite.Tid(key, null), "install", 1, 1);
            // The search ignores case; Total counts both visible matches while the page starts
            // with the approved comment.
            Assert.StartsWith("{\"Total\":2,\"Results\":[{\"CommentID\":" + approved + ",", page);
        }
    }
}
