/*
 * Supplies ASP.NET role checks for Pulse from the groups stored in the Pulse database. The
 * constructor sets up the shared PulseDatabaseController from the site configuration, and the role
 * lookups read through that shared instance.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;

using B3.LiveHelpServerKit;


namespace Web.Pulse
{
    public class PulseRoleProvider : RoleProvider
    {
        public PulseRoleProvider()
            : base()
        {
            FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(null, "/");
            // The shared controller must be initialized here, before any GetRolesForUser call
            // reaches PulseDatabaseController.Shared.
            PulseDatabaseController.InitShared(configuration.SQLServer, configuration.DatabaseName, configuration.PulseDatabaseName, configuration.SQLUsername, configuration.SQLPassword);
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            throw new NotImplementedException();
        }

        public override string ApplicationName
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override void CreateRole(string roleName)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            throw new NotImplementedException();
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            throw new NotImplementedException();
        }

        public override string[] GetAllRoles()
        {
            throw new NotImplementedException();
        }

        public override string[] GetRolesForUser(string username)
        {
            // The user name must be a GUID string, since it is parsed with new Guid; any other
            // name throws. Each call queries the database, with no caching in this class.
            return PulseDatabaseController.Shared.GetGroupsForUser(new Guid(username)).ToArray();
        }

        public override string[] GetUsersInRole(string roleName)
        {
            throw new NotImplementedException();
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            // An exact, case-sensitive match of roleName against the user's group names, fetched
            // anew on each call.
            return GetRolesForUser(username).Contains(roleName);
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            throw new NotImplementedException();
        }

        public override bool RoleExists(string roleName)
        {
            throw new NotImplementedException();
        }
    }
}
