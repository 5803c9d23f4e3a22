/*
 * Names the chart filters and gives the label each one shows in the interface.
 */
namespace B3.FeedbackExplorerMdiEditorApi
{
    public class MiscSetChartDataFilterCommand
    {
        public enum ChartDataFilterType
        {
            AllRecords,
            Top10,
            Top25,
            Top50,
            Date
        }

        public static string GetUIForFilterType(ChartDataFilterType filter)
        {
            switch (filter)
            {
                case ChartDataFilterType.Top10:
                    return "Top 10";
                case ChartDataFilterType.Top25:
                    return "Top 25";
                case ChartDataFilterType.Top50:
                    return "Top 50";
                case ChartDataFilterType.Date:
                    return "Date";
                // AllRecords lands here, as does any value outside the enum, so a cast such as
                // (ChartDataFilterType)9 still shows "All Records".
                default:
                    return "All Records";
            }
        }
    }
}
