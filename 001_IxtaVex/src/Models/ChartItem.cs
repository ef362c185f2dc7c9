using OxyPlot;

namespace IxtaVex.Models;

/// <summary>
/// One chart on the chart page: its plot and whether it is shown.
/// </summary>
public class ChartItem
{
    public PlotModel? Model { get; set; }

    public bool IsVisible { get; set; }
}
