/*
 * Exposes the live-help server as an ASMX SOAP service. Each web method creates a fresh
 * LiveHelpServerController, forwards its arguments and returns the controller's result, sometimes
 * as a string. Profile methods first rebuild a UserProfile from XML and fill a missing UI language
 * from the request's Accept-Language list. Logging methods add the caller's IPv4 address, referrer
 * and browser details taken from the HTTP request. Every controller call sits in a try block whose
 * catch rethrows through CreateSoapException, which copies the whole exception chain into nested
 * Exception elements of the fault detail, so clients can read server error codes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using B3.WebServiceKit;
using B3.CoreKit;
using B3.LiveHelpServerKit;
using B3.LiveHelpCommonKit;
using B3.XmlKit;

namespace Service.FeedbackExplorer
{
    /// <summary>
    /// ASP.NET creates a new instance of an ASMX service for each request, so the constructor runs
    /// on every call and no instance state carries over from one call to the next.
    /// </summary>
    [WebService(Namespace = "http://zenretra.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class FeedbackExplorer : WebService
    {
        public FeedbackExplorer()
        {
            // Shared application startup runs here with the current HttpContext and this service's
            // name, so it has already run before any web method body executes.
            new B3.WebServiceKit.WebApplication().StartupShared(this.Context, "Service.FeedbackExplorer");
        }

        /// <summary>
        /// Identity of the authenticated caller, used only by GetPulseSearchResults.
        /// </summary>
        public Guid UserID
        {
            get
            {
                Guid guid = Guid.Empty;
                if (User.Identity != null && User.Identity.IsAuthenticated)
                {
                    // Guid.TryParse leaves guid at Guid.Empty when it fails, so an authenticated
                    // name such as "admin" that is not a GUID also yields Empty. Callers therefore
                    // see Empty both for anonymous requests and for non-GUID identities.
                    Guid.TryParse(User.Identity.Name, out guid);
                }
                return guid;
            }
        }

        #region activation WebMethod

        /// <summary>
        /// Builds a profile from separate fields and hands it to StartActivateUser2 as XML, so both
        /// entry points share the same loading, language fallback and fault wrapping. The zip
        /// argument is stored under the PostalCode item. All three comment-notification flags are
        /// always set to "False", whatever the caller may want.
        /// </summary>
        [WebMethod]
        public string StartActivateUser(string username, string emailAddress,
            string firstName, string lastName, string country, string zip,
            string gender, string uiLanguageOrder)
        {
            UserProfile doc = new UserProfile (null);
            doc.Items[ "Username" ] = username;
            doc.Items[ "EmailAddress" ] = emailAddress;
            doc.Items[ "FirstName" ] = firstName;
            doc.Items[ "LastName" ] = lastName;
            doc.Items[ "Country" ] = country;
            doc.Items[ "PostalCode" ] = zip;
            doc.Items[ "Gender" ] = gender;
            doc.Items[ "CommentReplyNotification" ] = "False";
            doc.Items[ "CommentSameTopicNotification" ] = "False";
            doc.Items[ "CommentSameHelpSystemNotification" ] = "False";

            // May be null or empty, in which case StartActivateUser2 replaces it with the
            // request's first Accept-Language entry.
            doc.Items[ "UILanguageOrder" ] = uiLanguageOrder;

            // The profile is serialized to text and parsed again by StartActivateUser2, so
            // anything that ToXml does not write out is lost on the way.
            return StartActivateUser2(doc.ToXml().OuterXml);
        }

        /// <summary>
        /// Takes a serialized UserProfile and starts activation for it through the controller,
        /// returning the controller's result as text.
        /// </summary>
        [WebMethod]
        public string StartActivateUser2(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // Parsing happens before the try block, so malformed XML throws here without passing
            // through CreateSoapException, and the client gets no Exception elements in the fault
            // detail.
            doc.LoadXml(xml);
            UserProfile user = new UserProfile (null);
            user.Load(doc);

            // The fallback applies only when the profile has no UILanguageOrder and the request
            // sent an Accept-Language header. For example, a header of "de-DE,de;q=0.8" gives
            // UserLanguages[0] = "de-DE". The null checks let a request without a context or
            // without the header keep the empty value.
            if (String.IsNullOrEmpty(user.GetItem("UILanguageOrder")) && Context != null && Context.Request != null && Context.Request.UserLanguages != null && Context.Request.UserLanguages.Length > 0)
            {
                user.Items[ "UILanguageOrder" ] = Context.Request.UserLanguages[ 0 ];
            }

            try
            {
                LiveHelpServerController controller = CreateController();

                // ToString turns the controller's result into the string that goes back to the
                // SOAP client.
                return controller.StartActivateUser(user).ToString();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Same parsing and language fallback as StartActivateUser2, applied to an existing user.
        /// The guid string is passed to the controller as it is, without the parse that
        /// GetUserProfile does.
        /// </summary>
        [WebMethod]
        public string UpdateUserProfile(string guid, string xml)
        {
            XmlDocument doc = new XmlDocument();
            // Like StartActivateUser2, an XML parse failure here happens outside the try block.
            doc.LoadXml(xml);
            UserProfile user = new UserProfile (null);
            user.Load(doc);

            if (String.IsNullOrEmpty(user.GetItem("UILanguageOrder")) && Context != null && Context.Request != null && Context.Request.UserLanguages != null && Context.Request.UserLanguages.Length > 0)
            {
                user.Items[ "UILanguageOrder" ] = Context.Request.UserLanguages[ 0 ];
            }

            try
            {
                LiveHelpServerController controller = CreateController();

                return controller.UpdateUserProfile(guid, user).ToString();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Returns the stored profile of the given user, serialized by UserProfile.ToXml.
        /// </summary>
        [WebMethod]
        public XmlDocument GetUserProfile(string guid)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                // The GUID is parsed inside the try block, so a malformed or null id comes back as
                // a fault carrying the parse exception's message.
                Guid toBeUserGuid = new Guid(guid);

                UserProfile profile = controller.GetUserProfile(toBeUserGuid);

                return profile.ToXml();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Parses the id like GetUserProfile and returns whatever status string the controller
        /// produces for it.
        /// </summary>
        [WebMethod]
        public string CheckUserStatus(string guid)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                Guid toBeUserGuid = new Guid(guid);

                return controller.CheckUserStatus(toBeUserGuid);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }
        #endregion

        #region analytics WebMethods

        /// <summary>
        /// Records a topic event without a CSH id by delegating to LogTopic2 with a null cshID.
        /// </summary>
        [WebMethod]
        public void LogTopic(string tid, byte eventType)
        {
            LogTopic2(tid, null, eventType);
        }

        /// <summary>
        /// Records a topic event together with client details taken from the current request: IP
        /// address, referrer, user agent, and the OS, browser and device derived from it.
        /// </summary>
        [WebMethod]
        public void LogTopic2(string tid, string cshID, byte eventType)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                // The raw host address is converted to its IPv4 form before logging, so the stored
                // value is the converted one.
                string ipAddress = NetworkHelpers.ConvertToIPV4Address(Context.Request.UserHostAddress);
                string operatingSystem;
                string browser;
                string device;
                // The OS, browser and device outputs come from the request's browser capabilities
                // and user-agent string, and then go to LogTopic as separate values.
                LiveHelpServerController.GetOSAndBrowserInfo(Context.Request.Browser, Context.Request.UserAgent, out device, out browser, out operatingSystem);

                // A request without a Referer header gives a null referrer instead of throwing.
                // The raw user agent is logged as well as the parsed fields.
                controller.LogTopic(tid, ipAddress, Context.Request.UrlReferrer == null ? null : Context.Request.UrlReferrer.ToString(), cshID, eventType, operatingSystem, browser, device, Context.Request.UserAgent);

            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Passes the key and the list of topic paths unchanged to the controller, which performs
        /// the reset. Like the other reset methods, it returns nothing on success.
        /// </summary>
        [WebMethod]
        public void ResetTopicViews(string liveHelpKey, List<string> topicPaths)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.ResetTopicViews(liveHelpKey, topicPaths);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Same pattern as ResetTopicViews, but the controller resets rating data for the listed
        /// paths.
        /// </summary>
        [WebMethod]
        public void ResetTopicRatings(string liveHelpKey, List<string> topicPaths)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.ResetTopicRatings(liveHelpKey, topicPaths);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Unlike the reset methods, this one takes numeric rating ids instead of topic paths.
        /// </summary>
        [WebMethod]
        public void DeleteTopicRatings(string liveHelpKey, List<int> ratingIDs)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.DeleteTopicRatings(liveHelpKey, ratingIDs);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Forwards the key and the CSH ids whose call counts the controller should reset.
        /// </summary>
        [WebMethod]
        public void ResetCshCallCounts(string liveHelpKey, List<string> cshIDs)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.ResetCshCallCounts(liveHelpKey, cshIDs);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Passes two separate lists to the controller, one of query strings and one of integers.
        /// How the controller pairs or matches them is decided there, not here.
        /// </summary>
        [WebMethod]
        public void ResetSearchCounts(string liveHelpKey, List<string> searchQueries, List<int> searchResults)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.ResetSearchCounts(liveHelpKey, searchQueries, searchResults);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Logs a search with the caller's IPv4 address added. The query text goes through
        /// ToValidXmlCharacters first, and that step runs outside the try block.
        /// </summary>
        [WebMethod]
        public void LogSearch(string pid, string userGuid, byte searchType, int resultCount, string language, string query)
        {
            query = StringHelpers.ToValidXmlCharacters(query);
            try
            {
                LiveHelpServerController controller = CreateController();
                string ipAddress = NetworkHelpers.ConvertToIPV4Address(Context.Request.UserHostAddress);
                controller.LogSearch(pid, userGuid, ipAddress, searchType, resultCount, language, query);

            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        #endregion

        #region comments WebMethods

        /// <summary>
        /// Normalizes the three free-text fields with ToValidXmlCharacters before they reach the
        /// controller. The ids are passed unchanged, and the new comment's result is returned as a
        /// string.
        /// </summary>
        [WebMethod]
        public string AddComment(string tid, string userGuid, string username, string subject, string comment, string parentCommentID)
        {
            username = StringHelpers.ToValidXmlCharacters(username);
            subject = StringHelpers.ToValidXmlCharacters(subject);
            comment = StringHelpers.ToValidXmlCharacters(comment);
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.AddComment(tid, userGuid, username, subject, comment, parentCommentID).ToString();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Applies one action code to every listed comment id under the given key. What each byte
        /// value means is decided by the controller.
        /// </summary>
        [WebMethod]
        public void SetCommentStatus(string liveHelpKey, List<string> commentIDs, byte action)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.SetCommentStatus(liveHelpKey, commentIDs, action);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        #endregion

        #region get data WebMethods

        /// <summary>
        /// Older entry point with no date range; it passes null for both bounds.
        /// GetRegisteredUsers3 accepts an optional range.
        /// </summary>
        [WebMethod]
        public XmlDocument GetRegisteredUsers(string liveHelpKey)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetRegisteredUsers(liveHelpKey, null, null);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Either bound may be null; both are passed to the controller as they are.
        /// </summary>
        [WebMethod]
        public XmlDocument GetRegisteredUsers3(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetRegisteredUsers(liveHelpKey, fromDateTime, toDateTime);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Returns the controller's bool answer for this pid and user GUID. Controller exceptions
        /// come back as faults, not as false.
        /// </summary>
        [WebMethod]
        public bool CheckValidUser(string pid, string userGuid)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.CheckValidUser(pid, userGuid);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Same controller call as GetTopics2 with both date bounds set to null.
        /// </summary>
        [WebMethod]
        public XmlDocument GetTopics(string liveHelpKey)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetTopics(liveHelpKey, null, null);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        [WebMethod]
        public XmlDocument GetTopics2(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetTopics(liveHelpKey, fromDateTime, toDateTime);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Unbounded variant of GetCshCalls3; both date bounds are null.
        /// </summary>
        [WebMethod]
        public XmlDocument GetCshCalls(string liveHelpKey)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetCshCalls(liveHelpKey, null, null);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        [WebMethod]
        public XmlDocument GetCshCalls3(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetCshCalls(liveHelpKey, fromDateTime, toDateTime);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Only a date-bounded form exists for browser and OS statistics; null bounds are forwarded
        /// as they are.
        /// </summary>
        [WebMethod]
        public XmlDocument GetBrowserStatistics(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetBrowserStatistics(liveHelpKey, fromDateTime, toDateTime);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        [WebMethod]
        public XmlDocument GetOSStatistics(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetOSStatistics(liveHelpKey, fromDateTime, toDateTime);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Passes -1 in the result-count position that GetSearchQueriesWithSpecifiedResults fills
        /// from its caller. oldest becomes the lower date bound and there is no upper bound.
        /// </summary>
        [WebMethod]
        public XmlDocument GetSearchQueries(string liveHelpKey, DateTime oldest)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetSearchQueries(liveHelpKey, -1, oldest, null);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Same -1 result-count argument as GetSearchQueries, but both date bounds are optional.
        /// </summary>
        [WebMethod]
        public XmlDocument GetSearchQueries3(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetSearchQueries(liveHelpKey, -1, fromDateTime, toDateTime);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Like GetSearchQueries, but with the caller's numResults in place of -1 and oldest as the
        /// only date bound.
        /// </summary>
        [WebMethod]
        public XmlDocument GetSearchQueriesWithSpecifiedResults(string liveHelpKey, DateTime oldest, int numResults)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetSearchQueries(liveHelpKey, numResults, oldest, null);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// The parameter order differs from GetSearchQueriesWithSpecifiedResults: numResults comes
        /// before the nullable date range.
        /// </summary>
        [WebMethod]
        public XmlDocument GetSearchQueriesWithSpecifiedResults3(string liveHelpKey, int numResults, DateTime? fromDateTime, DateTime? toDateTime)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetSearchQueries(liveHelpKey, numResults, fromDateTime, toDateTime);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Returns the controller's XML for the topic id; the service does no computation here.
        /// </summary>
        [WebMethod]
        public XmlDocument GetAverageRating(string tid)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetAverageRating(tid);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        [WebMethod]
        public void SubmitRating(string tid, int rating, string comment)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.SubmitRating(tid, rating);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Unbounded form; GetTopicRatings3 calls a controller overload that also takes a date
        /// range.
        /// </summary>
        [WebMethod]
        public XmlDocument GetTopicRatings(string tid)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetTopicRatings(tid);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        [WebMethod]
        public XmlDocument GetTopicRatings3(string tid, DateTime? fromDateTime, DateTime? toDateTime)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetTopicRatings(tid, fromDateTime, toDateTime);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Looks up comments by key and topic path, while GetTopicComments looks them up by topic
        /// id and user.
        /// </summary>
        [WebMethod]
        public XmlDocument GetAllTopicComments(string liveHelpKey, string topicPath)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetAllTopicComments(liveHelpKey, topicPath);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Both userGuid and userName are forwarded, so the controller decides how each one affects
        /// the result.
        /// </summary>
        [WebMethod]
        public XmlDocument GetTopicComments(string tid, string userGuid, string userName)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetTopicComments(tid, userGuid, userName);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Shortcut for GetComments with the status fixed to CommentStatus.Pending and no date
        /// range.
        /// </summary>
        [WebMethod]
        public XmlDocument GetPendingComments(string liveHelpKey)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetComments(liveHelpKey, CommentStatus.Pending, null, null);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// A null commentStatus is forwarded as it is, just like the null date bounds.
        /// </summary>
        [WebMethod]
        public XmlDocument GetComments(string liveHelpKey, CommentStatus? commentStatus, DateTime? fromDateTime, DateTime? toDateTime)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetComments(liveHelpKey, commentStatus, fromDateTime, toDateTime);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Returns the target configuration document for the key; ConfigureTarget is the matching
        /// write method.
        /// </summary>
        [WebMethod]
        public XmlDocument GetTarget(string liveHelpKey)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetTarget(liveHelpKey);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Takes no arguments and returns the controller's configuration document as it is.
        /// </summary>
        [WebMethod]
        public XmlDocument GetPulseConfiguration()
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetPulseConfiguration();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Returns the controller's per-pid flag; controller exceptions become faults, not false.
        /// </summary>
        [WebMethod]
        public bool GetAnonymousEnabled(string pid)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetAnonymousEnabled(pid);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Reads the controller's EnableServerPassword property instead of calling a method, so
        /// this only reports the setting and checks no password.
        /// </summary>
        [WebMethod]
        public bool GetServerPasswordEnabled()
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.EnableServerPassword;
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Returns the controller's verdict for the given password; errors come back as faults, not
        /// as false.
        /// </summary>
        [WebMethod]
        public bool ValidateServerPassword(string password)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.ValidateServerPassword(password);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Stores the supplied document as the target configuration for the key.
        /// </summary>
        [WebMethod]
        public void ConfigureTarget(string liveHelpKey, XmlDocument doc)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.ConfigureTarget(liveHelpKey, doc);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// updatedSince is passed to the controller unchanged; the controller decides what the
        /// returned document holds for that time.
        /// </summary>
        [WebMethod]
        public XmlDocument GetSynonymsFile(string pid, DateTime updatedSince)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetSynonymsFile(pid, updatedSince);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Write side of GetSynonymsFile; this one takes a key, while the read side takes a pid.
        /// </summary>
        [WebMethod]
        public void SetSynonymsFile(string liveHelpKey, XmlDocument doc)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.SetSynonymsFile(liveHelpKey, doc);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Returns the controller's integer version; a client can call it to check the service
        /// responds.
        /// </summary>
        [WebMethod]
        public int GetVersion()
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetVersion();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        [WebMethod]
        public string GetPulseServer()
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetPulseServer();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        [WebMethod]
        public bool GetPulseServerActivated()
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetPulseServerActivated();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Returns the stream GUID that the controller maps to the topic id. GetTopicPathByStreamID
        /// takes such an id as a string and returns a topic path.
        /// </summary>
        [WebMethod]
        public Guid GetPulseStreamID(string tid)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetPulseStreamID(tid);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        [WebMethod]
        public string GetTopicPathByStreamID(string streamID)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetTopicPathByStreamID(streamID);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Same as GetTopicPathByStreamID, but looked up by page id.
        /// </summary>
        [WebMethod]
        public string GetTopicPathByPageID(string pageID)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetTopicPathByPageID(pageID);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        #endregion

        #region misc WebMethods

        /// <summary>
        /// Takes no key or other argument, so whatever the controller clears is not limited to one
        /// key.
        /// </summary>
        [WebMethod]
        public void ClearData()
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.ClearData();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Returns the controller's bool result for the supplied key; only exceptions produce a
        /// fault.
        /// </summary>
        [WebMethod]
        public bool PerformTest(string secretKey)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.PerformTest(secretKey);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// All five values are forwarded unchanged, so the test runs with the caller's settings
        /// instead of stored ones.
        /// </summary>
        [WebMethod]
        public void SendTestEmail(string secretKey, string server, string userName, string password, string emailAddress)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.SendTestEmail(secretKey, server, userName, password, emailAddress);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Succeeds unless building the controller or its Ping throws, and then the client receives
        /// a fault with the exception chain.
        /// </summary>
        [WebMethod]
        public void Ping()
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.Ping();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Clears stored browser statistics for one key; ResetOperatingSystemStatistics does the
        /// same for OS statistics.
        /// </summary>
        [WebMethod]
        public void ResetBrowserStatistics(string liveHelpKey)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.ResetBrowserStatistics(liveHelpKey);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        [WebMethod]
        public void ResetOperatingSystemStatistics(string liveHelpKey)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.ResetOperatingSystemStatistics(liveHelpKey);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Unlike SetCommentStatus, this takes no key, only the comment id, new text and a status
        /// byte. The text fields are not passed through ToValidXmlCharacters as AddComment does.
        /// </summary>
        [WebMethod]
        public void UpdateComment(string commentID, string subject, string comment, byte status)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.UpdateComment(commentID, subject, comment, status);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        #endregion

        #region Communities

        /// <summary>
        /// Returns a new key string made by the controller; nothing here stores or checks it.
        /// </summary>
        [WebMethod]
        public string GenerateLiveHelpKey()
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GenerateLiveHelpKey();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Calls the controller's GetCommunitiesLogin, so the returned list depends on the supplied
        /// credentials.
        /// </summary>
        [WebMethod]
        public XmlDocument GetCommunities(string username, string password)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetCommunitiesLogin(username, password);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Returns the controller's XML result for the newly added community.
        /// </summary>
        [WebMethod]
        public XmlDocument AddCommunity(string communityName)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.AddCommunity(communityName);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Removes one community by key; DeleteCommunities takes a list of them.
        /// </summary>
        [WebMethod]
        public XmlDocument DeleteCommunity(string liveHelpKey)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.DeleteCommunity(liveHelpKey);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        [WebMethod]
        public XmlDocument DeleteCommunities(List<string> communities)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.DeleteCommunities(communities);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// The parameters are received as name then key, but the controller gets them as key then
        /// name.
        /// </summary>
        [WebMethod]
        public XmlDocument RenameCommunity(string communityName, string liveHelpKey)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.RenameCommunity(liveHelpKey, communityName);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Returns the topic list that the controller holds for the community key.
        /// </summary>
        [WebMethod]
        public XmlDocument GetCommunityTopics(string liveHelpKey)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetCommunityTopics(liveHelpKey);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// The sync document is forwarded as it is to the controller for the given key.
        /// </summary>
        [WebMethod]
        public void SyncCommunity(string liveHelpKey, XmlDocument syncDocument)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                controller.SyncCommunity(liveHelpKey, syncDocument);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        #endregion

        #region Pulse search

        /// <summary>
        /// This is the only method that uses UserID, so an anonymous caller, or one whose identity
        /// is not a GUID, searches as Guid.Empty. Paging values are forwarded unchanged.
        /// </summary>
        [WebMethod]
        public string GetPulseSearchResults(string pid, string searchQuery, int pageSize, int pageIndex)
        {
            try
            {
                LiveHelpServerController controller = CreateController();
                return controller.GetPulseSearchResults(UserID, pid, searchQuery, pageSize, pageIndex);
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        #endregion

        #region AOSProtection WebMethods

        /// <summary>
        /// Licensing checks go through PulseWebLicensingWrapper.CreateController(true) instead of
        /// LiveHelpServerController, and any failure still comes back through CreateSoapException.
        /// </summary>
        [WebMethod]
        public bool IsKeyExpired()
        {
            try
            {
                PulseWebLicensingWrapper controller = PulseWebLicensingWrapper.CreateController(true);
                return controller.IsKeyExpired();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        /// <summary>
        /// Same wrapper construction as IsKeyExpired, returning the trial flag.
        /// </summary>
        [WebMethod]
        public bool IsInTrial()
        {
            try
            {
                PulseWebLicensingWrapper controller = PulseWebLicensingWrapper.CreateController(true);
                return controller.IsInTrial();
            }
            catch (Exception ex)
            {
                throw CreateSoapException(ex);
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Every web method gets its own new controller, so no controller state is shared between
        /// calls or between requests.
        /// </summary>
        private LiveHelpServerController CreateController()
        {
            return new LiveHelpServerController();
        }

        /// <summary>
        /// Turns an exception into a server fault whose message is the outermost exception's
        /// message. The detail element holds the whole inner-exception chain, built by
        /// AddXmlForException.
        /// </summary>
        private SoapException CreateSoapException(Exception ex)
        {
            XmlDocument doc = new XmlDocument();
            // The root must be named Detail because the SOAP fault puts this node in its detail
            // section. Exception nodes are added under it.
            doc.InnerXml = "<Detail />";
            XmlNode root = doc.DocumentElement;

            AddXmlForException(root, ex);

            // ServerFaultCode marks the error as caused by the server, not by the client's
            // request. The null actor leaves that part of the fault empty.
            return new SoapException(ex.Message, SoapException.ServerFaultCode, null, root);
        }

        /// <summary>
        /// Adds one Exception element for ex and then recurses into InnerException, nesting each
        /// inner exception inside its outer one. The recursion stops at the first null.
        /// </summary>
        private void AddXmlForException(XmlNode root, Exception ex)
        {
            if (ex == null)
                return;

            // For example, a wrapper exception around a LiveHelpServerException gives Detail >
            // Exception(Message) > Exception(Message, ErrorCode).
            XmlNode node = root.AddChild("Exception");
            node.SetAttributeString("Message", ex.Message);
            // Only LiveHelpServerException carries an ErrorCode attribute, holding the integer
            // value of its Code; other exception types get just their message.
            if (ex is LiveHelpServerException)
            {
                LiveHelpServerException liveHelpEx = ex as LiveHelpServerException;
                node.SetAttribute("ErrorCode", (int)liveHelpEx.Code);
            }
            // Recursing on the new node instead of root is what makes inner exceptions nest
            // instead of appearing as siblings.
            AddXmlForException(node, ex.InnerException);
        }

        #endregion
    }
}
