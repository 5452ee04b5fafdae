/*
 * The host's part, and no more: loads the BOS6000 module, creates its tables and runs one weld
 * station on the PLC stand-in. Standard input: "Key=Value" sets that PLC node's value on the device
 * side, "retry" runs the readiness retry; end of input ends the program. The host's database comes
 * from Config/host.conf, created on first run from the PGHOST, PGUSER, PGPASSWORD and PGDATABASE
 * environment variables.
 */
using Biz.Process.Repositories;
using Biz.Product.Repositories;
using Core.Utils;
using Module.Bos6000;
using NLog;
using SolleRa.Config;
using SolleRa.Events;
using SolleRa.S7;
using SolleRa.S7.WatchModel;
using SolleRa.Sugar;
using SolleRa.WpfModule.Controls.ViewModels;
using SolleRa.WpfModule.Module;

LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole());

var module = new Bos6000Module();
await module.InitializeAsync();
await module.OnStartupAsync();

var hostDbConfig = await ConfigManager.Instance.GetOrCreateConfigAsync(Constants.GetConfigFilePath("host", "conf"), () => new SqlSugarConfig
{
    Host = Environment.GetEnvironmentVariable("PGHOST") ?? string.Empty,
    Username = Environment.GetEnvironmentVariable("PGUSER") ?? string.Empty,
    Password = Environment.GetEnvironmentVariable("PGPASSWORD") ?? string.Empty,
    Database = Environment.GetEnvironmentVariable("PGDATABASE") ?? string.Empty
}, true);
var hostDb = new Sugar(hostDbConfig);
hostDb.InitTables(module.GetDatabaseTableTypes().Concat([typeof(ProductInfo), typeof(ProcessRecord)]));

var plcConfig = new S7PlcConfig
{
    Name = "PLC1",
    Nodes =
    [
        new S7PlcNode { Key = "Vin", Title = "点焊扫码" },
        new S7PlcNode { Key = "Start", Title = "点焊开始" },
        new S7PlcNode { Key = "End", Title = "点焊结束" },
        new S7PlcNode { Key = "VinFeedback", Title = "零件码反馈" }
    ]
};
EventCenter.Instance.Subscribe<string>(plcConfig.GetNode("Vin")!.Title, code => Console.WriteLine($"扫码事件: {code}"));
var biz = new BosBiz(hostDb, "R1_Timer")
{
    PlcConfig = plcConfig,
    VinNodeKey = "Vin",
    StartNodeKey = "Start",
    EndNodeKey = "End",
    VinFeedbackNodeKey = "VinFeedback",
    Title = "点焊1"
};
biz.AfterStart += (vin, start) => Console.WriteLine($"AfterStart: {vin} {start:O}");
biz.AfterEnd += (vin, start, end) => Console.WriteLine($"AfterEnd: {vin} {start:O} {end:O}");
biz.ApplyBosSettings(Bos6000Module.GetModuleSettings()!);
biz.Init(new MonitorBlockViewModel());

PrintReadiness();
while (Console.ReadLine() is { } line)
{
    if (line.Trim() == "retry")
    {
        SystemReadinessStateMachine.Instance.Retry();
        PrintReadiness();
    }
    else if (line.Split('=', 2) is [var key, var value])
    {
        plcConfig.GetPlc().SetValue(key.Trim(), value.Trim());
        Console.WriteLine($"VinFeedback = {plcConfig.GetPlc().GetValue("VinFeedback")}");
    }
}

static void PrintReadiness()
{
    foreach (var (name, isMet) in SystemReadinessStateMachine.Instance.Conditions)
    {
        Console.WriteLine($"{name}: {isMet}");
    }
    Console.WriteLine($"就绪: {SystemReadinessStateMachine.Instance.IsReady}");
}
