/*
 * Finishes a user-profile activation from a link carrying a secret GUID in the query string, then
 * redirects to a success or failure page. Page_Load builds a server controller from the site
 * configuration and asks it to finish the activation. It passes the boolean result to
 * GetRedirectPage. That method uses a page configured in app settings if one is set, or else a
 * local .htm page localized by the browser's first preferred language.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using B3.LiveHelpServerKit;

public class _FinishActivateUser : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
		// May be null when the parameter is absent; it is passed on as is, and the controller's
		// result alone decides which page follows.
		string guid = Request.QueryString["SecretGuid"];

		FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(null, "/");
		LiveHelpServerController controller = new LiveHelpServerController(configuration.SQLServer, configuration.DatabaseName, configuration.SQLUsername, configuration.SQLPassword, null);

        bool succeded = controller.FinishActivateUser(guid);

        Response.Redirect(this.GetRedirectPage(succeded));
    }

    private string GetRedirectPage(bool succeeded) {
        string redirectPage = null;
        string[] userLanguages = this.Context.Request.UserLanguages;
        // Only the first Accept-Language entry counts; a request without that header yields null
        // here and so the unlocalized page.
        string culture = (userLanguages != null && userLanguages.Length > 0) ? userLanguages[0] : null;
        // Keeps the two-letter prefix of a non-English tag, e.g. "fr-CA" becomes "fr"; English,
        // empty or one-letter values fall back to null.
        if(!String.IsNullOrEmpty(culture) && culture.Length >= 2 && !culture.StartsWith("en", StringComparison.InvariantCultureIgnoreCase)) {
            culture = culture.Substring(0, 2);
        }
        else {
            culture = null;
        }

        // Only German, French and Japanese page variants exist here; any other prefix, e.g. "es",
        // reverts to the unsuffixed page.
        if (!"de".Equals(culture, StringComparison.InvariantCultureIgnoreCase) &&
            !"fr".Equals(culture, StringComparison.InvariantCultureIgnoreCase) &&
            !"ja".Equals(culture, StringComparison.InvariantCultureIgnoreCase)) {
            culture = null;
        }

        if (succeeded) {
            string customSuccessPage = ConfigurationManager.AppSettings["FeedbackServerUserProfileActivationSuccessPage"];
            if(string.IsNullOrEmpty(customSuccessPage)) {
                // Example: success with culture "ja" gives "FinishActivateUserComplete_ja.htm",
                // which Response.Redirect resolves relative to this page's URL.
                redirectPage = "FinishActivateUserComplete";
                if(!String.IsNullOrEmpty(culture)) {
                    redirectPage += "_" + culture;
                }
                redirectPage += ".htm";
            }
            else {
                if(!customSuccessPage.StartsWith("http:") && !customSuccessPage.StartsWith("https:")) {
                    customSuccessPage = "http://" + customSuccessPage;
                }
                redirectPage = customSuccessPage;
            }
        }
        else {
            string customFailurePage = ConfigurationManager.AppSettings["FeedbackServerUserProfileActivationFailurePage"];
            if(string.IsNullOrEmpty(customFailurePage)) {
                redirectPage = "FinishActivateUserFailed";
                if(!String.IsNullOrEmpty(culture)) {
                    redirectPage += "_" + culture;
                }
                redirectPage += ".htm";
            }
            else {
                if(!customFailurePage.StartsWith("http:") && !customFailurePage.StartsWith("https:")) {
                    customFailurePage = "http://" + customFailurePage;
                }
                redirectPage = customFailurePage;
            }
        }

        return redirectPage;
    }
}
