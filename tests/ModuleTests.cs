/*
 * These tests drive Bos6000Module through its settings file, the SystemReadinessStateMachine
 * singleton and the BosProcessWatcher singleton. Each test writes the settings it needs through
 * TestEnv.SaveSettings before it calls InitializeAsync or OnStartupAsync, because the module reads
 * that file. Tests then change the file again or call Retry and check how the readiness conditions
 * follow.
 */
using Biz.Bos6000;
using Module.Bos6000;
using SolleRa.WpfModule.I18n;
using SolleRa.WpfModule.Module;

namespace Bos6000.Tests
{
    public class ModuleTests
    {
        private static SystemReadinessStateMachine Readiness => SystemReadinessStateMachine.Instance;

        [Fact]
        public async Task Initialize_CreatesMissingSettings_KeepsExisting_RegistersLang()
        {
            // Deleting the file forces the missing-settings path, so InitializeAsync must write
            // defaults, which include Interval 1000.
            File.Delete(Bos6000Module.BosModuleConfigFilePath);
            Assert.True(await new Bos6000Module().InitializeAsync());
            Assert.True(File.Exists(Bos6000Module.BosModuleConfigFilePath));
            Assert.Equal(1000, Bos6000Module.GetModuleSettings()!.Interval);

            // A second InitializeAsync must keep the saved Interval of 250 rather than reset it to
            // 1000.
            await TestEnv.SaveSettings(s => s.Interval = 250);
            await new Bos6000Module().InitializeAsync();
            Assert.Equal(250, Bos6000Module.GetModuleSettings()!.Interval);
            Assert.Equal("启动和登录BOS6000", LocalizationProvider.Default["OpenAndLoginBOS6000"]);
        }

        [Fact]
        public async Task Startup_DbConditionFollowsConnectionTest_RetryRechecks()
        {
            // With this host the connection test fails, so the DB condition starts out false.
            await TestEnv.SaveSettings(s => s.DbConfig.Host = "localhost:1");
            await new Bos6000Module().OnStartupAsync();
            Assert.False(Readiness.Conditions[Bos6000Module.ReadyCondition_DB]);

            // Saving with no edit restores the reachable BosDb; the assertion after Retry expects
            // the recheck to be done when Retry returns.
            await TestEnv.SaveSettings();
            Readiness.Retry();
            Assert.True(Readiness.Conditions[Bos6000Module.ReadyCondition_DB]);
        }

        [Fact]
        public async Task Startup_SoftwareConditionFollowsBos6000_RemovedWhenWatcherSwitchedOff()
        {
            // The process is started before startup so the watcher sees it running on its first
            // check.
            var bos6000 = TestEnv.StartBos6000();
            try
            {
                await TestEnv.SaveSettings(s => s.EnableBosProcessWatcher = true);
                await new Bos6000Module().OnStartupAsync();
                Assert.True(Readiness.Conditions[Bos6000Module.ReadyCondition_SOFTWARE]);

                // The baseline settings switch the watcher off, and the condition key must
                // disappear entirely, not just turn false.
                await TestEnv.SaveSettings();
                Assert.False(Readiness.Conditions.ContainsKey(Bos6000Module.ReadyCondition_SOFTWARE));
            }
            finally
            {
                TestEnv.Stop(bos6000);
            }
        }

        [Fact]
        public async Task Watcher_ReportsBos6000Starting()
        {
            // Continuations run asynchronously so the watcher's event thread does not resume the
            // awaiting test inline.
            var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            BosProcessWatcher.Instance.ProcessStatusChanged += isRunning =>
            {
                if (isRunning) started.TrySetResult();
            };
            // Stop before Start resets a watcher left running by an earlier test, so the handler
            // sees a fresh transition to running.
            BosProcessWatcher.Instance.Stop();
            BosProcessWatcher.Instance.Start();
            var bos6000 = TestEnv.StartBos6000();
            try
            {
                // Fails with a TimeoutException if no running report arrives within ten seconds.
                await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
            }
            finally
            {
                BosProcessWatcher.Instance.Stop();
                TestEnv.Stop(bos6000);
            }
        }
    }
}
