/*
 * Sets the status of one comment from a link whose query string carries the help-system key, the
 * comment ID and a numeric status in Action, then redirects to a fixed completion page.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using B3.LiveHelpServerKit;
using System.Collections.Generic;

public class _SetCommentStatus : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        string liveHelpKey = Request.QueryString["LiveHelpKey"];
        string commentId = Request.QueryString["CommentID"];
		string statusString = Request.QueryString["Action"];

		FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(null, "/");
		LiveHelpServerController controller = new LiveHelpServerController(configuration.SQLServer, configuration.DatabaseName, configuration.SQLUsername, configuration.SQLPassword, null);

        List<string> commentIds = new List<string>();
        // The controller takes a list of IDs, so the single ID is wrapped in a one-item list.
        commentIds.Add(commentId);

		// Byte.Parse throws on a missing, non-numeric or above-255 Action, which ends the request
		// before the redirect.
		controller.SetCommentStatus(liveHelpKey, commentIds, Byte.Parse(statusString));

        Response.Redirect("SetCommentStatusComplete.htm");
    }
}
