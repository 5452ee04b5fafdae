/*
 * These tests cover how BosBiz wires a PLC station into a MonitorBlockViewModel. They check that
 * Init marks the PLC ready, fills displays and plots, and forwards the part code read from the Vin
 * node. Each call uses its own PLC name, because readiness conditions and event topics are keyed
 * by that name and both live in shared singletons.
 */
using Module.Bos6000;
using SolleRa.Events;
using SolleRa.S7;
using SolleRa.S7.WatchModel;
using SolleRa.Sugar;
using SolleRa.WpfModule.Controls.ViewModels;
using SolleRa.WpfModule.Module;

namespace Bos6000.Tests
{
    public class StationTests
    {
        /// <summary>
        /// Each node's title is "PLC name.key", and that title is the EventCenter topic the part
        /// code is published on.
        /// </summary>
        private static S7PlcConfig PlcConfig(string name, params string[] keys) =>
            new() { Name = name, Nodes = keys.Select(k => new S7PlcNode { Key = k, Title = $"{name}.{k}" }).ToList() };

        /// <summary>
        /// Passing null for feedbackKey builds a station with no feedback node.
        /// </summary>
        private static MonitorBlockViewModel InitStation(S7PlcConfig plcConfig, bool minimizeLayout = false, string? feedbackKey = "VinFeedback")
        {
            var biz = new BosBiz(new Sugar(TestEnv.HostDb), "R1_Timer")
            {
                PlcConfig = plcConfig,
                VinNodeKey = "Vin",
                StartNodeKey = "Start",
                EndNodeKey = "End",
                VinFeedbackNodeKey = feedbackKey,
                MinimizeLayout = minimizeLayout
            };
            var vm = new MonitorBlockViewModel();
            // Init both connects the PLC, which sets a readiness condition under the PLC name, and
            // fills the view model.
            biz.Init(vm);
            return vm;
        }

        [Fact]
        public void Init_ConnectsPlc_AddsDisplaysAndPlots_OnePlotWhenMinimized()
        {
            var vm = InitStation(PlcConfig("PLC_Init", "Vin", "Start", "End", "VinFeedback"));
            Assert.True(SystemReadinessStateMachine.Instance.Conditions["PLC_Init"]);
            // Four nodes give five displays and three plots; a minimized layout keeps a single
            // plot.
            Assert.Equal(5, vm.Displays.Count);
            Assert.Equal(3, vm.Plots.Count);

            Assert.Single(InitStation(PlcConfig("PLC_Min", "Vin", "Start", "End", "VinFeedback"), true).Plots);
        }

        [Fact]
        public void PartCode_PublishedRawOnNodeTitle_AndFedBack_FeedbackKeyOptional()
        {
            var plcConfig = PlcConfig("PLC_Vin", "Vin", "Start", "End", "VinFeedback");
            string? published = null;
            EventCenter.Instance.Subscribe<string>("PLC_Vin.Vin", code => published = code);
            InitStation(plcConfig);

            // Trailing NUL characters and CRLF survive both in the published code and in the value
            // written back to VinFeedback, so nothing is trimmed.
            plcConfig.GetPlc().SetValue("Vin", "LFV123\0\0\r\n");
            Assert.Equal("LFV123\0\0\r\n", published);
            Assert.Equal("LFV123\0\0\r\n", plcConfig.GetPlc().GetValue("VinFeedback"));

            var noFeedback = PlcConfig("PLC_NoFeedback", "Vin", "Start", "End");
            EventCenter.Instance.Subscribe<string>("PLC_NoFeedback.Vin", code => published = code);
            // Without a feedback node the code is still published.
            InitStation(noFeedback, feedbackKey: null);
            noFeedback.GetPlc().SetValue("Vin", "LFV456");
            Assert.Equal("LFV456", published);
        }

        [Fact]
        public void MissingNode_LeavesNoWatch()
        {
            // With no End node, setting Vin neither publishes nor writes feedback. One missing
            // node therefore disables the whole watch, not just the End part.
            var plcConfig = PlcConfig("PLC_NoEnd", "Vin", "Start", "VinFeedback");
            string? published = null;
            EventCenter.Instance.Subscribe<string>("PLC_NoEnd.Vin", code => published = code);
            InitStation(plcConfig);

            plcConfig.GetPlc().SetValue("Vin", "LFV123");
            Assert.Null(published);
            Assert.Null(plcConfig.GetPlc().GetValue("VinFeedback"));
        }
    }
}
