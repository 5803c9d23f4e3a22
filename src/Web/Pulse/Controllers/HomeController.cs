/*
 * Serves the Pulse home and embed views and a JSON API for the list of help systems, called
 * communities here, to users in the Administrators role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;

using B3.LiveHelpServerKit;


namespace Web.Pulse.Controllers
{
    [Authorize(Roles = "Administrators")]
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult Embed(string id)
        {
            return View();
        }

        public ActionResult Communities()
        {
            // Sorted by name and reduced to key and name pairs; AllowGet is needed because MVC
            // refuses to return JSON to a GET request by default.
            var entries = LiveHelpServerController.Current.GetHelpSystems().Values.
                OrderBy(p => p.HelpSystemName).Select(p => new { Id = p.LiveHelpKey, Name = p.HelpSystemName });
            return Json(entries.ToList(), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The posted list is model-bound and accepted only with a valid anti-forgery token.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public void UpdateCommunities(List<FeedbackHelpSystem> helpSystems)
        {
            LiveHelpServerController.Current.UpdateHelpSystems(helpSystems);
        }
    }

}
