<%@ Page Language="C#" AutoEventWireup="true" Inherits="Service.FeedbackExplorer.Unsubscribe" %>
<!DOCTYPE html>
<html>
<head><title>Notification settings</title></head>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="Label1" runat="server" Text="Notification settings" />
        <asp:Panel ID="mNotificationsPanel" runat="server">
            <asp:Label ID="Label2" runat="server" Text="Send me an email when:" /><br />
            <asp:CheckBox ID="mReplyComment" runat="server" Text="someone replies to my comment" /><br />
            <asp:CheckBox ID="mTopicComment" runat="server" Text="someone comments on a topic that I commented on" /><br />
            <asp:CheckBox ID="mHelpSystemComment" runat="server" Text="someone comments in a help system that I commented in" /><br />
            <asp:Button ID="mSave" runat="server" Text="Save" OnClick="mSave_Click" />
        </asp:Panel>
    </form>
</body>
</html>
