/*
 * Lets a user change comment-notification settings through a link that holds their GUID. Page_Load
 * fills three check boxes from the profile items on the first request. mSave_Click reloads the
 * profile, writes back only the items that changed through CheckProfileValue, and saves. Both
 * handlers rebuild the controller from the site configuration and read the GUID from the query
 * string, so the link's query must survive the postback.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using B3.CoreKit;
using B3.LiveHelpServerKit;
using B3.LiveHelpCommonKit;


namespace Service.FeedbackExplorer
{
    public class Unsubscribe : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected Label Label1;
        protected Label Label2;
        protected Panel mNotificationsPanel;
        protected CheckBox mReplyComment;
        protected CheckBox mTopicComment;
        protected CheckBox mHelpSystemComment;
        protected Button mSave;

        protected void Page_Load(object sender, EventArgs e)
        {
            string guid;
            Guid userGuid;

            // Page_Load runs before the click handler; reloading the stored settings on a save
            // postback would overwrite the boxes the user just changed.
            if (Request.Form[mSave.ID] != null)
                return;

            // Get the user's GUID
            guid = Request.QueryString["Guid"];

            // A missing or malformed GUID disables the whole panel, so no settings can be edited
            // or saved from this page.
            if (String.IsNullOrEmpty(guid) || !Guid.TryParse(guid, out userGuid))
            {
                mNotificationsPanel.Enabled = false;
                return;
            }

            // Get the user's notification settings
            FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(null, "/");
            LiveHelpServerController controller = new LiveHelpServerController(configuration.SQLServer, configuration.DatabaseName, configuration.SQLUsername, configuration.SQLPassword, null);
            UserProfile userProfile = controller.GetUserProfile(userGuid);

            if (userProfile != null)
            {
                // Items absent from the profile show as unchecked because of the false default.
                mReplyComment.Checked = Value.GetBooleanValue(userProfile.GetItem("CommentReplyNotification"), false);
                mTopicComment.Checked = Value.GetBooleanValue(userProfile.GetItem("CommentSameTopicNotification"), false);
                mHelpSystemComment.Checked = Value.GetBooleanValue(userProfile.GetItem("CommentSameHelpSystemNotification"), false);
            }
        }

        protected void mSave_Click(object sender, EventArgs e)
        {
            string guid;
            bool updated;

            // Get the user's GUID
            guid = Request.QueryString["Guid"];

            if (String.IsNullOrEmpty(guid))
                return;

            // Get the user's notification settings
            FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(null, "/");
            LiveHelpServerController controller = new LiveHelpServerController(configuration.SQLServer, configuration.DatabaseName, configuration.SQLUsername, configuration.SQLPassword, null);
            UserProfile userProfile = controller.GetUserProfile(new Guid(guid));

            updated = false;

            if (userProfile != null)
            {
                // The non-short-circuit |= makes every call run, so all three items are compared
                // and updated even after an earlier one has already changed.
                updated |= CheckProfileValue(userProfile, "CommentReplyNotification", mReplyComment.Checked);
                updated |= CheckProfileValue(userProfile, "CommentSameTopicNotification", mTopicComment.Checked);
                updated |= CheckProfileValue(userProfile, "CommentSameHelpSystemNotification", mHelpSystemComment.Checked);

                // When all boxes match the stored values nothing is saved and no redirect happens;
                // the page is simply shown again.
                if (updated)
                {
                    controller.UpdateUserProfile(guid, userProfile);
                    Response.Redirect("UnsubscribeComplete.htm");
                }
            }
        }

        /// <summary>
        /// Writes the check box state into the profile's items as "True" or "False" only when it
        /// differs from the stored boolean, and reports whether it did. Example: stored "False"
        /// with the box checked sets the item to "True" and returns true.
        /// </summary>
        bool CheckProfileValue(UserProfile profile, string item, bool checkValue)
        {
            bool oldValue = Value.GetBooleanValue(profile.GetItem(item));
            if (oldValue != checkValue)
            {
                profile.Items[item] = checkValue.ToString();
                return true;
            }

            return false;
        }
    }
}
