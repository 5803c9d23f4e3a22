/*
 * Drives the Pulse site's MVC controllers directly: report text, data and charts, synonyms,
 * community names and the role provider. NewHelpSystemWithViews gives topic i exactly i views, so
 * view counts order the topics predictably, and names topic 1 with a comma and quotes to exercise
 * CSV quoting. Lines decodes a file result as UTF-8 and splits it into non-empty lines.
 * PostWithoutFormToken shows that the posting actions refuse a request lacking the anti-forgery
 * token even from an administrator.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.UI.DataVisualization.Charting;
using B3.FeedbackExplorerMdiEditorApi;
using B3.LiveHelpServerKit;
using Npgsql;
using Web.Pulse;
using Web.Pulse.Controllers;
using Xunit;

namespace Feedback.Tests
{
    public class PulseSiteTests
    {
        private static string NewHelpSystemWithViews(int topics)
        {
            var service = TestSite.Service();
            string key = TestSite.NewHelpSystem(service);
            for (int i = 1; i <= topics; i++)
            {
                for (int view = 0; view < i; view++)
                {
                    // With topics=12, topic12.htm gets 12 views and the quoted topic 1 gets one;
                    // topics=0 logs nothing.
                    service.LogTopic(TestSite.Tid(key, i == 1 ? "one, \"first\".htm" : "topic" + i + ".htm"), 1);
                }
            }
            return key;
        }

        private static string[] Lines(ActionResult result)
        {
            // Splitting on both CR and LF with empty entries removed turns each CRLF line into one
            // entry.
            return Encoding.UTF8.GetString(((FileContentResult)result).FileContents).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Runs the action as the site does for an administrator's post that lacks the form's anti-forgery token.
        /// </summary>
        private static HttpException PostWithoutFormToken(Controller controller, string action)
        {
            // Called for the POST request it sets up; the returned client is not needed.
            TestSite.Service(verb: "POST");
            HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(Guid.NewGuid().ToString()), new[] { "Administrators" });
            controller.ControllerContext = new ControllerContext(new HttpContextWrapper(HttpContext.Current), new RouteData(), controller);
            // Invoking through the ActionInvoker runs the action's filters, so the token check
            // fails before the action body.
            return Assert.ThrowsAny<HttpException>(() => controller.ActionInvoker.InvokeAction(controller.ControllerContext, action));
        }

        [Fact]
        public void ReportTextIsSortedCutAndQuoted()
        {
            string key = NewHelpSystemWithViews(12);
            var report = new ReportController();
            string[] top = Lines(report.Text("topics", key, null, null, null, "ViewCount", false, MiscSetChartDataFilterCommand.ChartDataFilterType.Top10));
            Assert.Equal("Topic Path,View Count,View Percentage,Comment Count,Average Rating,Rating Count", top[0]);
            // Top10 keeps the header plus ten of the 12 rows, 11 lines, led by the 12-view topic.
            Assert.Equal(11, top.Length);
            Assert.StartsWith("topic12.htm,12,", top[1]);
            string[] all = Lines(report.Text("topics", key, null, null, null, "ViewCount", true));
            // With the other sort flag the one-view topic comes first, its field quoted and its
            // quotes doubled.
            Assert.StartsWith("\"one, \"\"first\"\".htm\",1,", all[1]);
            // The tab format names the file topics.txt and separates fields with tabs.
            var tab = (FileContentResult)report.Text("topics", key, "tab", null, null, null);
            Assert.Equal("topics.txt", tab.FileDownloadName);
            Assert.StartsWith("Topic Path\tView Count\t", Encoding.UTF8.GetString(tab.FileContents));
            Assert.Contains("<Topic TopicPath=\"topic12.htm\" ViewCount=\"12\"", ((ContentResult)report.Data("topics", key, null, null)).Content);
        }

        [Fact]
        public void ChartIsAPngOfTheAskedSize()
        {
            string key = NewHelpSystemWithViews(3);
            var chart = (FileContentResult)new ReportController().Chart("browsers", key, null, null, "ViewCount", "BrowserID", null, true, 300, 200, SeriesChartType.Bar);
            Assert.Equal("image/png", chart.ContentType);
            using (var image = new Bitmap(new MemoryStream(chart.FileContents)))
            {
                // The PNG is exactly the 300 by 200 pixels asked for.
                Assert.Equal(new Size(300, 200), image.Size);
            }
        }

        [Fact]
        public void SynonymsAreUpdatedReadAndExported()
        {
            string key = NewHelpSystemWithViews(0);
            var synonyms = new SynonymController();
            synonyms.Update(key, "<Synonyms><Group><Word>car</Word><Word>auto</Word></Group></Synonyms>");
            Assert.Equal("<Synonyms><Group><Word>car</Word><Word>auto</Word></Group></Synonyms>", ((ContentResult)synonyms.Data(null, key)).Content);
            var export = (FileContentResult)synonyms.Text(key);
            // The export carries the stored XML under a fixed file name.
            Assert.Equal("TorbeTraSynonyms.mcsyns", export.FileDownloadName);
            Assert.Contains("<Word>auto</Word>", Encoding.UTF8.GetString(export.FileContents));
            Assert.Equal("HttpAntiForgeryException", PostWithoutFormToken(synonyms, "Update").GetType().Name);
        }

        [Fact]
        public void CommunitiesAreListedAndRenamed()
        {
            string key = NewHelpSystemWithViews(0);
            var home = new HomeController();
            home.UpdateCommunities(new List<FeedbackHelpSystem> { new FeedbackHelpSystem { LiveHelpKey = key, HelpSystemName = "Renamed " + key } });
            // Communities returns anonymous objects, whose ToString gives the Id and Name text
            // matched here.
            Assert.Contains("{ Id = " + key + ", Name = Renamed " + key + " }", ((IEnumerable<object>)((JsonResult)home.Communities()).Data).Select(entry => entry.ToString()));
            Assert.Equal("HttpAntiForgeryException", PostWithoutFormToken(home, "UpdateCommunities").GetType().Name);
        }

        [Fact]
        public void OnlyAdministratorsHaveTheRole()
        {
            Guid admin = Guid.NewGuid();
            var configuration = new FeedbackServerWebSiteConfiguration(null, "/");
            // Adds the administrator row straight into the usergroups table of the Pulse database,
            // which the role provider then reports.
            using (var connection = new NpgsqlConnection("Host=" + configuration.SQLServer + ";Database=" + configuration.PulseDatabaseName + ";Username=" + configuration.SQLUsername + ";Password=" + configuration.SQLPassword))
            using (var command = new NpgsqlCommand("INSERT INTO usergroups (userguid, groupname) VALUES (@p0, 'Administrators')", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("p0", admin);
                command.ExecuteNonQuery();
            }
            var roles = new PulseRoleProvider();
            Assert.True(roles.IsUserInRole(admin.ToString(), "Administrators"));
            // A Guid with no row has no role.
            Assert.False(roles.IsUserInRole(Guid.NewGuid().ToString(), "Administrators"));
        }
    }
}
