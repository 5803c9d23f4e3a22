<%@ Application Language="C#" Inherits="Web.Pulse.MvcApplication" %>
