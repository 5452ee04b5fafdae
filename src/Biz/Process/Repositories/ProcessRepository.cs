/*
 * Stores process records in the host database. AddProcess inserts a row stamped with the local
 * start time and returns its generated Id, and StopProcess takes that Id to stamp the end time.
 */
using LinqToDB;
using LinqToDB.Mapping;

namespace Biz.Process.Repositories
{
    /// <summary>
    /// 工序记录
    /// </summary>
    public class ProcessRecord
    {
        [PrimaryKey, Identity]
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Station { get; set; } = string.Empty;
        public string ProcessName { get; set; } = string.Empty;
        public DateTime StartTime { get; set; }
        /// <summary>
        /// This stays null until StopProcess runs for this row.
        /// </summary>
        public DateTime? EndTime { get; set; }
    }

    public class ProcessRepository
    {
        private readonly SolleRa.Sugar.Sugar _sugar;

        public ProcessRepository(SolleRa.Sugar.Sugar sugar)
        {
            _sugar = sugar;
        }

        /// <summary>
        /// 添加工序并记录开始时间，返回工序Id
        /// </summary>
        public async Task<int> AddProcess(string code, string station, string processName)
        {
            using var db = _sugar.Open();
            // The generated Id is returned by the insert itself, so no second query is needed.
            return await db.InsertWithInt32IdentityAsync(new ProcessRecord { Code = code, Station = station, ProcessName = processName, StartTime = DateTime.Now });
        }

        /// <summary>
        /// 记录工序结束时间
        /// </summary>
        public async Task StopProcess(int id)
        {
            using var db = _sugar.Open();
            // An Id that matches no row updates nothing and raises no error.
            await db.GetTable<ProcessRecord>().Where(p => p.Id == id).Set(p => p.EndTime, DateTime.Now).UpdateAsync();
        }
    }
}
