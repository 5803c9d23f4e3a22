/*
 * Checks the usage statistics the service keeps per help system: topic views, CSH calls, browsers,
 * operating systems, searches and ratings. Each test logs through the SOAP client against a new
 * help system, reads the counts back as XML, then resets or deletes part of them to show that each
 * reset touches only its own figures. Attribute reads one attribute of the first node an XPath
 * finds and gives null when nothing matches, so a missing row can be asserted as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services.Protocols;
using System.Xml;
using Xunit;

namespace Feedback.Tests
{
    public class AnalyticsTests
    {
        private static string Attribute(XmlDocument document, string xpath, string name)
        {
            XmlElement element = (XmlElement)document.SelectSingleNode(xpath);
            return element == null ? null : element.GetAttribute(name);
        }

        [Fact]
        public void TopicViewsAndCshCallsAreCountedSharedAndReset()
        {
            var service = TestSite.Service();
            string key = TestSite.NewHelpSystem(service);
            // Five views are logged: three of a.htm, one of them with CSH id CSH_A, and two of
            // b.htm, the last from a client with no referer.
            service.LogTopic2(TestSite.Tid(key, "a.htm"), "CSH_A", 1);
            service.LogTopic2(TestSite.Tid(key, "a.htm"), null, 1);
            service.LogTopic(TestSite.Tid(key, "a.htm"), 1);
            service.LogTopic(TestSite.Tid(key, "b.htm"), 1);
            TestSite.Service(referer: null).LogTopic(TestSite.Tid(key, "b.htm"), 1);

            XmlDocument topics = service.GetTopics(key);
            Assert.Equal("3", Attribute(topics, "/Topics/Topic[@TopicPath='a.htm']", "ViewCount"));
            // a.htm has 3 of the 5 views, so 3 / 5 gives 60.00 percent.
            Assert.Equal("60.00", Attribute(topics, "/Topics/Topic[@TopicPath='a.htm']", "ViewPercentage"));
            // Only the LogTopic2 call that passed CSH_A counts as a CSH call; the call with a null
            // id does not.
            Assert.Equal("1", Attribute(service.GetCshCalls(key), "/CshCalls/CshCall[@CshID='CSH_A']", "CshCallCount"));
            // A range starting an hour ahead holds no views, while one ending an hour ahead holds
            // both topics.
            Assert.Empty(service.GetTopics2(key, DateTime.Now.AddHours(1), null).DocumentElement.ChildNodes.Cast<XmlNode>());
            Assert.Equal(2, service.GetTopics2(key, null, DateTime.Now.AddHours(1)).DocumentElement.ChildNodes.Count);

            service.ResetTopicViews(key, new List<string> { "a.htm" });
            // Resetting a.htm removes its row, so b.htm now holds all views, 2 / 2 giving 100.00,
            // and the CSH count stays at 1.
            Assert.Null(Attribute(service.GetTopics(key), "/Topics/Topic[@TopicPath='a.htm']", "ViewCount"));
            Assert.Equal("100.00", Attribute(service.GetTopics(key), "/Topics/Topic[@TopicPath='b.htm']", "ViewPercentage"));
            Assert.Equal("1", Attribute(service.GetCshCalls(key), "/CshCalls/CshCall[@CshID='CSH_A']", "CshCallCount"));
            service.ResetCshCallCounts(key, new List<string> { "CSH_A" });
            Assert.Empty(service.GetCshCalls3(key, null, null).DocumentElement.ChildNodes.Cast<XmlNode>());
            // A Tid built from an unknown key makes LogTopic fault.
            Assert.Throws<SoapException>(() => service.LogTopic(TestSite.Tid("no such key", "a.htm"), 1));
        }

        [Fact]
        public void BrowsersAndSystemsAreCountedAndResetApart()
        {
            var service = TestSite.Service();
            string key = TestSite.NewHelpSystem(service);
            service.LogTopic(TestSite.Tid(key, "a.htm"), 1);
            // The second view comes from an iPhone user agent, so the two views differ in browser
            // and operating system.
            TestSite.Service("Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) Mobile/15E148").LogTopic(TestSite.Tid(key, "a.htm"), 1);

            // One of the two views is iOS, 1 / 2 giving 50.00; the default client is expected to
            // count as Windows 10 and Firefox 120.
            Assert.Equal("50.00", Attribute(service.GetOSStatistics(key, null, null), "/OperatingSystems/OperatingSystem[@OperatingSystem='iOS']", "ViewPercentage"));
            Assert.Equal("1", Attribute(service.GetOSStatistics(key, null, null), "/OperatingSystems/OperatingSystem[@OperatingSystem='Windows 10']", "ViewCount"));
            Assert.Equal("50.00", Attribute(service.GetBrowserStatistics(key, null, null), "/Browsers/Browser[@BrowserID='Firefox 120']", "ViewPercentage"));

            service.ResetBrowserStatistics(key);
            Assert.Empty(service.GetBrowserStatistics(key, null, null).DocumentElement.ChildNodes.Cast<XmlNode>());
            // Resetting browsers leaves both operating system rows, and resetting those still
            // leaves the topic view count of 2.
            Assert.Equal(2, service.GetOSStatistics(key, null, null).DocumentElement.ChildNodes.Count);
            service.ResetOperatingSystemStatistics(key);
            Assert.Empty(service.GetOSStatistics(key, null, null).DocumentElement.ChildNodes.Cast<XmlNode>());
            Assert.Equal("2", Attribute(service.GetTopics(key), "/Topics/Topic", "ViewCount"));
        }

        [Fact]
        public void SearchesAreGroupedByPhraseAndResultCount()
        {
            var service = TestSite.Service();
            string key = TestSite.NewHelpSystem(service);
            string pid = TestSite.Tid(key, null);
            // Logs install twice with 5 results and licence once with no results.
            service.LogSearch(pid, "", 0, 5, "en", "install");
            service.LogSearch(pid, "", 0, 5, "en", "install");
            service.LogSearch(pid, "", 0, 0, "en", "licence");

            Assert.Equal("2", Attribute(service.GetSearchQueries3(key, null, null), "/SearchQueries/SearchQuery[@SearchPhrase='install']", "SearchCount"));
            // Asking for searches with 0 results gives only the licence row.
            XmlDocument none = service.GetSearchQueriesWithSpecifiedResults3(key, 0, null, null);
            Assert.Equal("licence", Attribute(none, "/SearchQueries/SearchQuery", "SearchPhrase"));
            Assert.Equal(1, none.DocumentElement.ChildNodes.Count);
            Assert.Empty(service.GetSearchQueries(key, DateTime.Now.AddHours(1)).DocumentElement.ChildNodes.Cast<XmlNode>());

            // The reset pairs each phrase with a result count; licence was logged with 0 results,
            // not 3, so the test expects licence to remain and head the list.
            service.ResetSearchCounts(key, new List<string> { "install", "licence" }, new List<int> { 5, 3 });
            Assert.Equal("licence", Attribute(service.GetSearchQueriesWithSpecifiedResults(key, DateTime.MinValue, -1), "/SearchQueries/SearchQuery", "SearchPhrase"));
        }

        [Fact]
        public void RatingsAreAveragedListedResetAndDeleted()
        {
            var service = TestSite.Service();
            string key = TestSite.NewHelpSystem(service);
            string tid = TestSite.Tid(key, "a.htm");
            service.SubmitRating(tid, 4, null);
            service.SubmitRating(tid, 5, null);
            service.SubmitRating(TestSite.Tid(key, "b.htm"), 1, null);

            // Ratings 4 and 5 average 4.5, which the service reports as 5.
            Assert.Equal("5", Attribute(service.GetAverageRating(tid), "/AverageRating", "Rating"));
            Assert.Equal("2", Attribute(service.GetAverageRating(tid), "/AverageRating", "FeedbackCount"));
            Assert.Equal("2", Attribute(service.GetTopics(key), "/Topics/Topic[@TopicPath='a.htm']", "FeedbackCount"));
            XmlDocument ratings = service.GetTopicRatings(tid);
            Assert.Equal(2, ratings.DocumentElement.ChildNodes.Count);
            // A range ending an hour ago holds none of the ratings.
            Assert.Empty(service.GetTopicRatings3(tid, null, DateTime.Now.AddHours(-1)).DocumentElement.ChildNodes.Cast<XmlNode>());

            // Deletes the rating row whose value is 5, leaving only the 4.
            service.DeleteTopicRatings(key, new List<int> { int.Parse(Attribute(ratings, "/Ratings/Rating[@Rating='5']", "RatingID")) });
            Assert.Equal("4", Attribute(service.GetAverageRating(tid), "/AverageRating", "Rating"));
            // Resetting a.htm clears its ratings and leaves the single rating on b.htm.
            service.ResetTopicRatings(key, new List<string> { "a.htm" });
            Assert.Equal("0", Attribute(service.GetAverageRating(tid), "/AverageRating", "FeedbackCount"));
            Assert.Equal("1", Attribute(service.GetAverageRating(TestSite.Tid(key, "b.htm")), "/AverageRating", "FeedbackCount"));
        }

        [Fact]
        public void ClearDataRemovesWhatWasLoggedAndKeepsHelpSystems()
        {
            var service = TestSite.Service();
            string key = TestSite.NewHelpSystem(service);
            service.LogTopic(TestSite.Tid(key, "a.htm"), 1);
            service.SubmitRating(TestSite.Tid(key, "a.htm"), 3, null);
            service.LogSearch(TestSite.Tid(key, null), "", 0, 1, "en", "x");
            // ClearData empties logged views and searches, yet the key still answers queries
            // afterwards.
            service.ClearData();
            Assert.Empty(service.GetTopics(key).DocumentElement.ChildNodes.Cast<XmlNode>());
            Assert.Empty(service.GetSearchQueries3(key, null, null).DocumentElement.ChildNodes.Cast<XmlNode>());
        }
    }
}
