/*
 * Produces usage reports for a help system as raw XML, a comma- or tab-separated download, or a
 * PNG chart. GetData maps a report name to one statistics query on the shared server controller.
 * GetChartData turns the returned XML elements into typed DataTable rows, then sorts and trims
 * them. Text and Chart render those rows, using GetDisplayName for headers and titles, while
 * GetColumnType decides which columns sort and plot as numbers. An unknown report name yields no
 * data: Data returns an empty response, Text an empty file and Chart a chart with no points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.UI;
using System.Web.UI.DataVisualization.Charting;
using System.Xml;
using System.IO;
using System.Data;
using System.Text;
using System.Drawing;

using B3.FeedbackExplorerMdiEditorApi;
using B3.LiveHelpKeyKit;
using B3.LiveHelpServerKit;
using B3.CoreKit;
using B3.XmlKit;


namespace Web.Pulse.Controllers
{
    [Authorize(Roles = "Administrators")]
    public class ReportController : Controller
    {
        /// <summary>
        /// A non-empty id picks the shared "Report" view; without one the default Index view is
        /// shown.
        /// </summary>
        public ActionResult Index(string id)
        {
            if (!String.IsNullOrEmpty(id))
            {
                return View("Report");
            }
            else
            {
                return View();
            }
        }

        public ActionResult Embed(string id)
        {
            return View();
        }

        public ActionResult Data(string id, string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            var xDocuement = GetData(id, liveHelpKey, fromDateTime, toDateTime);
            if (xDocuement == null)
            {
                // A null ActionResult makes MVC send an empty response.
                return null;
            }

            return Content(xDocuement.OuterXml, "text/xml");
        }

        /// <summary>
        /// Writes one line per row, preceded by a header of column display names; with no rows the
        /// file is empty, header included.
        /// </summary>
        public ActionResult Text(string id, string liveHelpKey, string delim, DateTime? startDateTime, DateTime? endDateTime, string sortCol, bool sortAsc = true, MiscSetChartDataFilterCommand.ChartDataFilterType numRecords = MiscSetChartDataFilterCommand.ChartDataFilterType.AllRecords)
        {
            StringBuilder strBuffer = new StringBuilder();
            char delimeter = ',';
            string responseType = "csv";
            string extentionType = "csv";
            
            // Only the exact value "tab" switches format; anything else, null included, gives
            // comma-separated output. Example: id "browsers" with delim "tab" is served as
            // "browsers.txt" of type "text/text".
            if (delim == "tab")
            {
                delimeter = '\t';
                responseType = "text";
                extentionType = "txt";
            }

            bool headerWritten = false;
            foreach (DataRow row in this.GetChartData(id, liveHelpKey, numRecords, startDateTime, endDateTime, sortCol, sortAsc))
            {
                StringList stringList = new StringList(delimeter);
                // Column names come from the first row's table, so the header is written once,
                // just before that row's values.
                if (!headerWritten)
                {
                    foreach (DataColumn column in row.Table.Columns)
                    {
                        stringList.Add(GetDisplayName(column.ColumnName));
                    }
                    strBuffer.AppendLine(stringList.ToString());
                    // A fresh list keeps the header names out of the first row's line.
                    stringList = new StringList(delimeter);
                    headerWritten = true;
                }
                foreach (object field in row.ItemArray)
                {
                    // Attributes an element lacks are stored as DBNull, whose ToString is empty,
                    // so they appear as empty fields.
                    stringList.Add((field != null) ? field.ToString() : string.Empty);
                }
                strBuffer.AppendLine(stringList.ToString());
            }

            // The text is encoded as UTF-8 bytes without a byte order mark and named after the
            // report id.
            return File(Encoding.UTF8.GetBytes(strBuffer.ToString()), "text/" + responseType, string.Format("{0}.{1}", id, extentionType));
        }

        /// <summary>
        /// Draws the rows as a single series, chartCol values against legendCol labels, in
        /// chartStyle (pie by default) at the requested pixel size, 600 by 400 unless given.
        /// </summary>
        public ActionResult Chart(string id, string liveHelpKey, DateTime? startDateTime, DateTime? endDateTime, string chartCol, string legendCol, string sortCol, bool sortAsc = true, int width = 600, int height = 400, SeriesChartType chartStyle = SeriesChartType.Pie, MiscSetChartDataFilterCommand.ChartDataFilterType numRecords = MiscSetChartDataFilterCommand.ChartDataFilterType.AllRecords)
        {
            var chart = new Chart {
                BackColor = Color.FromArgb(230, 245, 255),
                BackSecondaryColor = Color.White,
                BackGradientStyle = GradientStyle.TopBottom,
                Width = width,
                Height = height
            };

            // The plot area is fully transparent, so the chart's blue-to-white gradient shows
            // through it.
            var chartArea = new ChartArea {
                Name = "chart",
                BackColor = Color.FromArgb(0, 0, 0, 0)
            };

            var foregroundColor = Color.FromArgb(119, 119, 119);
            var borderColor = Color.FromArgb(200, 230, 250);
            var fontName = "Segoe UI";

            // Axis titles use display names, e.g. legendCol "BrowserID" is titled "Browser Name".
            chartArea.AxisX.Title = GetDisplayName(legendCol);
            chartArea.AxisX.TitleFont = new Font(fontName, 12, FontStyle.Bold);
            chartArea.AxisX.TitleForeColor = foregroundColor;
            chartArea.AxisX.LabelStyle.ForeColor = foregroundColor;
            chartArea.AxisX.LineColor = borderColor;
            chartArea.AxisX.MajorGrid.LineColor = borderColor;
            chartArea.AxisX.MajorTickMark.LineColor = borderColor;

            chartArea.AxisY.Title = GetDisplayName(chartCol);
            chartArea.AxisY.TitleFont = new Font(fontName, 12, FontStyle.Bold);
            chartArea.AxisY.TitleForeColor = foregroundColor;
            chartArea.AxisY.LabelStyle.ForeColor = foregroundColor;
            chartArea.AxisY.LineColor = borderColor;
            chartArea.AxisY.MajorGrid.LineColor = borderColor;
            chartArea.AxisY.MajorTickMark.LineColor = borderColor;

            chart.ChartAreas.Add(chartArea);
            // The title reflects the row filter, e.g. Top25 on "browsers" gives the filter's UI
            // text, a space, and "Browser Statistics".
            chart.Titles.Add(this.GetChartTitle(numRecords, id));
            chart.Titles[0].Font = new Font(fontName, 14, FontStyle.Bold);
            chart.Titles[0].TextStyle = TextStyle.Shadow;
            chart.Titles[0].ForeColor = foregroundColor;
            chart.Titles[0].ShadowOffset = 1;
            chart.Titles[0].ShadowColor = Color.FromArgb(221, 221, 221);

            var dataSeries = new Series {
                ChartType = chartStyle
            };

            foreach (DataRow row in GetChartData(id, liveHelpKey, numRecords, startDateTime, endDateTime, sortCol, sortAsc)) {
                // Each row becomes one point, its legendCol value on X and its chartCol value on
                // Y, so both columns must occur in the report's XML.
                dataSeries.Points.AddXY(row[legendCol], row[chartCol]);
            }

            chart.Series.Add(dataSeries);

            // The three Font objects created above are disposed explicitly, only after SaveImage,
            // because drawing needs them until the image is rendered.
            using (var ms = new MemoryStream()) {
                chart.SaveImage(ms, ChartImageFormat.Png);
                chartArea.AxisX.TitleFont.Dispose();
                chartArea.AxisY.TitleFont.Dispose();
                chart.Titles[0].Font.Dispose();
                chart.Dispose();
                return File(ms.ToArray(), "image/png");
            }
        }

        /// <summary>
        /// Builds a DataTable from the child elements of the document's first node: each element
        /// becomes a row and each attribute a cell. A column is added the first time any element
        /// uses an attribute name, typed by GetColumnType, and earlier rows keep DBNull in it. The
        /// rows are then optionally sorted and cut to the Top filter's count.
        /// </summary>
        private IEnumerable GetChartData(string name, string liveHelpKey, MiscSetChartDataFilterCommand.ChartDataFilterType numRecords, DateTime? fromDateTime, DateTime? toDateTime, string sortCol, bool sortAsc)
        {
            DataTable dataTable = new DataTable();
            XmlDocument xmlDocument = GetData(name, liveHelpKey, fromDateTime, toDateTime);
            // An unknown report name gives an empty row collection rather than null, so callers
            // simply loop zero times.
            if (xmlDocument == null)
                return dataTable.Rows;
            XmlNode rootNode = xmlDocument.ChildNodes[0];
            if (rootNode.ChildNodes.Count > 0)
            {
                foreach (XmlNode dataNode in rootNode.ChildNodes)
                {
                    foreach (XmlAttribute attribute in dataNode.Attributes)
                    {
                        if (!dataTable.Columns.Contains(attribute.Name))
                        {
                            dataTable.Columns.Add(attribute.Name, this.GetColumnType(attribute.Name));
                        }
                    }
                    DataRow row = dataTable.NewRow();
                    foreach (XmlAttribute attribute in dataNode.Attributes)
                    {
                        // The attribute text is converted to the column's type on assignment, so
                        // count columns hold integers.
                        row[attribute.Name] = attribute.Value;
                    }
                    dataTable.Rows.Add(row);
                }
            }

            IEnumerable rowData = dataTable.Rows;
            // Builds a sort expression such as "ViewCount DESC" when sortAsc is false; numeric
            // columns sort by value, string columns as text. The row count check skips sorting an
            // empty table.
            if (sortCol != null && dataTable.Rows.Count > 0)
                rowData = dataTable.Select(null, sortCol + (sortAsc ?  String.Empty : " DESC"));

            // Zero means no limit, so AllRecords, Date and any other filter keep every row.
            // Example: Top25 over 40 sorted rows returns the first 25.
            int rowLimit = 0;
            if (numRecords == MiscSetChartDataFilterCommand.ChartDataFilterType.Top10)
            {
                rowLimit = 10;
            }
            else if (numRecords == MiscSetChartDataFilterCommand.ChartDataFilterType.Top25)
            {
                rowLimit = 25;
            }
            else if (numRecords == MiscSetChartDataFilterCommand.ChartDataFilterType.Top50)
            {
                rowLimit = 50;
            }

            if (rowLimit > 0)
                rowData = rowData.Cast<DataRow>().Take(rowLimit);

            return rowData;
        }

        /// <summary>
        /// Matches the report name case-insensitively, by lowercasing it, to one statistics query
        /// on the shared controller, passing the key and optional date range; unmatched names
        /// return null.
        /// </summary>
        private XmlDocument GetData(string name, string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            string nameLower = name.ToLower();
            if (nameLower == "browsers")
            {
                return LiveHelpServerController.Current.GetBrowserStatistics(liveHelpKey, fromDateTime, toDateTime);
            }
            else if (nameLower == "cshcalls")
            {
                return LiveHelpServerController.Current.GetCshCalls(liveHelpKey, fromDateTime, toDateTime);
            }
            else if (nameLower == "operatingsystems")
            {
                return LiveHelpServerController.Current.GetOSStatistics(liveHelpKey, fromDateTime, toDateTime);
            }
            else if (nameLower == "searchphrases")
            {
                // Both search-phrase reports call GetSearchQueries and differ only in the second
                // argument, -1 here and 0 for the no-results report.
                return LiveHelpServerController.Current.GetSearchQueries(liveHelpKey, -1, fromDateTime, toDateTime);
            }
            else if (nameLower == "searchphrasesnoresults")
            {
                return LiveHelpServerController.Current.GetSearchQueries(liveHelpKey, 0, fromDateTime, toDateTime);
            }
            else if (nameLower == "topics")
            {
                return LiveHelpServerController.Current.GetTopics(liveHelpKey, fromDateTime, toDateTime);
            }

            return null;
        }

        /// <summary>
        /// Prefixes the filter to the report's display name: Top10, Top25 and Top50 use the
        /// filter's UI text plus a space, Date uses the "Top {0} " format with customFilter, and
        /// any other filter adds nothing.
        /// </summary>
        private string GetChartTitle(MiscSetChartDataFilterCommand.ChartDataFilterType filter, string chartName, string customFilter = "")
        {
            string chartTitle = string.Empty;

            if (filter == MiscSetChartDataFilterCommand.ChartDataFilterType.Top10 ||
                filter == MiscSetChartDataFilterCommand.ChartDataFilterType.Top25 ||
                filter == MiscSetChartDataFilterCommand.ChartDataFilterType.Top50)
            {
                chartTitle = MiscSetChartDataFilterCommand.GetUIForFilterType(filter) + " ";
            }
            else if (filter == MiscSetChartDataFilterCommand.ChartDataFilterType.Date)
            {
                chartTitle = string.Format("Top {0} ", customFilter);
            }

            chartTitle += GetDisplayName(chartName);

            return chartTitle;
        }

        /// <summary>
        /// Fixed titles for a few column and report names, matched case-insensitively; any other
        /// name, e.g. "ViewCount", goes through ToSplitCasing and Capitalize.
        /// </summary>
        private string GetDisplayName(string name)
        {
            if (name.EqualsIgnoreCase("BrowserID"))
            {
                return "Browser Name";
            }
            else if (name.EqualsIgnoreCase("Rating"))
            {
                return "Average Rating";
            }
            else if (name.EqualsIgnoreCase("FeedbackCount"))
            {
                return "Rating Count";
            }
            else if (name.EqualsIgnoreCase("Browsers"))
            {
                return "Browser Statistics";
            }
            else if (name.EqualsIgnoreCase("OperatingSystems"))
            {
                return "Operating System Statistics";
            }
            else if (name.EqualsIgnoreCase("CSHCalls"))
            {
                return "Context-Sensitive Help Calls";
            }
            else if (name.EqualsIgnoreCase("SearchPhrasesNoResults"))
            {
                return "Search Phrases with No Results";
            }

            return name.ToSplitCasing().Capitalize();
        }

        /// <summary>
        /// Count and rating columns are integers and ViewPercentage is a double, so they sort and
        /// plot as numbers; matching is case-sensitive, and every other attribute stays a string.
        /// </summary>
        private Type GetColumnType(string name)
        {
            if (name == "ViewCount" ||
                name == "CommentCount" ||
                name == "Rating" ||
                name == "FeedbackCount" ||
                name == "SearchCount" ||
                name == "ResultCount" ||
                name == "CshCallCount")
            {
                return typeof(int);
            }
            else if (name == "ViewPercentage")
            {
                return typeof(double);
            }

            return typeof(string);
        }
    }
}
