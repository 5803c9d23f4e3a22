using System.Web;

using B3.LiveHelpServerKit;

namespace B3.WebServiceKit
{
    public class WebApplication
    {
        private static readonly object sLock = new object();

        /// <summary>
        /// Sets up, once a process, the shared configuration and LiveHelpServerController.Current;
        /// later calls return at once. The context may be null (outside a request).
        /// </summary>
        public void StartupShared(HttpContext context, string serviceName)
        {
            lock (sLock)
            {
                if (FeedbackServerWebSiteConfiguration.Shared != null)
                {
                    return;
                }
                FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(null, context == null ? "/" : context.Request.ApplicationPath);
                LiveHelpServerController.Current = new LiveHelpServerController(configuration.SQLServer, configuration.DatabaseName, configuration.SQLUsername, configuration.SQLPassword, configuration);
                FeedbackServerWebSiteConfiguration.Shared = configuration;
            }
        }
    }
}
