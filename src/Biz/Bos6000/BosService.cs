/*
 * Collects one weld cycle's rows for one timer from the BOS6000 database. Start records the
 * timer's highest existing Id, then a timer polls for rows above it in Id order. Each row is
 * tagged with Vin, appended to the cycle list and raised through OnDataReceived. Stop polls once
 * more and bulk-inserts the cycle's rows into the host database. The poll callback, Start and Stop
 * share _records, _lastId and _timer under _lock. Poll opens the connection that Start creates;
 * without a Start, Poll logs an error and Stop saves nothing.
 */
using LinqToDB;
using LinqToDB.Data;
using Module.Bos6000;
using NLog;

namespace Biz.Bos6000
{
    /// <summary>
    /// BOS数据服务：轮询BOS6000数据库中本定时器的新焊接记录，映射为BosRecord后通知，停止时保存本周期记录
    /// </summary>
    public class BosService
    {
        private readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly SolleRa.Sugar.Sugar _db;
        /// <summary>
        /// BOS6000数据库，每个周期开始时按bos.conf的DbConfig创建
        /// </summary>
        private SolleRa.Sugar.Sugar? _bosDb;
        /// <summary>
        /// 创建时的同步上下文，记录事件在此上下文中触发，以便订阅者更新绑定的集合
        /// </summary>
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;
        private readonly object _lock = new object();
        /// <summary>
        /// Start assigns a new list instead of clearing this one, so a list already handed to
        /// subscribers or being saved is left unchanged by the next cycle.
        /// </summary>
        private List<BosRecord> _records = new List<BosRecord>();
        private Timer? _timer;
        /// <summary>
        /// This is the highest BOS6000 Id already handled for TimerName; rows at or below it are
        /// not raised again.
        /// </summary>
        private int _lastId;

        public BosService(SolleRa.Sugar.Sugar db, string timerName)
        {
            _db = db;
            TimerName = timerName;
        }

        public string TimerName { get; set; }
        public string Vin { get; set; } = string.Empty;
        /// <summary>
        /// 轮询间隔，单位毫秒
        /// </summary>
        public int Interval { get; set; } = 1000;
        public event Action<BosRecord, List<BosRecord>>? OnDataReceived;

        /// <summary>
        /// 开始新周期：记下本定时器最新一行，之后按Interval轮询更新的行
        /// </summary>
        public void Start(int dueTime)
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _records = new List<BosRecord>();
                _bosDb = new SolleRa.Sugar.Sugar(Bos6000Module.GetModuleSettings()!.DbConfig);
                using var bos = _bosDb.Open();
                // Example: if this timer's rows have Ids 5 and 8, _lastId becomes 8 and the cycle
                // starts at 9. With no rows for the timer, MAX gives null and _lastId is 0.
                _lastId = bos.GetTable<BosOriginRecord>().Where(r => r.TimerName == TimerName).Max(r => (int?)r.Id) ?? 0;
                _timer = new Timer(_ =>
                {
                    lock (_lock)
                    {
                        // A tick that runs after Stop has cleared _timer sees null and skips the
                        // poll.
                        if (_timer != null) Poll();
                    }
                }, null, dueTime, Interval);
            }
        }

        /// <summary>
        /// 停止轮询，读取最后的行并保存本周期记录
        /// </summary>
        public async Task Stop()
        {
            List<BosRecord> records;
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
                // The final poll picks up rows written since the last tick, so they join the cycle
                // before it is saved.
                Poll();
                records = _records;
            }
            // The insert runs outside the lock, and an insert that fails throws to the caller of
            // Stop.
            using var db = _db.Open();
            await db.BulkCopyAsync(records);
        }

        private void Poll()
        {
            try
            {
                using var bos = _bosDb!.Open();
                var rows = bos.GetTable<BosOriginRecord>()
                    .Where(r => r.TimerName == TimerName && r.Id > _lastId)
                    .OrderBy(r => r.Id)
                    .ToList();
                foreach (var row in rows)
                {
                    var record = Bos6000Module.GetMapper().Map<BosRecord>(row);
                    record.Vin = Vin;
                    _records.Add(record);
                    // _lastId advances row by row, so if a mapping fails partway, the rows before
                    // it stay added and the next poll starts again at the failed row.
                    _lastId = row.Id;
                    // Each event gets the shared cycle list. Rows are added to it later, so a
                    // posted handler may see more rows than existed when it was queued.
                    var cycleRecords = _records;
                    // If a context was captured at creation, handlers run there later. Otherwise
                    // they run on the timer thread while _lock is held.
                    if (_context != null)
                    {
                        _context.Post(_ => OnDataReceived?.Invoke(record, cycleRecords), null);
                    }
                    else
                    {
                        OnDataReceived?.Invoke(record, cycleRecords);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the next tick retries from _lastId.
                _logger.Error(ex, $"{TimerName}读取BOS数据失败");
            }
        }
    }
}
