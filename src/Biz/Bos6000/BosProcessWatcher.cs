/*
 * Polls once a second for any process named BOS6000 and raises ProcessStatusChanged only when its
 * presence changes. Start records the current state as the baseline, so no event fires for the
 * state that already holds at start.
 */
namespace Biz.Bos6000
{
    /// <summary>
    /// BOS6000进程监听，定时检查进程是否存在，状态变化时通知
    /// </summary>
    public class BosProcessWatcher
    {
        public const string ProcessName = "BOS6000";
        private const int CheckInterval = 1000;
        private readonly object _lock = new object();
        private Timer? _timer;
        private bool _lastState;
        public static BosProcessWatcher Instance { get; } = new BosProcessWatcher();
        public event Action<bool>? ProcessStatusChanged;

        public bool IsRunning => System.Diagnostics.Process.GetProcessesByName(ProcessName).Length > 0;

        public void Start()
        {
            lock (_lock)
            {
                // A second Start keeps the existing timer and its baseline.
                if (_timer != null) return;
                _lastState = IsRunning;
                // The first check comes one interval after Start. Stop disposes the timer, so a
                // later Start begins again with a fresh baseline.
                _timer = new Timer(_ => Check(), null, CheckInterval, CheckInterval);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void Check()
        {
            var isRunning = IsRunning;
            // Example: running, running, stopped raises one event, with false.
            if (isRunning == _lastState) return;
            _lastState = isRunning;
            ProcessStatusChanged?.Invoke(isRunning);
        }
    }
}
