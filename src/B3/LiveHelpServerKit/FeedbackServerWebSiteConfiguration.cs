/*
 * Loads the database, password, key and Pulse settings from appSettings once, in the constructor.
 * The controller then reads them from here; for example, PulseServer decides whether Pulse counts
 * as active.
 */
using System;
using System.Configuration;

namespace B3.LiveHelpServerKit
{
    /// <summary>
    /// The server's settings, read from the appSettings of Web.config (or of app.config in tests).
    /// </summary>
    public class FeedbackServerWebSiteConfiguration
    {
        public FeedbackServerWebSiteConfiguration(string site, string virtualPath)
        {
            SQLServer = Read("SQLServer");
            DatabaseName = Read("DatabaseName");
            PulseDatabaseName = Read("PulseDatabaseName");
            SQLUsername = Read("SQLUsername");
            SQLPassword = Read("SQLPassword");
            ServerPassword = Read("ServerPassword");
            SecretKey = Read("SecretKey");
            PulseServer = Read("PulseServer");
        }

        /// <summary>
        /// The configuration that WebApplication.StartupShared set up for this process.
        /// </summary>
        public static FeedbackServerWebSiteConfiguration Shared { get; set; }

        public string SQLServer { get; private set; }

        public string DatabaseName { get; private set; }

        public string PulseDatabaseName { get; private set; }

        public string SQLUsername { get; private set; }

        public string SQLPassword { get; private set; }

        public string ServerPassword { get; private set; }

        public string SecretKey { get; private set; }

        public string PulseServer { get; private set; }

        private static string Read(string name)
        {
            // A missing setting gives "" rather than null, so every property holds text and
            // callers test for emptiness. An unset PulseServer therefore makes
            // GetPulseServerActivated return false.
            return ConfigurationManager.AppSettings[name] ?? String.Empty;
        }
    }
}
