/*
 * Integration tests against PostgreSQL through TestEnv. They check that the shared mapper copies
 * every weld field and that a BosService cycle raises only new rows of its own timer, tagged with
 * the Vin, and saves them on Stop. They also check that the repositories keep one product per code
 * and close a process.
 */
using Biz.Bos6000;
using Biz.Process.Repositories;
using Biz.Product.Repositories;
using LinqToDB;
using Module.Bos6000;
using SolleRa.Sugar;

namespace Bos6000.Tests
{
    public class DataTests
    {
        [Fact]
        public void Mapper_CopiesWeldFields_AndIsShared()
        {
            var origin = new BosOriginRecord { TimerName = "R1_Timer", SpotName = "P1", IActual1 = 10.5, IActual2 = 11.2, WeldTimeActualValue = 200, VoltageActualValue = 1.5, WeldTime = new DateTime(2026, 1, 2) };
            // The non-strict equivalence check compares only the origin's members, so BosRecord's
            // extra Vin does not affect it.
            Assert.Equivalent(origin, Bos6000Module.GetMapper().Map<BosRecord>(origin));
            Assert.Same(Bos6000Module.GetMapper(), Bos6000Module.GetMapper());
        }

        [Fact]
        public async Task Service_RaisesNewRowsOfItsTimerWithVin_StopSavesCycle()
        {
            await TestEnv.SaveSettings();
            var host = new Sugar(TestEnv.HostDb);
            host.InitTables(new Bos6000Module().GetDatabaseTableTypes());
            // This row is written before Start, so its Id falls at or below the baseline and it
            // must not be raised.
            TestEnv.WriteWelds("R1_Timer BEFORE 1 1 1 1");
            var vin = Guid.NewGuid().ToString("N");
            // With dueTime 0 and Interval 100, later rows can arrive through a tick or only
            // through the final poll in Stop.
            var service = new BosService(host, "R1_Timer") { Vin = vin, Interval = 100 };
            var received = new List<BosRecord>();
            var both = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            service.OnDataReceived += (record, cycle) =>
            {
                lock (received) received.Add(record);
                // The cycle list is shared and keeps growing, so a Count of 2 marks both rows no
                // matter how many events have run.
                if (cycle.Count == 2) both.TrySetResult();
            };

            service.Start(0);
            // The R2_Timer row is written among the others so that the timer filter is exercised.
            TestEnv.WriteWelds("R2_Timer OTHER 9 9 9 9", "R1_Timer P1 10.5 11.2 200 1.5", "R1_Timer P2 10.6 11.3 210 1.6");
            await service.Stop();
            // Stop does not wait for handlers that were posted to a context, so the test waits up
            // to ten seconds for them.
            await both.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(["P1", "P2"], received.Select(r => r.SpotName));
            Assert.All(received, r => Assert.Equal(vin, r.Vin));
            Assert.Equal(11.2, received[0].IActual2);
            using var db = host.Open();
            // Filtering by this run's new Vin keeps rows from earlier runs in the same database
            // out of the check.
            Assert.Equal(["P1", "P2"], db.GetTable<BosRecord>().Where(r => r.Vin == vin).OrderBy(r => r.Id).Select(r => r.SpotName).ToList());
        }

        [Fact]
        public async Task Repositories_SaveProductOnce_OpenAndCloseProcess()
        {
            var host = new Sugar(TestEnv.HostDb);
            host.InitTables([typeof(ProductInfo), typeof(ProcessRecord)]);
            // A new Guid code keeps the count below independent of earlier runs.
            var code = Guid.NewGuid().ToString("N");
            var products = new ProductRepository(host);
            products.SaveWhenNotExist(code, "");
            products.SaveWhenNotExist(code, "");
            var processes = new ProcessRepository(host);
            var id = await processes.AddProcess(code, "点焊", "点焊");
            await processes.StopProcess(id);

            using var db = host.Open();
            // Two SaveWhenNotExist calls with the same code must leave exactly one row.
            Assert.Equal(1, db.GetTable<ProductInfo>().Count(p => p.Code == code));
            var process = db.GetTable<ProcessRecord>().Single(p => p.Id == id);
            Assert.Equal(code, process.Code);
            Assert.NotNull(process.EndTime);
        }
    }
}
