/*
 * Holds the feedback server's PostgreSQL connection string and configuration, answers server-level
 * checks (ping, schema version, server password, secret key tests), and supplies the private
 * helpers that the other partial files use. Execute and Query open and close a new connection on
 * every call and bind their arguments by position as @p0, @p1 and so on. Query returns rows as
 * object arrays with database nulls read as null. Scalar takes the first value of the first row,
 * and ToXml turns rows into one element per row. Mail goes through CreateSmtpClient and then
 * SendMail.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Configuration;
using System.Net;
using System.Net.Mail;
using System.Web;
using System.Xml;

using Npgsql;

using B3.LiveHelpKeyKit;
using B3.XmlKit;

namespace B3.LiveHelpServerKit
{
    /// <summary>
    /// Does the work of the feedback server on its database; one file an area.
    /// </summary>
    public partial class LiveHelpServerController
    {
        #region Fields

        /// <summary>
        /// Built once by the constructor and used for every connection that Execute and Query open.
        /// </summary>
        private readonly string mConnectionString;
        private readonly FeedbackServerWebSiteConfiguration mConfiguration;

        #endregion

        #region Construction

        /// <summary>
        /// Reads FeedbackServerWebSiteConfiguration.Shared before the body runs, so Shared must
        /// already be set, or the property access throws a NullReferenceException.
        /// </summary>
        public LiveHelpServerController()
            : this(FeedbackServerWebSiteConfiguration.Shared.SQLServer, FeedbackServerWebSiteConfiguration.Shared.DatabaseName,
                FeedbackServerWebSiteConfiguration.Shared.SQLUsername, FeedbackServerWebSiteConfiguration.Shared.SQLPassword,
                FeedbackServerWebSiteConfiguration.Shared)
        {
        }

        /// <summary>
        /// The other settings (server password, secret key, Pulse server) come from the configuration
        /// given, else from the shared one, else from the application's settings.
        /// </summary>
        public LiveHelpServerController(string sqlServer, string databaseName, string sqlUsername, string sqlPassword, FeedbackServerWebSiteConfiguration configuration)
        {
            mConnectionString = CreateConnectionString(sqlServer, databaseName, sqlUsername, sqlPassword);
            // The last fallback is a configuration built with null and an application path of "/".
            mConfiguration = configuration ?? FeedbackServerWebSiteConfiguration.Shared ?? new FeedbackServerWebSiteConfiguration(null, "/");
        }

        /// <summary>
        /// The controller that WebApplication.StartupShared set up for this process.
        /// </summary>
        public static LiveHelpServerController Current { get; set; }

        internal static string CreateConnectionString(string sqlServer, string databaseName, string sqlUsername, string sqlPassword)
        {
            // The builder quotes each value, so names or passwords containing separators such as
            // ';' stay inside their own keyword.
            return new NpgsqlConnectionStringBuilder { Host = sqlServer, Database = databaseName, Username = sqlUsername, Password = sqlPassword }.ConnectionString;
        }

        #endregion

        #region Server

        public void Ping()
        {
            // The value is discarded. The query only makes a failing connection surface as an
            // exception.
            Scalar("SELECT 1");
        }

        public int GetVersion()
        {
            // Convert.ToInt32 turns a null from an empty schemaversion table into 0.
            return Convert.ToInt32(Scalar("SELECT version FROM schemaversion"));
        }

        public bool EnableServerPassword
        {
            get { return !String.IsNullOrEmpty(mConfiguration.ServerPassword); }
        }

        public bool ValidateServerPassword(string password)
        {
            // A null password is compared as the empty string. When ServerPassword is empty, a
            // null or empty password passes; when it is null, nothing passes.
            return mConfiguration.ServerPassword == (password ?? String.Empty);
        }

        public bool PerformTest(string secretKey)
        {
            // Without the right secret key the test reports false rather than throwing.
            if (!IsSecretKey(secretKey))
            {
                return false;
            }
            try
            {
                Ping();
                return true;
            }
            catch (NpgsqlException)
            {
                return false;
            }
        }

        public void SendTestEmail(string secretKey, string server, string userName, string password, string emailAddress)
        {
            if (!IsSecretKey(secretKey))
            {
                throw new LiveHelpServerException(LiveHelpServerErrorCode.InvalidSecretKey, "The secret key is wrong.");
            }
            // A given server name replaces the mailSettings host for this test only.
            using (SmtpClient client = CreateSmtpClient(server))
            {
                if (!String.IsNullOrEmpty(userName))
                {
                    // Credentials are set only when a user name is given; otherwise the client
                    // keeps whatever it was created with.
                    client.Credentials = new NetworkCredential(userName, password);
                }
                SendMail(client, emailAddress, "Feedback server test", "This is a test message from the feedback server.");
            }
        }

        private bool IsSecretKey(string secretKey)
        {
            // An unset or empty configured key rejects every key, so PerformTest and SendTestEmail
            // are refused until one is configured.
            return !String.IsNullOrEmpty(mConfiguration.SecretKey) && mConfiguration.SecretKey == secretKey;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A client for the mailSettings, its host replaced when one is given. Mono's SmtpClient reads
        /// the settings' host and sender but not a pickup directory delivery, which is applied here.
        /// </summary>
        private static SmtpClient CreateSmtpClient(string host)
        {
            SmtpClient client = String.IsNullOrEmpty(host) ? new SmtpClient() : new SmtpClient(host);
            // The section is null when the configuration has no smtp mail settings, and the client
            // is then returned as created.
            SmtpSection settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            if (settings != null && settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
            {
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
            }
            return client;
        }

        private static void SendMail(SmtpClient client, string to, string subject, string body)
        {
            using (MailMessage message = new MailMessage())
            {
                // An empty or malformed address makes To.Add throw before anything is sent. The
                // message is disposed even when Send throws.
                message.To.Add(to);
                message.Subject = subject;
                message.Body = body;
                client.Send(message);
            }
        }

        /// <summary>
        /// The URL of this application for the current request, ending in a slash.
        /// </summary>
        private static string GetApplicationUrl()
        {
            HttpRequest request = HttpContext.Current.Request;
            return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/') + "/";
        }

        private NpgsqlCommand CreateCommand(NpgsqlConnection connection, string sql, object[] values)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                // Parameter names p0, p1 and so on match @p0, @p1 in the SQL by position. A null
                // argument is sent as DBNull.Value, that is as SQL NULL.
                command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        private int Execute(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(mConnectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = CreateCommand(connection, sql, values))
                {
                    // The number of affected rows, which callers compare with 0 to report whether
                    // anything matched.
                    return command.ExecuteNonQuery();
                }
            }
        }

        private object Scalar(string sql, params object[] values)
        {
            List<object[]> rows = Query(sql, values);
            // Null both for no rows and for a NULL first value, so callers cannot tell these
            // apart.
            return rows.Count == 0 ? null : rows[0][0];
        }

        /// <summary>
        /// The rows that a query gives, a database null read as null.
        /// </summary>
        private List<object[]> Query(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (NpgsqlConnection connection = new NpgsqlConnection(mConnectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = CreateCommand(connection, sql, values))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        // GetValues fills the array with as many columns as it holds, here all
                        // FieldCount of them.
                        reader.GetValues(row);
                        rows.Add(Array.ConvertAll(row, value => value is DBNull ? null : value));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// A document &lt;rootName&gt; with an element itemName a row, whose columns become the
        /// attributes named in order; a null name puts that column in the element's text.
        /// </summary>
        private static XmlDocument ToXml(string rootName, string itemName, string[] names, IEnumerable<object[]> rows)
        {
            XmlDocument document = new XmlDocument();
            // Called on the document itself, AddChild creates the root element.
            XmlNode root = document.AddChild(rootName);
            foreach (object[] row in rows)
            {
                XmlNode node = root.AddChild(itemName);
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i] == null)
                    {
                        // If several names are null, each of those columns overwrites the text, so
                        // the last one wins.
                        node.InnerText = Convert.ToString(row[i]);
                    }
                    else
                    {
                        // The extension formats the value in the invariant culture, with dates in
                        // ISO 8601 form.
                        node.SetAttribute(names[i], row[i]);
                    }
                }
            }
            return document;
        }

        private void CheckHelpSystem(string liveHelpKey)
        {
            // A null key is sent as NULL, and "= NULL" matches no row, so a null key always throws
            // here.
            if (Scalar("SELECT 1 FROM helpsystems WHERE livehelpkey = @p0", liveHelpKey) == null)
            {
                throw new LiveHelpServerException(LiveHelpServerErrorCode.UnknownHelpSystem, "Unknown help system: " + liveHelpKey);
            }
        }

        /// <summary>
        /// The help system's key of a pid or the key and topic path of a tid, checked to exist.
        /// </summary>
        private LiveHelpOutputEncryptedId DecodeId(string id, bool topic)
        {
            // An empty id is never passed to Decode and counts as unknown.
            LiveHelpOutputEncryptedId decoded = String.IsNullOrEmpty(id) ? null : LiveHelpOutputEncryptedId.Decode(id);
            // A pid must decode without a TopicPath and a tid with one. For example, a tid passed
            // with topic false throws, and so does a pid passed with topic true.
            if (decoded == null || (decoded.TopicPath != null) != topic)
            {
                // A bad id is reported with the same UnknownHelpSystem code as an unknown key.
                throw new LiveHelpServerException(LiveHelpServerErrorCode.UnknownHelpSystem, "Unknown id: " + id);
            }
            CheckHelpSystem(decoded.LiveHelpKey);
            return decoded;
        }

        #endregion
    }
}
