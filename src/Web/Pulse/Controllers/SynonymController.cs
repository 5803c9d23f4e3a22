/*
 * Lets administrators view, download and replace a help system's synonyms file as XML. GetData
 * wraps the given key in LiveHelpOutputEncryptedId and fetches the file by its encoded form, while
 * Update parses posted XML text and stores it under the key as given.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.UI;
using System.Web.UI.DataVisualization.Charting;
using System.Xml;
using System.IO;

using B3.LiveHelpKeyKit;
using B3.LiveHelpServerKit;
using B3.CoreKit;
using B3.XmlKit;


namespace Web.Pulse.Controllers
{
    [Authorize(Roles = "Administrators")]
    public class SynonymController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult Embed(string id)
        {
            return View();
        }

        /// <summary>
        /// The key alone selects the file; a null document gives an empty response.
        /// </summary>
        public ActionResult Data(string id, string liveHelpKey)
        {
            var xDocuement = GetData(liveHelpKey);

            if (xDocuement == null) {
                return null;
            }

            return Content(xDocuement.OuterXml, "text/xml");
        }

        #region Shared

        /// <summary>
        /// Request validation is turned off because the posted data is XML markup, which that
        /// validation would reject.
        /// </summary>
        [ValidateInput(false)]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public void Update(string liveHelpKey, string data)
        {
            var xDocuement = new XmlDocument();
            // With no resolver, LoadXml fetches no external DTDs or entities the text refers to;
            // malformed text throws before anything is stored.
            xDocuement.XmlResolver = null;
            xDocuement.LoadXml(data);
            LiveHelpServerController.Current.SetSynonymsFile(liveHelpKey, xDocuement);
        }

        public ActionResult Text(string liveHelpKey)
        {
            var xDocuement = GetData(liveHelpKey);
            // Sent as a download under a fixed file name, whatever the key.
            return File(XmlDocumentWrapper.SaveToMemory(xDocuement), "text/xml", "TorbeTraSynonyms.mcsyns");
        }

        private XmlDocument GetData(string liveHelpKey)
        {
            var id = new LiveHelpOutputEncryptedId(liveHelpKey, null);
            return LiveHelpServerController.Current.GetSynonymsFile(id.Encoded, DateTime.MinValue);
        }

        #endregion
    }
}
