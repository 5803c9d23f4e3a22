// Stand-in for System.Web.UI.DataVisualization.Charting, which Mono does not have: a plain
// renderer with only the members that ReportController.Chart uses. It draws the title and one
// mark a point (a slice for Pie, a bar for the other chart types) with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace System.Web.UI.DataVisualization.Charting
{
    public enum SeriesChartType { Pie, Bar, Column }

    public enum GradientStyle { TopBottom }

    public enum TextStyle { Shadow }

    public enum ChartImageFormat { Png }

    public class Grid
    {
        public Color LineColor { get; set; }
    }

    public class TickMark : Grid
    {
    }

    public class LabelStyle
    {
        public Color ForeColor { get; set; }
    }

    public class Axis
    {
        public Axis()
        {
            LabelStyle = new LabelStyle();
            MajorGrid = new Grid();
            MajorTickMark = new TickMark();
        }

        public string Title { get; set; }
        public Font TitleFont { get; set; }
        public Color TitleForeColor { get; set; }
        public LabelStyle LabelStyle { get; private set; }
        public Color LineColor { get; set; }
        public Grid MajorGrid { get; private set; }
        public TickMark MajorTickMark { get; private set; }
    }

    public class ChartArea
    {
        public ChartArea()
        {
            AxisX = new Axis();
            AxisY = new Axis();
        }

        public string Name { get; set; }
        public Color BackColor { get; set; }
        public Axis AxisX { get; private set; }
        public Axis AxisY { get; private set; }
    }

    public class Title
    {
        public string Text { get; set; }
        public Font Font { get; set; }
        public TextStyle TextStyle { get; set; }
        public Color ForeColor { get; set; }
        public int ShadowOffset { get; set; }
        public Color ShadowColor { get; set; }
    }

    public class TitleCollection : List<Title>
    {
        public Title Add(string text)
        {
            Title title = new Title { Text = text, Font = SystemFonts.DefaultFont, ForeColor = Color.Black };
            Add(title);
            return title;
        }
    }

    public class DataPoint
    {
        public object XValue { get; set; }
        public double YValue { get; set; }
    }

    public class DataPointCollection : List<DataPoint>
    {
        public void AddXY(object xValue, object yValue)
        {
            Add(new DataPoint { XValue = xValue, YValue = Convert.ToDouble(yValue) });
        }
    }

    public class Series
    {
        public Series()
        {
            Points = new DataPointCollection();
        }

        public SeriesChartType ChartType { get; set; }
        public DataPointCollection Points { get; private set; }
    }

    public class Chart : IDisposable
    {
        private static readonly Color[] sPalette = { Color.SteelBlue, Color.DarkOrange, Color.SeaGreen, Color.Firebrick, Color.MediumPurple, Color.Goldenrod };

        public Chart()
        {
            ChartAreas = new List<ChartArea>();
            Titles = new TitleCollection();
            Series = new List<Series>();
        }

        public Color BackColor { get; set; }
        public Color BackSecondaryColor { get; set; }
        public GradientStyle BackGradientStyle { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public List<ChartArea> ChartAreas { get; private set; }
        public TitleCollection Titles { get; private set; }
        public List<Series> Series { get; private set; }

        /// <summary>
        /// The renderer holds no drawing resources between calls: SaveImage releases its own.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The format argument is ignored and the image is always PNG. BackSecondaryColor,
        /// BackGradientStyle, the ChartAreas with their axes and grids, and title shadows are never
        /// drawn, whereas the library's Chart renders them.
        /// </summary>
        public void SaveImage(Stream stream, ChartImageFormat format)
        {
            using (Bitmap bitmap = new Bitmap(Width, Height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(BackColor);
                float top = 10;
                foreach (Title title in Titles)
                {
                    using (Brush brush = new SolidBrush(title.ForeColor))
                    {
                        graphics.DrawString(title.Text, title.Font, brush, 10, top);
                    }
                    top += title.Font.GetHeight(graphics) + 10;
                }
                RectangleF area = new RectangleF(20, top, Math.Max(Width - 40, 1), Math.Max(Height - top - 20, 1));
                foreach (Series series in Series)
                {
                    DrawSeries(graphics, series, area);
                }
                bitmap.Save(stream, ImageFormat.Png);
            }
        }

        private static void DrawSeries(Graphics graphics, Series series, RectangleF area)
        {
            double total = 0, maximum = 0;
            foreach (DataPoint point in series.Points)
            {
                total += Math.Abs(point.YValue);
                maximum = Math.Max(maximum, Math.Abs(point.YValue));
            }
            float angle = -90, left = area.Left;
            float width = area.Width / Math.Max(series.Points.Count, 1);
            for (int i = 0; i < series.Points.Count; i++)
            {
                double value = Math.Abs(series.Points[i].YValue);
                using (Brush brush = new SolidBrush(sPalette[i % sPalette.Length]))
                {
                    // Bar and Column both draw vertical bars here, whereas the library draws Bar
                    // horizontally. Absolute values are used, so negative points are drawn as
                    // positive, where the library draws them below the axis.
                    if (series.ChartType == SeriesChartType.Pie)
                    {
                        float sweep = total > 0 ? (float)(360 * value / total) : 0;
                        float size = Math.Min(area.Width, area.Height);
                        graphics.FillPie(brush, area.Left + (area.Width - size) / 2, area.Top, size, size, angle, sweep);
                        angle += sweep;
                    }
                    else
                    {
                        float height = maximum > 0 ? (float)(area.Height * value / maximum) : 0;
                        graphics.FillRectangle(brush, left + width * 0.1f, area.Bottom - height, width * 0.8f, height);
                        left += width;
                    }
                }
            }
        }
    }
}
