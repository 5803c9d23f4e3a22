/*
 * Serves the administration index view, reachable only by users in the Administrators role.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;

using B3.LiveHelpServerKit;


namespace Web.Pulse.Controllers
{
    [Authorize(Roles = "Administrators")]
    public class AdminController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
    }

}
