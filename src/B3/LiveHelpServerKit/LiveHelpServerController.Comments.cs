/*
 * Stores reader comments on topics and lets administrators list, moderate and edit them, returning
 * lists as XML. GetComment looks comments up by numeric id, and its row layout (id, key, path,
 * parent, author Guid, status) is what the other methods index into. A change that makes a
 * not-yet-approved comment approved sends e-mail to other users whose profiles ask for it.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Xml;

using B3.CoreKit;
using B3.LiveHelpCommonKit;
using B3.LiveHelpKeyKit;

namespace B3.LiveHelpServerKit
{
    public partial class LiveHelpServerController
    {
        #region Fields

        /// <summary>
        /// Column list shared by the comment queries; the trailing space lets a WHERE clause be
        /// appended directly.
        /// </summary>
        private const string CommentColumns = "SELECT id, parentid, topicpath, userguid, username, subject, status, created, body FROM comments ";

        /// <summary>
        /// Nine names in the order of the nine columns of CommentColumns; the last column, body,
        /// has null as its name.
        /// </summary>
        private static readonly string[] CommentNames = { "CommentID", "ParentCommentID", "TopicPath", "UserGuid", "Username", "Subject", "Status", "DateTime", null };

        #endregion

        #region Comments

        /// <summary>
        /// Stores a pending comment on the topic of the tid, as a reply when a parent id is given.
        /// </summary>
        public int AddComment(string tid, string userGuid, string username, string subject, string comment, string parentCommentID)
        {
            LiveHelpOutputEncryptedId id = DecodeId(tid, true);
            object parentID = null;
            if (!String.IsNullOrEmpty(parentCommentID))
            {
                // GetComment throws UnknownComment for a non-numeric or unknown id, so a bad
                // parent stops the insert. Otherwise the parent's id is used as stored.
                parentID = GetComment(parentCommentID)[0];
            }
            // A null user Guid is stored as empty text, which is the form GetTopicComments looks
            // for when it matches readers without a Guid by name. RETURNING id hands back the new
            // comment's id.
            return Convert.ToInt32(Scalar("INSERT INTO comments (livehelpkey, topicpath, parentid, userguid, username, subject, body) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6) RETURNING id",
                id.LiveHelpKey, id.TopicPath, parentID, userGuid ?? String.Empty, username, subject, comment));
        }

        /// <summary>
        /// The topic's approved comments and the reader's own: by user Guid, or by name for a reader without one.
        /// </summary>
        public XmlDocument GetTopicComments(string tid, string userGuid, string userName)
        {
            LiveHelpOutputEncryptedId id = DecodeId(tid, true);
            // A reader with a Guid matches their own comments by that Guid. A reader without one
            // matches by name among Guid-less comments: userName "ann" adds those with userguid ''
            // and username 'ann'. With both empty, only approved comments come back.
            return ToXml("Comments", "Comment", CommentNames, Query(CommentColumns +
                "WHERE livehelpkey = @p0 AND topicpath = @p1 AND (status = @p2 OR (@p3 <> '' AND userguid = @p3) OR (@p3 = '' AND @p4 <> '' AND userguid = '' AND username = @p4)) ORDER BY id",
                id.LiveHelpKey, id.TopicPath, (short)CommentStatus.Approved, userGuid ?? String.Empty, userName ?? String.Empty));
        }

        public XmlDocument GetAllTopicComments(string liveHelpKey, string topicPath)
        {
            CheckHelpSystem(liveHelpKey);
            // There is no status filter here, so pending and rejected comments are listed too.
            return ToXml("Comments", "Comment", CommentNames, Query(CommentColumns + "WHERE livehelpkey = @p0 AND topicpath = @p1 ORDER BY id", liveHelpKey, topicPath));
        }

        /// <summary>
        /// The help system's comments; a null status or date does not filter.
        /// </summary>
        public XmlDocument GetComments(string liveHelpKey, CommentStatus? commentStatus, DateTime? fromDateTime, DateTime? toDateTime)
        {
            CheckHelpSystem(liveHelpKey);
            // A null status becomes -1, which @p1 < 0 turns into no filter; a given status is
            // compared as short.
            return ToXml("Comments", "Comment", CommentNames, Query(CommentColumns +
                "WHERE livehelpkey = @p0 AND (@p1 < 0 OR status = @p1) AND created BETWEEN @p2 AND @p3 ORDER BY id",
                liveHelpKey, commentStatus.HasValue ? (short)commentStatus.Value : (short)-1, fromDateTime ?? DateTime.MinValue, toDateTime ?? DateTime.MaxValue));
        }

        public void SetCommentStatus(string liveHelpKey, List<string> commentIDs, byte action)
        {
            CheckHelpSystem(liveHelpKey);
            foreach (string commentID in commentIDs)
            {
                object[] comment = GetComment(commentID);
                // comment[1] is the stored key, so a comment of another help system is refused as
                // unknown. Comments earlier in the list are already updated by then.
                if ((string)comment[1] != liveHelpKey)
                {
                    throw new LiveHelpServerException(LiveHelpServerErrorCode.UnknownComment, "Unknown comment: " + commentID);
                }
                Execute("UPDATE comments SET status = @p1 WHERE id = @p0", comment[0], (short)action);
                // GetComment ran before the UPDATE, so comment[5] still holds the old status that
                // NotifyWhenApproved compares against.
                NotifyWhenApproved(comment, action);
            }
        }

        public void UpdateComment(string commentID, string subject, string comment, byte status)
        {
            // The row is read before the update, so its status is the previous one, as
            // NotifyWhenApproved needs.
            object[] row = GetComment(commentID);
            Execute("UPDATE comments SET subject = @p1, body = @p2, status = @p3 WHERE id = @p0", row[0], subject, comment, (short)status);
            NotifyWhenApproved(row, status);
        }

        /// <summary>
        /// Id, key, topic path, parent id, author's Guid and status of a comment.
        /// </summary>
        private object[] GetComment(string commentID)
        {
            int id;
            // A non-numeric id skips the query and ends in the same UnknownComment as an id that
            // is not found.
            List<object[]> rows = Int32.TryParse(commentID, out id)
                ? Query("SELECT id, livehelpkey, topicpath, parentid, userguid, status FROM comments WHERE id = @p0", id) : new List<object[]>();
            if (rows.Count == 0)
            {
                throw new LiveHelpServerException(LiveHelpServerErrorCode.UnknownComment, "Unknown comment: " + commentID);
            }
            return rows[0];
        }

        /// <summary>
        /// When a comment becomes approved, mails once each active user other than its author whose
        /// profile asks for it: the parent's author, the others on the topic, those in the help system.
        /// </summary>
        private void NotifyWhenApproved(object[] comment, byte status)
        {
            // Mail goes out only on the step into Approved: the new status must be Approved and
            // the old one, comment[5], must not be. Re-approving sends nothing.
            if (status != (byte)CommentStatus.Approved || (short)comment[5] == (short)CommentStatus.Approved)
            {
                return;
            }
            // Gives one row per active user who commented in this help system, with the author
            // excluded by Guid. The bool_or flags show whether any of that user's comments is the
            // parent or lies on the same topic. With no parent, -1 is passed, so the parent flag
            // comes out false instead of null.
            List<object[]> authors = Query(
                "SELECT u.userguid, u.profile, bool_or(c.id = @p1), bool_or(c.topicpath = @p2) FROM comments c JOIN users u ON u.userguid::text = c.userguid " +
                "WHERE c.livehelpkey = @p0 AND u.active AND c.userguid <> @p3 GROUP BY u.userguid, u.profile",
                comment[1], comment[3] ?? -1, comment[2], comment[4]);
            // One SMTP client serves every mail of this notification and is disposed after the
            // loop.
            using (SmtpClient client = CreateSmtpClient(null))
            {
                foreach (object[] author in authors)
                {
                    UserProfile profile = LoadProfile((string)author[1]);
                    // Any one switch is enough. The help-system switch needs no flag, because
                    // every row already has a comment in this help system, and the grouping means
                    // each user gets at most one mail.
                    if (((bool)author[2] && Value.GetBooleanValue(profile.GetItem("CommentReplyNotification"))) ||
                        ((bool)author[3] && Value.GetBooleanValue(profile.GetItem("CommentSameTopicNotification"))) ||
                        Value.GetBooleanValue(profile.GetItem("CommentSameHelpSystemNotification")))
                    {
                        // The subject and body name the topic path, comment[2], and the link
                        // appends the recipient's Guid to the application URL.
                        SendMail(client, profile.GetItem("EmailAddress"), "New comment on " + comment[2],
                            "A new comment was posted on " + comment[2] + ".\r\nTo change your notifications, open:\r\n" +
                            GetApplicationUrl() + "Service.FeedbackExplorer/Unsubscribe.aspx?Guid=" + author[0]);
                    }
                }
            }
        }

        #endregion
    }
}
