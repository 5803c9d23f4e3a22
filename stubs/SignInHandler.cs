// Stand-in for the Pulse site's sign-in, which is another program: it signs in the user Guid
// that it is given (?UserGuid=...) with a forms authentication ticket named by that Guid and
// goes back to ReturnUrl. What the user may see stays with the roles of PulseRoleProvider.
using System;
using System.Web;
using System.Web.Security;

namespace B3.WebServiceKit
{
    public class SignInHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            Guid userGuid;
            if (!Guid.TryParse(context.Request.QueryString["UserGuid"], out userGuid))
            {
                context.Response.StatusCode = 400;
                context.Response.Write("Sign in with ?UserGuid=<the user's Guid>.");
                return;
            }
            FormsAuthentication.SetAuthCookie(userGuid.ToString(), false);
            context.Response.Redirect(FormsAuthentication.GetRedirectUrl(userGuid.ToString(), false));
        }
    }
}
