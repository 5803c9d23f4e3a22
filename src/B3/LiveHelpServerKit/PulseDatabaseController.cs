/*
 * Reads the group names of a user from the usergroups table of the Pulse database. InitShared must
 * run before Shared is used: it builds the connection string with
 * LiveHelpServerController.CreateConnectionString and the Pulse database name. Each
 * GetGroupsForUser call opens its own connection and returns the names in the order the reader
 * gives them, or an empty list when the user has no rows.
 */
using System;
using System.Collections.Generic;

using Npgsql;

namespace B3.LiveHelpServerKit
{
    /// <summary>
    /// Reads the Pulse site's users' groups from the Pulse database.
    /// </summary>
    public class PulseDatabaseController
    {
        private readonly string mConnectionString;

        private PulseDatabaseController(string connectionString)
        {
            mConnectionString = connectionString;
        }

        public static PulseDatabaseController Shared { get; private set; }

        public static void InitShared(string sqlServer, string databaseName, string pulseDatabaseName, string sqlUsername, string sqlPassword)
        {
            // Each call replaces the shared instance. Until the first call, Shared is null.
            Shared = new PulseDatabaseController(LiveHelpServerController.CreateConnectionString(sqlServer, pulseDatabaseName, sqlUsername, sqlPassword));
        }

        public List<string> GetGroupsForUser(Guid userGuid)
        {
            List<string> groups = new List<string>();
            using (NpgsqlConnection connection = new NpgsqlConnection(mConnectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand("SELECT groupname FROM usergroups WHERE userguid = @p0", connection))
                {
                    command.Parameters.AddWithValue("p0", userGuid);
                    using (NpgsqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL groupname makes GetString throw.
                            groups.Add(reader.GetString(0));
                        }
                    }
                }
            }
            return groups;
        }
    }
}
