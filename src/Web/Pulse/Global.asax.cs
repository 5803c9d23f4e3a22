/*
 * Configures the Pulse MVC application: every action gets a logon authorization filter and an
 * error-handling filter, and routes follow controller/action/id with Home/Index as default. Each
 * request first has its path rewritten so older service addresses reach the current handlers, then
 * runs the shared web service startup.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.IO;

using B3.LiveHelpServerKit;
using B3.WebServiceKit;


namespace Web.Pulse {
    public class MvcApplication : System.Web.HttpApplication
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new LogonAuthorizeAttribute());
			filters.Add(new HandleErrorAttribute());
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            // Handler (.axd) and web service (.asmx) requests bypass MVC routing.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.IgnoreRoute("{directory}/{resource}.asmx/{*pathInfo}");

            routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }

        protected void Application_Start()
        {
			AreaRegistration.RegisterAllAreas();

            RegisterGlobalFilters(GlobalFilters.Filters);
            RegisterRoutes(RouteTable.Routes);
        }

        protected void Application_BeginRequest() {
            // Example with the app at the site root: "/Service.LiveHelp/FeedbackJsonService.asmx"
            // becomes "/Service.FeedbackExplorer/Service.ashx"; path info and query string are
            // kept.
            string virtualPath = Request.FilePath.Replace("FeedbackJsonService.asmx", "Service.ashx");
            if (virtualPath.StartsWith(VirtualPathUtility.ToAbsolute("~/Service.LiveHelp"))) {
                virtualPath = virtualPath.Replace(VirtualPathUtility.ToAbsolute("~/Service.LiveHelp"), VirtualPathUtility.ToAbsolute("~/Service.FeedbackExplorer"));
            }
            Context.RewritePath(virtualPath, Request.PathInfo, Request.QueryString.ToString());
            // Runs on every request, after the rewrite, so it sees the new path.
            new B3.WebServiceKit.WebApplication().StartupShared(Context, null);
        }
    }

}
