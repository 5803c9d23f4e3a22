using System.Web.Mvc;

namespace B3.WebServiceKit
{
    /// <summary>
    /// Lets only signed-in users reach the site's actions; forms authentication sends the others
    /// to its loginUrl.
    /// </summary>
    public class LogonAuthorizeAttribute : AuthorizeAttribute
    {
    }
}
