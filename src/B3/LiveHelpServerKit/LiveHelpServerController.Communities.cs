/*
 * Manages help systems, also called communities: creating, renaming, deleting and listing them,
 * replacing their topic lists, and storing their target settings and synonyms as XML text. Each is
 * identified by a Guid string key. Administrative calls check the key with CheckHelpSystem, while
 * reader calls decode it from a pid or tid. Changing calls return the refreshed list from
 * GetCommunities, and the Pulse part reads the configured server and maps topics to stream Guids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;

using B3.CoreKit;
using B3.LiveHelpCommonKit;
using B3.LiveHelpKeyKit;
using B3.XmlKit;

namespace B3.LiveHelpServerKit
{
    public partial class LiveHelpServerController
    {
        #region Communities

        public string GenerateLiveHelpKey()
        {
            // The text of a fresh Guid serves as a new help system key.
            return Guid.NewGuid().ToString();
        }

        public XmlDocument GetCommunitiesLogin(string username, string password)
        {
            // The password is checked only when EnableServerPassword is on; otherwise any password
            // lists the communities.
            if (EnableServerPassword && !ValidateServerPassword(password))
            {
                throw new LiveHelpServerException(LiveHelpServerErrorCode.InvalidServerPassword, "The server password is wrong.");
            }
            return GetCommunities();
        }

        public XmlDocument AddCommunity(string communityName)
        {
            // Each added community gets a fresh key, so equal names never share a key.
            Execute("INSERT INTO helpsystems (livehelpkey, name) VALUES (@p0, @p1)", GenerateLiveHelpKey(), communityName);
            return GetCommunities();
        }

        public XmlDocument DeleteCommunity(string liveHelpKey)
        {
            return DeleteCommunities(new List<string> { liveHelpKey });
        }

        public XmlDocument DeleteCommunities(List<string> communities)
        {
            communities.ForEach(CheckHelpSystem);
            // CheckHelpSystem runs for every key before the delete, so an unknown key stops the
            // call before anything is removed. The cast to object keeps the string array as one
            // parameter; without it, C# would use the array itself as the params list, one element
            // per parameter.
            Execute("DELETE FROM helpsystems WHERE livehelpkey = ANY(@p0)", (object)communities.ToArray());
            return GetCommunities();
        }

        public XmlDocument RenameCommunity(string liveHelpKey, string communityName)
        {
            CheckHelpSystem(liveHelpKey);
            Execute("UPDATE helpsystems SET name = @p1 WHERE livehelpkey = @p0", liveHelpKey, communityName);
            return GetCommunities();
        }

        /// <summary>
        /// Replaces the help system's topic list with the Topic elements of the document.
        /// </summary>
        public void SyncCommunity(string liveHelpKey, XmlDocument syncDocument)
        {
            CheckHelpSystem(liveHelpKey);
            // The old list is deleted first, then one row is inserted per Topic element; a
            // document without Topic elements leaves the list empty.
            Execute("DELETE FROM topics WHERE livehelpkey = @p0", liveHelpKey);
            foreach (XmlElement topic in syncDocument.DocumentElement.SelectNodes("Topic"))
            {
                Execute("INSERT INTO topics (livehelpkey, topicpath, title) VALUES (@p0, @p1, @p2)", liveHelpKey, topic.GetAttribute("TopicPath"), topic.GetAttribute("Title"));
            }
        }

        public XmlDocument GetCommunityTopics(string liveHelpKey)
        {
            CheckHelpSystem(liveHelpKey);
            return ToXml("Topics", "Topic", new[] { "TopicPath", "Title" }, Query("SELECT topicpath, title FROM topics WHERE livehelpkey = @p0 ORDER BY topicpath", liveHelpKey));
        }

        public Dictionary<string, FeedbackHelpSystem> GetHelpSystems()
        {
            // The dictionary is keyed by the help system key, which is also kept inside each
            // value.
            return Query("SELECT livehelpkey, name FROM helpsystems").ToDictionary(row => (string)row[0],
                row => new FeedbackHelpSystem { LiveHelpKey = (string)row[0], HelpSystemName = (string)row[1] });
        }

        /// <summary>
        /// Renames the help systems whose keys are known and adds the others.
        /// </summary>
        public void UpdateHelpSystems(List<FeedbackHelpSystem> helpSystems)
        {
            foreach (FeedbackHelpSystem helpSystem in helpSystems)
            {
                // This is an upsert: a known key gets the new name, and an empty or null key gets
                // a fresh key and a new row.
                Execute("INSERT INTO helpsystems (livehelpkey, name) VALUES (@p0, @p1) ON CONFLICT (livehelpkey) DO UPDATE SET name = EXCLUDED.name",
                    String.IsNullOrEmpty(helpSystem.LiveHelpKey) ? GenerateLiveHelpKey() : helpSystem.LiveHelpKey, helpSystem.HelpSystemName);
            }
        }

        private XmlDocument GetCommunities()
        {
            // Ordered by name, with the key breaking ties between equal names.
            return ToXml("Communities", "Community", new[] { "LiveHelpKey", "Name" }, Query("SELECT livehelpkey, name FROM helpsystems ORDER BY name, livehelpkey"));
        }

        #endregion

        #region Target settings and synonyms

        public void ConfigureTarget(string liveHelpKey, XmlDocument doc)
        {
            CheckHelpSystem(liveHelpKey);
            // The whole document is stored as text and parsed again by GetTarget.
            Execute("UPDATE helpsystems SET target = @p1 WHERE livehelpkey = @p0", liveHelpKey, doc.OuterXml);
        }

        public XmlDocument GetTarget(string liveHelpKey)
        {
            CheckHelpSystem(liveHelpKey);
            // A help system without stored target text gives null here rather than an empty
            // document.
            return LoadDocument((string)Scalar("SELECT target FROM helpsystems WHERE livehelpkey = @p0", liveHelpKey));
        }

        public bool GetAnonymousEnabled(string pid)
        {
            XmlDocument target = GetTarget(DecodeId(pid, false).LiveHelpKey);
            // No target, or no AnonymousEnabled attribute, means false: GetAttribute gives "" for
            // a missing attribute, and GetBooleanValue maps that to the default.
            return target != null && Value.GetBooleanValue(target.DocumentElement.GetAttribute("AnonymousEnabled"), false);
        }

        public void SetSynonymsFile(string liveHelpKey, XmlDocument doc)
        {
            CheckHelpSystem(liveHelpKey);
            // DateTime.Now is the stamp that GetSynonymsFile compares updatedSince against.
            Execute("UPDATE helpsystems SET synonyms = @p1, synonymsupdated = @p2 WHERE livehelpkey = @p0", liveHelpKey, doc.OuterXml, DateTime.Now);
        }

        /// <summary>
        /// The synonyms when they changed after updatedSince, else null; an empty synonyms
        /// document for a help system that has none.
        /// </summary>
        public XmlDocument GetSynonymsFile(string pid, DateTime updatedSince)
        {
            object[] row = Query("SELECT synonyms, synonymsupdated FROM helpsystems WHERE livehelpkey = @p0", DecodeId(pid, false).LiveHelpKey)[0];
            if (row[0] == null)
            {
                // A help system with no synonyms still gets a document: an empty Synonyms element,
                // which differs from the null returned for synonyms that have not changed.
                return LoadDocument("<Synonyms />");
            }
            // The comparison is strict, so an updatedSince equal to the stored stamp returns null.
            return (DateTime)row[1] > updatedSince ? LoadDocument((string)row[0]) : null;
        }

        private static XmlDocument LoadDocument(string xml)
        {
            if (xml == null)
            {
                return null;
            }
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }

        #endregion

        #region Pulse

        public XmlDocument GetPulseConfiguration()
        {
            XmlDocument document = new XmlDocument();
            XmlNode root = document.AddChild("PulseConfiguration");
            root.SetAttributeString("PulseServer", GetPulseServer());
            root.SetAttribute("Activated", GetPulseServerActivated());
            return document;
        }

        public string GetPulseServer()
        {
            return mConfiguration.PulseServer;
        }

        public bool GetPulseServerActivated()
        {
            // Pulse counts as active whenever PulseServer holds any text, and the configuration
            // reads a missing setting as "".
            return !String.IsNullOrEmpty(mConfiguration.PulseServer);
        }

        /// <summary>
        /// The topic's stream Guid, made on the first call.
        /// </summary>
        public Guid GetPulseStreamID(string tid)
        {
            LiveHelpOutputEncryptedId id = DecodeId(tid, true);
            // ON CONFLICT DO NOTHING keeps the Guid stored by the first call. A Guid made on any
            // later call is discarded, and the SELECT returns the stored one.
            Execute("INSERT INTO pulsestreams (streamid, livehelpkey, topicpath) VALUES (@p0, @p1, @p2) ON CONFLICT (livehelpkey, topicpath) DO NOTHING",
                Guid.NewGuid(), id.LiveHelpKey, id.TopicPath);
            return (Guid)Scalar("SELECT streamid FROM pulsestreams WHERE livehelpkey = @p0 AND topicpath = @p1", id.LiveHelpKey, id.TopicPath);
        }

        public string GetTopicPathByStreamID(string streamID)
        {
            Guid guid;
            // Text that is not a Guid gives null without a query.
            return Guid.TryParse(streamID, out guid) ? (string)Scalar("SELECT topicpath FROM pulsestreams WHERE streamid = @p0", guid) : null;
        }

        public string GetTopicPathByPageID(string pageID)
        {
            int id;
            // Text that is not an integer gives null without a query.
            return Int32.TryParse(pageID, out id) ? (string)Scalar("SELECT topicpath FROM pulsestreams WHERE pageid = @p0", id) : null;
        }

        /// <summary>
        /// One page of the help system's comments whose subject or text holds the query, case
        /// ignored: the approved ones and the reader's own; as JSON {"Total":n,"Results":[...]}.
        /// </summary>
        public string GetPulseSearchResults(Guid userID, string pid, string searchQuery, int pageSize, int pageIndex)
        {
            // All matches are fetched and paged in memory: Total counts them all, and pageSize 10
            // with pageIndex 2 skips 20 rows and returns matches 21 to 30, newest first.
            // Lower-casing both sides of strpos makes the match ignore case, and the reader's own
            // comments match by the text of their Guid.
            List<object[]> rows = Query(
                "SELECT id, topicpath, username, subject, body, created FROM comments " +
                "WHERE livehelpkey = @p0 AND (status = @p1 OR userguid = @p2) AND (strpos(lower(subject), lower(@p3)) > 0 OR strpos(lower(body), lower(@p3)) > 0) " +
                "ORDER BY created DESC, id DESC",
                DecodeId(pid, false).LiveHelpKey, (short)CommentStatus.Approved, userID.ToString(), searchQuery ?? String.Empty);
            return new JavaScriptSerializer().Serialize(new
            {
                Total = rows.Count,
                Results = rows.Skip(pageSize * pageIndex).Take(pageSize).Select(row => new { CommentID = row[0], TopicPath = row[1], Username = row[2], Subject = row[3], Comment = row[4], DateTime = row[5] })
            });
        }

        #endregion
    }
}
