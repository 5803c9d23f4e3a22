/*
 * Logs topic views, searches and ratings to the database and reports them back as XML, each report
 * filtered by help system key and an optional date range. Reader calls carry an encoded tid or pid
 * that DecodeId turns into a key and topic path; administrative calls take the key directly and
 * pass it through CheckHelpSystem first. Missing dates become DateTime.MinValue and MaxValue, so
 * BETWEEN then spans every row. Several resets null a column or clear a flag instead of deleting,
 * which keeps those views in the other reports.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

using B3.LiveHelpKeyKit;
using B3.XmlKit;

namespace B3.LiveHelpServerKit
{
    public partial class LiveHelpServerController
    {
        #region Topic views and CSH calls

        /// <summary>
        /// Browser and version from the capabilities; operating system and device from the agent string.
        /// </summary>
        public static void GetOSAndBrowserInfo(HttpBrowserCapabilities browserCapabilities, string userAgent, out string device, out string browser, out string operatingSystem)
        {
            string agent = userAgent ?? String.Empty;
            browser = "Unknown";
            // Capabilities that name "*" or "Unknown" count as no answer and leave browser at
            // "Unknown" for the agent scan below.
            if (browserCapabilities != null && browserCapabilities.Browser != "*" && browserCapabilities.Browser != "Unknown")
            {
                browser = (browserCapabilities.Browser + " " + browserCapabilities.Version).Trim();
            }
            // Mono's capabilities know no current browser: then its name and major version come from the agent.
            string[,] browsers = { { "Edg/", "Edge" }, { "OPR/", "Opera" }, { "Firefox/", "Firefox" }, { "Chrome/", "Chrome" }, { "Version/", "Safari" } };
            // The scan stops at the first marker found, so the order decides: an Edge agent also
            // carries "Chrome/" but is caught by "Edg/" first. The digits after the marker give
            // the major version, e.g. "Edg/120.0" gives "Edge 120".
            for (int i = 0; i < browsers.GetLength(0) && browser == "Unknown"; i++)
            {
                Match match = Regex.Match(agent, Regex.Escape(browsers[i, 0]) + @"(\d+)");
                if (match.Success)
                {
                    browser = browsers[i, 1] + " " + match.Groups[1].Value;
                }
            }
            // The first hit wins, so the exact Windows versions come before the bare "Windows".
            // Likewise "Android" and "iPhone" come before "Linux" and "Mac OS X", which such
            // agents also contain.
            string[,] systems =
            {
                { "Windows NT 10.0", "Windows 10" }, { "Windows NT 6.3", "Windows 8.1" }, { "Windows NT 6.2", "Windows 8" },
                { "Windows NT 6.1", "Windows 7" }, { "Windows", "Windows" }, { "Android", "Android" }, { "iPhone", "iOS" },
                { "iPad", "iOS" }, { "Mac OS X", "Mac OS X" }, { "CrOS", "Chrome OS" }, { "Linux", "Linux" }
            };
            operatingSystem = "Unknown";
            for (int i = 0; i < systems.GetLength(0); i++)
            {
                if (agent.Contains(systems[i, 0]))
                {
                    operatingSystem = systems[i, 1];
                    break;
                }
            }
            // "iPad" and "Tablet" are tested before "Mobi", so a tablet agent that also says
            // Mobile counts as Tablet; everything else is Desktop.
            device = agent.Contains("iPad") || agent.Contains("Tablet") ? "Tablet"
                : agent.Contains("Mobi") || agent.Contains("iPhone") ? "Mobile" : "Desktop";
        }

        public void LogTopic(string tid, string ipAddress, string referrer, string cshID, byte eventType, string operatingSystem, string browser, string device, string userAgent)
        {
            LiveHelpOutputEncryptedId id = DecodeId(tid, true);
            // An empty or null CSH id is stored as NULL. That keeps plain views out of
            // GetCshCalls, because CountViews skips nulls.
            Execute("INSERT INTO topicviews (livehelpkey, topicpath, ipaddress, referrer, cshid, eventtype, operatingsystem, browser, device, useragent) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                id.LiveHelpKey, id.TopicPath, ipAddress, referrer, String.IsNullOrEmpty(cshID) ? null : cshID, (short)eventType, operatingSystem, browser, device, userAgent);
        }

        /// <summary>
        /// Per topic: counted views and their share of the help system's counted views in the range,
        /// approved comments, the integer average rating and the number of ratings.
        /// </summary>
        public XmlDocument GetTopics(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            CheckHelpSystem(liveHelpKey);
            // Topics that have only ratings or comments still appear, through the union t, with 0
            // views. With counted views A=3 and B=1 in range, A's share is round(100.0*3/4, 2) =
            // 75.00, and ratings 4, 4 and 5 average 4.33 and give 4. Only rows with topiccounted
            // are counted here.
            return ToXml("Topics", "Topic", new[] { "TopicPath", "ViewCount", "ViewPercentage", "CommentCount", "Rating", "FeedbackCount" }, Query(
                "WITH v AS (SELECT topicpath, count(*) AS n FROM topicviews WHERE livehelpkey = @p0 AND topiccounted AND viewed BETWEEN @p1 AND @p2 GROUP BY topicpath), " +
                "r AS (SELECT topicpath, round(avg(rating))::int AS rating, count(*) AS n FROM ratings WHERE livehelpkey = @p0 AND rated BETWEEN @p1 AND @p2 GROUP BY topicpath), " +
                "c AS (SELECT topicpath, count(*) AS n FROM comments WHERE livehelpkey = @p0 AND status = @p3 AND created BETWEEN @p1 AND @p2 GROUP BY topicpath), " +
                "t AS (SELECT topicpath FROM v UNION SELECT topicpath FROM r UNION SELECT topicpath FROM c) " +
                "SELECT t.topicpath, coalesce(v.n, 0), coalesce(round(100.0 * v.n / (SELECT sum(n) FROM v), 2), 0), coalesce(c.n, 0), coalesce(r.rating, 0), coalesce(r.n, 0) " +
                "FROM t LEFT JOIN v USING (topicpath) LEFT JOIN r USING (topicpath) LEFT JOIN c USING (topicpath) ORDER BY t.topicpath",
                liveHelpKey, fromDateTime ?? DateTime.MinValue, toDateTime ?? DateTime.MaxValue, (short)LiveHelpCommonKit.CommentStatus.Approved));
        }

        public XmlDocument GetCshCalls(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            return CountViews(liveHelpKey, "cshid", "CshCalls", "CshCall", new[] { "CshID", "CshCallCount" }, fromDateTime, toDateTime);
        }

        public void ResetTopicViews(string liveHelpKey, List<string> topicPaths)
        {
            CheckHelpSystem(liveHelpKey);
            // Clears topiccounted instead of deleting. The views drop out of GetTopics but still
            // count in the browser, OS and CSH statistics, whose CountViews query ignores that
            // flag. ANY(@p1) matches the whole path list in one statement, and an empty list
            // matches nothing.
            Execute("UPDATE topicviews SET topiccounted = false WHERE livehelpkey = @p0 AND topicpath = ANY(@p1)", liveHelpKey, topicPaths.ToArray());
        }

        public void ResetCshCallCounts(string liveHelpKey, List<string> cshIDs)
        {
            CheckHelpSystem(liveHelpKey);
            // Nulling the CSH id takes these views out of the CSH counts, while they stay as topic
            // views.
            Execute("UPDATE topicviews SET cshid = NULL WHERE livehelpkey = @p0 AND cshid = ANY(@p1)", liveHelpKey, cshIDs.ToArray());
        }

        #endregion

        #region Browsers and operating systems

        public XmlDocument GetBrowserStatistics(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            return CountViews(liveHelpKey, "browser", "Browsers", "Browser", new[] { "BrowserID", "ViewCount", "ViewPercentage" }, fromDateTime, toDateTime);
        }

        public XmlDocument GetOSStatistics(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            return CountViews(liveHelpKey, "operatingsystem", "OperatingSystems", "OperatingSystem", new[] { "OperatingSystem", "ViewCount", "ViewPercentage" }, fromDateTime, toDateTime);
        }

        public void ResetBrowserStatistics(string liveHelpKey)
        {
            CheckHelpSystem(liveHelpKey);
            // Nulled browsers fall out of GetBrowserStatistics, whose query skips nulls; the views
            // themselves stay for the other reports.
            Execute("UPDATE topicviews SET browser = NULL WHERE livehelpkey = @p0", liveHelpKey);
        }

        public void ResetOperatingSystemStatistics(string liveHelpKey)
        {
            CheckHelpSystem(liveHelpKey);
            // Works like the browser reset, for GetOSStatistics.
            Execute("UPDATE topicviews SET operatingsystem = NULL WHERE livehelpkey = @p0", liveHelpKey);
        }

        /// <summary>
        /// The views in the range counted per value of a column (its nulls left out), with each
        /// value's share of them in percent when a third name asks for it.
        /// </summary>
        private XmlDocument CountViews(string liveHelpKey, string column, string rootName, string itemName, string[] names, DateTime? fromDateTime, DateTime? toDateTime)
        {
            CheckHelpSystem(liveHelpKey);
            // The window sum(count(*)) OVER () totals all groups, so counts 6, 2 and 2 give 60.00,
            // 20.00 and 20.00. Shares are taken among non-null values only, and rows come by count
            // descending, then by value.
            return ToXml(rootName, itemName, names, Query(
                "SELECT " + column + ", count(*), round(100.0 * count(*) / sum(count(*)) OVER (), 2) FROM topicviews " +
                "WHERE livehelpkey = @p0 AND " + column + " IS NOT NULL AND viewed BETWEEN @p1 AND @p2 GROUP BY " + column + " ORDER BY 2 DESC, 1",
                liveHelpKey, fromDateTime ?? DateTime.MinValue, toDateTime ?? DateTime.MaxValue));
        }

        #endregion

        #region Searches

        public void LogSearch(string pid, string userGuid, string ipAddress, byte searchType, int resultCount, string language, string query)
        {
            // Searches are logged per help system, so only the key of the pid is kept.
            string liveHelpKey = DecodeId(pid, false).LiveHelpKey;
            Execute("INSERT INTO searches (livehelpkey, userguid, ipaddress, searchtype, resultcount, language, query) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                liveHelpKey, userGuid, ipAddress, (short)searchType, resultCount, language, query);
        }

        /// <summary>
        /// Searches grouped by phrase and result count; numResults -1 takes all, otherwise only
        /// the searches that found that many results.
        /// </summary>
        public XmlDocument GetSearchQueries(string liveHelpKey, int numResults, DateTime? fromDateTime, DateTime? toDateTime)
        {
            CheckHelpSystem(liveHelpKey);
            // @p3 = -1 switches the result filter off, while numResults 0 lists the phrases that
            // found nothing. Grouping by phrase and result count lists a phrase once for each
            // distinct result count.
            return ToXml("SearchQueries", "SearchQuery", new[] { "SearchPhrase", "SearchCount", "ResultCount" }, Query(
                "SELECT query, count(*), resultcount FROM searches WHERE livehelpkey = @p0 AND searched BETWEEN @p1 AND @p2 AND (@p3 = -1 OR resultcount = @p3) " +
                "GROUP BY query, resultcount ORDER BY 2 DESC, 1",
                liveHelpKey, fromDateTime ?? DateTime.MinValue, toDateTime ?? DateTime.MaxValue, numResults));
        }

        public void ResetSearchCounts(string liveHelpKey, List<string> searchQueries, List<int> searchResults)
        {
            CheckHelpSystem(liveHelpKey);
            // The two lists are read pairwise by index, and each pair names one group of
            // GetSearchQueries. That group's searches are then deleted outright.
            for (int i = 0; i < searchQueries.Count; i++)
            {
                Execute("DELETE FROM searches WHERE livehelpkey = @p0 AND query = @p1 AND resultcount = @p2", liveHelpKey, searchQueries[i], searchResults[i]);
            }
        }

        #endregion

        #region Ratings

        public void SubmitRating(string tid, int rating)
        {
            LiveHelpOutputEncryptedId id = DecodeId(tid, true);
            // Every call adds its own row, and GetAverageRating and GetTopics average over all of
            // them.
            Execute("INSERT INTO ratings (livehelpkey, topicpath, rating) VALUES (@p0, @p1, @p2)", id.LiveHelpKey, id.TopicPath, rating);
        }

        public XmlDocument GetAverageRating(string tid)
        {
            LiveHelpOutputEncryptedId id = DecodeId(tid, true);
            // An aggregate over no matching rows still yields one row, so [0] exists; with no
            // ratings, coalesce gives rating 0 and the count is 0.
            object[] row = Query("SELECT coalesce(round(avg(rating))::int, 0), count(*) FROM ratings WHERE livehelpkey = @p0 AND topicpath = @p1", id.LiveHelpKey, id.TopicPath)[0];
            XmlDocument document = new XmlDocument();
            XmlNode root = document.AddChild("AverageRating");
            root.SetAttribute("Rating", row[0]);
            root.SetAttribute("FeedbackCount", row[1]);
            return document;
        }

        public XmlDocument GetTopicRatings(string tid, DateTime? fromDateTime = null, DateTime? toDateTime = null)
        {
            LiveHelpOutputEncryptedId id = DecodeId(tid, true);
            // Without dates, every rating of the topic is listed, oldest first, each with the id
            // that DeleteTopicRatings takes.
            return ToXml("Ratings", "Rating", new[] { "RatingID", "Rating", "DateTime" }, Query(
                "SELECT id, rating, rated FROM ratings WHERE livehelpkey = @p0 AND topicpath = @p1 AND rated BETWEEN @p2 AND @p3 ORDER BY rated",
                id.LiveHelpKey, id.TopicPath, fromDateTime ?? DateTime.MinValue, toDateTime ?? DateTime.MaxValue));
        }

        public void ResetTopicRatings(string liveHelpKey, List<string> topicPaths)
        {
            CheckHelpSystem(liveHelpKey);
            // Unlike the view resets, this deletes the ratings, so they leave every report,
            // GetAverageRating included.
            Execute("DELETE FROM ratings WHERE livehelpkey = @p0 AND topicpath = ANY(@p1)", liveHelpKey, topicPaths.ToArray());
        }

        public void DeleteTopicRatings(string liveHelpKey, List<int> ratingIDs)
        {
            CheckHelpSystem(liveHelpKey);
            // The key condition limits the delete to ratings of this help system, so ids that
            // belong to another are left untouched.
            Execute("DELETE FROM ratings WHERE livehelpkey = @p0 AND id = ANY(@p1)", liveHelpKey, ratingIDs.ToArray());
        }

        #endregion

        #region All data

        /// <summary>
        /// Removes every logged view, search, rating and comment; help systems, users and settings stay.
        /// </summary>
        public void ClearData()
        {
            // All four deletes run as one command text, and tables other than these four are not
            // touched.
            Execute("DELETE FROM topicviews; DELETE FROM searches; DELETE FROM ratings; DELETE FROM comments");
        }

        #endregion
    }
}
