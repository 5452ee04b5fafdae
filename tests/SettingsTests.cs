/*
 * These tests check BosModuleSettings and BosSettingsViewModel together. One test loads settings
 * into the view model, converts them back, saves them and reloads them from disk. Others cover how
 * mapping rows become the PointNumMapping dictionary, which edits raise SettingsChanged, and which
 * fields Validate requires.
 */
using Module.Bos6000;
using SolleRa.Config;

namespace Bos6000.Tests
{
    public class SettingsTests
    {
        [Fact]
        public async Task LoadThenSave_KeepsEveryValueAndMapping()
        {
            // Every field is set explicitly, including two mapping entries, so a value lost on the
            // round trip shows up in the comparison.
            var settings = new BosModuleSettings
            {
                Interval = 250,
                EnableBosProcessWatcher = false,
                EnableBosProcessAlarm = true,
                BosErrorNodeKey = "Err",
                BosReadyNodeKey = "Ready",
                EnablePointNumCheck = true,
                AlarmNodeKey = "Alarm",
                TriggerTimer = "R1_Timer",
                TotalPointNum = 35,
                TargetPlcKey = "PLC1",
                PointNumMapping = { ["R1_Timer"] = 15, ["R2_Timer"] = 20 }
            };
            var vm = new BosSettingsViewModel();
            vm.LoadSettings(settings);
            // The comparison uses the reloaded file, so both ToSettings and the config serializer
            // must keep every member.
            await ConfigManager.Instance.SaveConfigAsync(Bos6000Module.BosModuleConfigFilePath, vm.ToSettings(), true);

            Assert.Equivalent(settings, ConfigManager.Instance.LoadConfig<BosModuleSettings>(Bos6000Module.BosModuleConfigFilePath, false));
        }

        [Fact]
        public void ToSettings_DropsBlankNames_KeepsFirstOfRepeatedName()
        {
            var vm = new BosSettingsViewModel();
            // A new view model already holds two rows, as the next test shows, so they are cleared
            // before the rows under test are added.
            vm.PointMappings.Clear();
            vm.PointMappings.Add(new TimerMappingItem { TimerName = "R1_Timer", PointCount = 15 });
            vm.PointMappings.Add(new TimerMappingItem { TimerName = "R1_Timer", PointCount = 20 });
            vm.PointMappings.Add(new TimerMappingItem { TimerName = " ", PointCount = 5 });

            // The second R1_Timer row with 20 is dropped because the first one wins, and the
            // whitespace-only name is dropped too.
            Assert.Equal(new Dictionary<string, int> { ["R1_Timer"] = 15 }, vm.ToSettings().PointNumMapping);
        }

        [Fact]
        public void PropertyAndRowChangesRaiseSettingsChanged_CommandsAddAndRemoveRows()
        {
            var vm = new BosSettingsViewModel();
            var changes = 0;
            vm.SettingsChanged += (_, _) => changes++;
            vm.Interval = 500;
            Assert.Equal(1, changes);

            vm.AddMappingCommand.Execute(null);
            vm.PointMappings[^1].PointCount = 8;
            vm.RemoveMappingCommand.Execute(vm.PointMappings[0]);
            // Four events: one for Interval, one for the added row, one for its PointCount edit
            // and one for the removal.
            Assert.Equal(4, changes);
            // The added row is named New_Timer, and removing the first row leaves the second
            // default row, R2_Timer.
            Assert.Equal(["R2_Timer", "New_Timer"], vm.PointMappings.Select(m => m.TimerName));
        }

        [Fact]
        public void Validate_AlarmNeedsTargetPlcAndBothFeedbackKeys()
        {
            // Defaults give two errors, and the next line clears them by filling the PLC key and
            // both feedback keys. Since switching the alarm off alone also passes, the alarm is on
            // by default and these checks hinge on it.
            Assert.Equal(2, new BosModuleSettings().Validate().Errors.Count);
            Assert.True(new BosModuleSettings { TargetPlcKey = "PLC1", BosErrorNodeKey = "Err", BosReadyNodeKey = "Ready" }.Validate().IsValid);
            Assert.True(new BosModuleSettings { EnableBosProcessAlarm = false }.Validate().IsValid);
        }
    }
}
