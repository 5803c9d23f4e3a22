/*
 * Manages readers' accounts in the users table, with each profile stored as XML text and read back
 * by LoadProfile. StartActivateUser inserts a row with a new user GUID and a separate secret GUID
 * and mails a link carrying the secret. FinishActivateUser then sets active on the row whose
 * secret matches. The other methods read a user's status or profile, or list the active users,
 * through the Execute, Scalar and Query helpers of the other partial file, each of which opens its
 * own connection per call. GetRegisteredUsers and CheckValidUser first check the help system and
 * throw LiveHelpServerException when it is unknown.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Xml;

using B3.LiveHelpCommonKit;
using B3.XmlKit;

namespace B3.LiveHelpServerKit
{
    public partial class LiveHelpServerController
    {
        #region Readers' accounts

        /// <summary>
        /// Stores a pending user and mails the activation link to the profile's EmailAddress.
        /// </summary>
        public Guid StartActivateUser(UserProfile profile)
        {
            Guid userGuid = Guid.NewGuid();
            // The user GUID is returned to the caller, while the secret GUID goes only into the
            // mailed link. FinishActivateUser matches on the secret, so knowing the user GUID
            // alone does not activate the account.
            Guid secretGuid = Guid.NewGuid();
            // The row is stored before the mail is sent. If sending throws, the row stays and no
            // GUID reaches the caller.
            Execute("INSERT INTO users (userguid, secretguid, profile) VALUES (@p0, @p1, @p2)", userGuid, secretGuid, profile.ToXml().OuterXml);
            using (SmtpClient client = CreateSmtpClient(null))
            {
                // A null host makes CreateSmtpClient use the mailSettings host. GetApplicationUrl
                // reads HttpContext.Current, so this call needs a current request.
                SendMail(client, profile.GetItem("EmailAddress"), "Activate your feedback account",
                    "Open this link to activate your account:\r\n" + GetApplicationUrl() + "FinishActivateUser.aspx?SecretGuid=" + secretGuid);
            }
            return userGuid;
        }

        public bool FinishActivateUser(string secretGuid)
        {
            Guid secret;
            // A string that is not a GUID returns false without touching the database.
            if (!Guid.TryParse(secretGuid, out secret))
            {
                return false;
            }
            // True when some row matched. Repeating the call for an account that is already active
            // still returns true, because its secret still matches.
            return Execute("UPDATE users SET active = true WHERE secretguid = @p0", secret) > 0;
        }

        public string CheckUserStatus(Guid userGuid)
        {
            object active = Scalar("SELECT active FROM users WHERE userguid = @p0", userGuid);
            // Scalar gives null both when there is no row and when active is a database NULL, so
            // both cases are reported as an unknown user.
            if (active == null)
            {
                throw new LiveHelpServerException(LiveHelpServerErrorCode.UnknownUser, "Unknown user: " + userGuid);
            }
            return (bool)active ? "Active" : "Pending";
        }

        /// <summary>
        /// The stored profile; null for an unknown user.
        /// </summary>
        public UserProfile GetUserProfile(Guid userGuid)
        {
            // Null here means either no such user or a NULL profile column.
            string profile = (string)Scalar("SELECT profile FROM users WHERE userguid = @p0", userGuid);
            return profile == null ? null : LoadProfile(profile);
        }

        public bool UpdateUserProfile(string userGuid, UserProfile profile)
        {
            Guid guid;
            // False for an unparsable GUID or when no row has that userguid.
            return Guid.TryParse(userGuid, out guid) &&
                Execute("UPDATE users SET profile = @p1 WHERE userguid = @p0", guid, profile.ToXml().OuterXml) > 0;
        }

        /// <summary>
        /// The active users registered in the range, each with its profile's items as attributes.
        /// </summary>
        public XmlDocument GetRegisteredUsers(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            CheckHelpSystem(liveHelpKey);
            // A missing bound is replaced by DateTime.MinValue or DateTime.MaxValue, so the range
            // is open on that side. BETWEEN includes both ends.
            List<object[]> rows = Query("SELECT userguid, registered, profile FROM users WHERE active AND registered BETWEEN @p0 AND @p1 ORDER BY registered",
                fromDateTime ?? DateTime.MinValue, toDateTime ?? DateTime.MaxValue);
            // Only two names are given, so ToXml writes columns 0 and 1 as attributes and leaves
            // the profile column for the loop below.
            XmlDocument document = ToXml("Users", "User", new[] { "UserGuid", "DateTime" }, rows);
            for (int i = 0; i < rows.Count; i++)
            {
                foreach (KeyValuePair<string, string> item in LoadProfile((string)rows[i][2]).Items)
                {
                    // ChildNodes[i] is row i because ToXml appends one element per row in order. A
                    // profile item keyed "UserGuid" or "DateTime" replaces that column's
                    // attribute.
                    document.DocumentElement.ChildNodes[i].SetAttributeString(item.Key, item.Value);
                }
            }
            return document;
        }

        public bool CheckValidUser(string pid, string userGuid)
        {
            // The decoded id is discarded. The call only throws for an empty, undecodable or topic
            // id, or for an unknown help system.
            DecodeId(pid, false);
            Guid guid;
            // Only active users count, so a pending account gives false.
            return Guid.TryParse(userGuid, out guid) && Scalar("SELECT 1 FROM users WHERE userguid = @p0 AND active", guid) != null;
        }

        private static UserProfile LoadProfile(string xml)
        {
            XmlDocument document = new XmlDocument();
            // Stored XML that is not well formed makes LoadXml throw an XmlException.
            document.LoadXml(xml);
            return new UserProfile(document);
        }

        #endregion
    }
}
