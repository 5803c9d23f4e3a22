<%@ WebService Language="C#" Class="Service.FeedbackExplorer.FeedbackExplorer" %>
