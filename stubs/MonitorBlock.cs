/*
 * Stand-in for the host's monitoring block view models (SolleRa.WpfModule.Controls.ViewModels): a
 * station's title, part code and status, named value displays and plots whose series hold the
 * caller's collections.
 */
using System.Collections.ObjectModel;

namespace SolleRa.WpfModule.Controls.ViewModels
{
    public enum MonitorBlockStatus
    {
        Normal,
        Running
    }

    public class DisplayControlConfig
    {
        public string Label { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public string Value { get; set; } = "-";
    }

    public class DataSeries
    {
        public string Legend { get; set; } = string.Empty;
        public ObservableCollection<double> DataY { get; set; } = new ObservableCollection<double>();
    }

    public class PlotViewModel
    {
        public string Title { get; set; } = string.Empty;
        public ObservableCollection<DataSeries> DataSeries { get; set; } = new ObservableCollection<DataSeries>();
    }

    public class MonitorBlockViewModel
    {
        public string Title { get; set; } = string.Empty;
        public string Vin { get; set; } = "-";
        public MonitorBlockStatus Status { get; set; }
        public Dictionary<string, DisplayControlConfig> Displays { get; } = new Dictionary<string, DisplayControlConfig>();
        public List<PlotViewModel> Plots { get; } = new List<PlotViewModel>();

        public void AddDisplay(string id, DisplayControlConfig config) => Displays[id] = config;

        public void SetDisplay(string id, string value)
        {
            if (Displays.TryGetValue(id, out var display)) display.Value = value;
        }

        public void ResetAllDisplay()
        {
            foreach (var display in Displays.Values) display.Value = "-";
        }

        public void AddPlot(PlotViewModel plot) => Plots.Add(plot);

        public void ResetAllPlots()
        {
            foreach (var series in Plots.SelectMany(p => p.DataSeries)) series.DataY.Clear();
        }
    }
}
