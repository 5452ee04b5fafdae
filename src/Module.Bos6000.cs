/*
 * Adds a plugin module and the code that runs one weld station. Bos6000Module loads the settings
 * file and builds a shared record mapper. It reports database reachability and whether the
 * controller software process is running to the global readiness state machine, and it starts or
 * stops the process watcher whenever the "bos" config changes. BosBiz connects to the PLC and
 * watches the part-code, start and end nodes. A start saves product and process rows and starts
 * the data service, whose records fill the displays and charts until the end signal stops the
 * service, closes the process row and resets the view.
 */
using AutoMapper;
using CommunityToolkit.Mvvm.ComponentModel;
using Module.Bos6000.Resources;
using NLog;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using SolleRa.Config;
using SolleRa.Events;
using SolleRa.Logger;
using SolleRa.S7;
using SolleRa.S7.WatchModel;
using SolleRa.WpfModule.Controls.Utils;
using SolleRa.WpfModule.Controls.ViewModels;
using SolleRa.WpfModule.I18n;
using SolleRa.WpfModule.Module;
using Biz.Product.Repositories;
using Biz.Process.Repositories;
using Biz.Bos6000;
using Core.Utils;
using Core.Extensions;
using SolleRa.WpfModule.Controls.Controls;

namespace Module.Bos6000
{
    /// <summary>
    /// BOS6000模块
    /// 负责BOS数据的处理
    /// </summary>
    public class Bos6000Module : ModuleBase
    {
        public override string ModuleId { get; } = "Module.Business.Bos6000";
        public override string ModuleName { get; } = "BOS6000";
        public override bool HasSettingsPage { get; } = true;

        /// <summary>
        /// These strings are the keys under which readiness state and retry actions are registered.
        /// StopWatcher removes the software key, so code that reads it must allow for it to
        /// disappear.
        /// </summary>
        public const string ReadyCondition_DB = "BOS数据库连接";
        public const string ReadyCondition_SOFTWARE = "BOS6000程序";
        /// <summary>
        /// Null until the first GetMapper call, which builds the mapper and stores it here; every
        /// later call returns the same instance.
        /// </summary>
        private static IMapper? _mapper;
        /// <summary>
        /// Bos配置文件路径
        /// </summary>
        public static string BosModuleConfigFilePath => Constants.GetConfigFilePath("bos", "conf");
        public override ISettingsControl GetSettingsPage()
        {
            return new BosSettingsControl();
        }
        public override List<Type> GetDatabaseTableTypes()
        {
            return new List<Type> { typeof(BosRecord) };
        }
        /// <summary>
        /// Registers the resource type for localized strings, then makes sure the settings file
        /// exists, creating it from the defaults when it is missing. The method reports success in
        /// every case.
        /// </summary>
        public override async Task<bool> InitializeAsync()
        {
            // 添加本地化支持
            LocalizationProvider.Default.AddLangTypes(typeof(Lang));
            await ConfigManager.Instance.GetOrCreateConfigAsync<BosModuleSettings>(
                    BosModuleConfigFilePath,
                    () => new BosModuleSettings(),
                    true
                );
            return true;
        }
        /// <summary>
        /// 获取Bos模块配置
        /// 包含信号链接相关配置
        /// </summary>
        /// <returns></returns>
        public static BosModuleSettings? GetModuleSettings()
        {
            return ConfigManager.Instance.LoadConfig<BosModuleSettings>(BosModuleConfigFilePath, true);
        }
        /// <summary>
        /// Opens a new connection from DbConfig on each call and returns the TestConnection result.
        /// This method is also the retry action for the DB condition, so each retry builds a fresh
        /// connection.
        /// </summary>
        private async Task<bool> TestDbConnection()
        {
            var sugar = new SolleRa.Sugar.Sugar(GetModuleSettings().DbConfig);
            return sugar.TestConnection();
        }

        /// <summary>
        /// Builds a single map from BosOriginRecord to BosRecord, which copies members whose names
        /// match, and caches it. OnStartupAsync calls this first, so later callers get the cached
        /// mapper.
        /// </summary>
        public static IMapper GetMapper()
        {
            if (_mapper != null)
            {
                return _mapper;
            }
            var config = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<BosOriginRecord, BosRecord>();
            });

            _mapper = config.CreateMapper();
            return _mapper;
        }
        public override async Task OnStartupAsync()
        {
            GetMapper();

            // The watcher starts only when the settings load and the flag is on. If the flag is
            // off at startup, this method never sets the software condition.
            var settings = GetModuleSettings();
            if (settings != null && settings.EnableBosProcessWatcher)
            {
                await StartWatcher();
            }

            // Each "bos" change re-reads the settings, so turning EnableBosProcessWatcher on or
            // off starts or stops the watcher while the app is running, without a restart.
            ConfigManager.Instance.ConfigChanged += async (s, e) =>
            {
                if (e.ConfigType != "bos") return;
                var settings = GetModuleSettings();
                if (settings != null && settings.EnableBosProcessWatcher)
                {
                    await StartWatcher();
                }
                else
                {
                    StopWatcher();
                }
            };

            // 检查数据库内连接
            await Task.Run(async () =>
            {
                // Runs on a thread-pool thread so that a slow connection test does not hold up
                // startup. The first result seeds the DB condition. The retry delegate is
                // synchronous, so it waits on the task's Result.
                var isDbConnected = await TestDbConnection();
                SystemReadinessStateMachine.Instance
                    .SetCondition(ReadyCondition_DB, isDbConnected);
                SystemReadinessStateMachine.Instance
                    .SetRetryAction(ReadyCondition_DB, () => TestDbConnection().Result, true);
            });
        }

        /// <summary>
        /// Starts the watcher, then forwards each running-state change to the software condition.
        /// It then seeds the condition from the current IsRunning, which covers a change that
        /// happened before the handler was attached. The retry action shows a localized prompt
        /// while the process is still not running and returns the current state.
        /// </summary>
        private async Task StartWatcher()
        {
            BosProcessWatcher.Instance.Start();
            Log.Debug("BOS6000进程监听启动");

            BosProcessWatcher.Instance.ProcessStatusChanged -= OnProcessStatusChanged;
            BosProcessWatcher.Instance.ProcessStatusChanged += OnProcessStatusChanged;
            // 设置初始条件（先强制刷新状态）
            SystemReadinessStateMachine.Instance
                .SetCondition(ReadyCondition_SOFTWARE, BosProcessWatcher.Instance.IsRunning);
            SystemReadinessStateMachine.Instance
                .SetRetryAction(ReadyCondition_SOFTWARE, () =>
                {
                    var isRunning = BosProcessWatcher.Instance.IsRunning;
                    if (!isRunning)
                    {
                        // MessageBox must run on the dispatcher thread. The call is marshalled
                        // there and not awaited, so the retry returns its result at once instead
                        // of waiting for the user.
                        UIThreadHelper.InvokeAsync(() =>
                        {
                            MessageBox.Show(LocalizationProvider.Default[nameof(Lang.OpenAndLoginBOS6000)]);
                        }, DispatcherPriority.Normal);
                    }
                    return isRunning;
                }, true);
        }
        private void OnProcessStatusChanged(bool isRunning)
        {
            SystemReadinessStateMachine.Instance
                .SetCondition(ReadyCondition_SOFTWARE, isRunning);
        }
        private void StopWatcher()
        {
            // The condition is set to true before it is removed, so a readiness check that runs
            // between the two calls does not count the stopped watcher as a failure.
            BosProcessWatcher.Instance.Stop();
            BosProcessWatcher.Instance.ProcessStatusChanged -= OnProcessStatusChanged;
            // 停止进程监控后，视为所有条件满足，以便后续正常运行
            // 设置条件为满足状态表示不关心此条件
            SystemReadinessStateMachine.Instance.SetCondition(ReadyCondition_SOFTWARE, true);
            // 移除条件
            SystemReadinessStateMachine.Instance.RemoveCondition(ReadyCondition_SOFTWARE);
        }
    }

    /// <summary>
    /// Runs the monitoring block for one weld station. The caller sets PlcConfig, the node keys,
    /// Title and MinimizeLayout before Init, because InitPlc, InitWatcher and InitUI read them only
    /// once.
    /// </summary>
    public class BosBiz : IDisposable
    {
        private readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly SolleRa.Sugar.Sugar _sugar;
        private ProductRepository _productRepository;
        private ProcessRepository _processRepository;
        private BosService _bosService;
        /// <summary>
        /// Resolved from PlcConfig on every access, so it reflects whatever GetPlc returns at that
        /// moment. InitPlc checks both PlcConfig and this value for null before using the PLC.
        /// </summary>
        private S7Plc _plc => PlcConfig.GetPlc();
        /// <summary>
        /// AfterEnd receives the part code, start time and end time, and AfterStart receives the
        /// part code and start time. Both are raised inside try blocks, so a subscriber that throws
        /// is logged and the cycle continues.
        /// </summary>
        public event Action<string, DateTime, DateTime>? AfterEnd;
        public event Action<string, DateTime> AfterStart;
        /// <summary>
        /// PLC最小化Layout
        /// </summary>
        public bool MinimizeLayout { get; set; } = false;
        /// <summary>
        /// These four buffers are handed by reference to the plot series in InitUI as DataY.
        /// Appending to them in _bosService_OnDataReceived is what adds a point to the charts.
        /// </summary>
        ObservableCollection<double> _current1Data = new ObservableCollection<double>();
        ObservableCollection<double> _current2Data = new ObservableCollection<double>();
        ObservableCollection<double> _voltageData = new ObservableCollection<double>();
        ObservableCollection<double> _timeData = new ObservableCollection<double>();
        private MonitorBlockViewModel _blockViewModel;
        public string Title { get; set; } = "点焊";
        public SolleRa.S7.S7PlcConfig PlcConfig { get; set; }
        /// <summary>
        /// True when StartNodeKey.IsNull() holds or the start key equals the part-code key. In that
        /// case the part-code signal also starts the cycle and no start node is watched. Example:
        /// Start "A" with Vin "A" gives true; Start "B" with Vin "A" gives false, so a separate
        /// start watch is registered.
        /// </summary>
        public bool VinAsStart
        {
            get => StartNodeKey.IsNull() || VinNodeKey == StartNodeKey;
        }
        public string StartNodeKey { get; set; }
        public string EndNodeKey { get; set; }
        public string VinNodeKey { get; set; }
        public string VinFeedbackNodeKey { get; set; }
        /// <summary>
        /// Controls whether HandleVinSignal writes the raw code back to the feedback node.
        /// </summary>
        public bool NeedFeedbackVin => !VinFeedbackNodeKey.IsNull();
        public int TargetPointCount { get; set; }
        /// <summary>
        /// 应用BOS设置
        /// </summary>
        /// <param name="settings"></param>
        public void ApplyBosSettings(BosModuleSettings settings)
        {
            // 更新服务配置
            _bosService.Interval = settings.Interval;
        }
        /// <summary>
        /// The repositories and the data service share the given connection. The service's record
        /// event feeds the displays and series. An exception while creating the service is logged
        /// and not rethrown to the host.
        /// </summary>
        public BosBiz(SolleRa.Sugar.Sugar sugar, string timerName)
        {
            _sugar = sugar;
            _processRepository = new ProcessRepository(sugar);
            _productRepository = new ProductRepository(sugar);
            try
            {
                _bosService = new BosService(sugar, timerName);
                _bosService.TimerName = timerName;
                _bosService.OnDataReceived += _bosService_OnDataReceived;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "初始化BOS逻辑失败");
            }
        }

        /// <summary>
        /// Holds the last cleaned part code. It stays empty until the first part-code signal, and
        /// StartHandler skips saving the product and process while it is empty.
        /// </summary>
        private string _vin=string.Empty;
        /// <summary>
        /// Display keys use nameof on the BosRecord properties, so they match the ids added in
        /// InitUI. Each record updates five fields and appends one point to each of the four chart
        /// buffers.
        /// </summary>
        private void _bosService_OnDataReceived(BosRecord newRecord, List<BosRecord> cycleRecords)
        {
            _blockViewModel.SetDisplay(nameof(BosRecord.IActual1), newRecord.IActual1.ToString());
            _blockViewModel.SetDisplay(nameof(BosRecord.IActual2), newRecord.IActual2.ToString());
            _blockViewModel.SetDisplay(nameof(BosRecord.WeldTimeActualValue), newRecord.WeldTimeActualValue.ToString());
            _blockViewModel.SetDisplay(nameof(BosRecord.VoltageActualValue), newRecord.VoltageActualValue.ToString());
            _blockViewModel.SetDisplay(nameof(BosRecord.SpotName), newRecord.SpotName.ToString());
            _current1Data.Add(newRecord.IActual1.Value);
            _current2Data.Add(newRecord.IActual2.Value);
            _voltageData.Add(newRecord.VoltageActualValue.Value);
            _timeData.Add(newRecord.WeldTimeActualValue.Value);
        }
        /// <summary>
        /// 初始化
        /// </summary>
        public async void Init(MonitorBlockViewModel vm)
        {
            // The view model is stored before InitPlc, because the signal watches registered there
            // use it. Title, displays and plots are applied only after the connection attempt has
            // finished, whether or not it succeeded.
            _blockViewModel = vm;
            await InitPlc();
            _blockViewModel.Title = Title;
            InitUI();
        }

        /// <summary>
        /// The current plot is always added, while the voltage and weld-time plots are added only
        /// when MinimizeLayout is false. All four buffers keep collecting data either way.
        /// </summary>
        private void InitUI()
        {
            _blockViewModel.AddDisplay(nameof(BosRecord.IActual1), new DisplayControlConfig() { Label = "预热电流", Unit = "kA" });
            _blockViewModel.AddDisplay(nameof(BosRecord.IActual2), new DisplayControlConfig() { Label = "焊接电流", Unit = "kA" });
            _blockViewModel.AddDisplay(nameof(BosRecord.WeldTimeActualValue), new DisplayControlConfig() { Label = "焊接时间", Unit = "ms" });
            _blockViewModel.AddDisplay(nameof(BosRecord.VoltageActualValue), new DisplayControlConfig() { Label = "焊接电压", Unit = "V" });
            _blockViewModel.AddDisplay(nameof(BosRecord.SpotName), new DisplayControlConfig() { Label = "焊点名称" });
            _blockViewModel.AddPlot(new PlotViewModel()
            {
                Title = "电流",
                DataSeries = new ObservableCollection<DataSeries>(){
                    new DataSeries(){
                        Legend="预热电流",
                        DataY=_current1Data
                    },
                    new DataSeries(){
                        Legend="焊接电流",
                        DataY=_current2Data
                    }
                }
            });
            if (!MinimizeLayout)
            {
                _blockViewModel.AddPlot(new PlotViewModel()
                {
                    Title = "电压",
                    DataSeries = new ObservableCollection<DataSeries>(){
                        new DataSeries(){
                            Legend="焊接电压",
                            DataY=_voltageData
                        }
                    }
                });
                _blockViewModel.AddPlot(new PlotViewModel()
                {
                    Title = "焊接时间",
                    DataSeries = new ObservableCollection<DataSeries>(){
                        new DataSeries(){
                            Legend="焊接时间",
                            DataY=_timeData
                        }
                    }
                });
            }
        }

        /// <summary>
        /// 初始化PLC连接
        /// </summary>
        /// <returns></returns>
        private async Task InitPlc()
        {

            // Returns early when there is no config or no PLC. Otherwise it connects if the PLC is
            // not yet connected. The finally block runs even after the catch, so the false set
            // there is overwritten with _plc.IsRunning. Node watches are registered only when no
            // exception occurred.
            _logger.Info($"{Title}初始化PLC连接");
            if (PlcConfig == null)
            {
                _logger.Error($"{Title}PLC配置文件加载失败");
                return;
            }

            if (_plc == null)
            {
                _logger.Error($"{Title}未找到PLC配置，Key: {PlcConfig}");
                return;
            }
            try
            {
                if (!_plc.IsConnected)
                {
                    await _plc.ConnectAsync(3);
                }
                
            }
            catch (Exception ex)
            {
                SystemReadinessStateMachine.Instance
                    .SetCondition(_plc.Name, false);
                _logger.Error(ex, $"{Title}连接PLC失败");
                return;
            }
            finally
            {
                SystemReadinessStateMachine.Instance.
                    SetCondition(_plc.Name, _plc.IsRunning);
            }
            InitWatcher();
        }
        // 添加缓存字段
        private Lazy<(S7PlcNode startNode, S7PlcNode endNode, S7PlcNode vinNode, S7PlcNode vinFeedbackNode)> _plcNodesCache = new Lazy<(S7PlcNode startNode, S7PlcNode endNode, S7PlcNode vinNode, S7PlcNode vinFeedbackNode)>();

        /// <summary>
        /// 验证并返回所有PLC节点的组合验证方法
        /// </summary>
        /// <returns>该组合节点是否验证成功</returns>
        private (S7PlcNode startNode, S7PlcNode endNode, S7PlcNode vinNode, S7PlcNode vinFeedbackNode) ValidateAndGetPlcNodes()
        {
            // Once a successful validation has stored the nodes, they are returned from the cache.
            // A failed validation throws before anything is cached, so every later call validates
            // again.
            if (_plcNodesCache != null && _plcNodesCache.IsValueCreated)
            {
                return _plcNodesCache.Value;
            }

            // 验证所有必要的PLC节点是否存在
            // 验证开始节点是否存在
            S7PlcNode? startNode = null;
            // When VinAsStart is true, startNode stays null in the returned tuple. It is only used
            // on the path where VinAsStart is false.
            if (!VinAsStart)
            {
                startNode = PlcConfig.GetNode(StartNodeKey);
                if (startNode == null)
                {
                    _logger.Error("未找到PLC节点配置，Key: " + StartNodeKey);
                    throw new Exception("未找到PLC节点配置，Key: " + StartNodeKey);
                }
            }

            // 验证结束节点是否存在
            var endNode = PlcConfig.GetNode(EndNodeKey);
            if (endNode == null)
            {
                _logger.Error("未找到PLC节点配置, Key: " + EndNodeKey);
                throw new Exception("未找到PLC节点配置, Key: " + EndNodeKey);
            }

            // 验证Vin码节点是否存在
            var vinNode = PlcConfig.GetNode(VinNodeKey);
            if (vinNode == null)
            {
                _logger.Error("未找到PLC节点配置, Key: " + VinNodeKey);
                throw new Exception("未找到PLC节点配置, Key: " + VinNodeKey);
            }
            // 零件码反馈节点可选，未配置时不验证
            var feedbackNode = PlcConfig.GetNode(VinFeedbackNodeKey);
            if (NeedFeedbackVin && feedbackNode == null)
            {
                _logger.Error("未找到PLC节点配置, Key: " + VinFeedbackNodeKey);
                throw new Exception("未找到PLC节点配置, Key: " + VinFeedbackNodeKey);
            }
            // Replaces the default-constructed Lazy with one that wraps the found nodes. Reading
            // Value at once marks it as created, so the check at the top returns early on later
            // calls.
            _plcNodesCache = new Lazy<(S7PlcNode startNode, S7PlcNode endNode, S7PlcNode vinNode, S7PlcNode vinFeedbackNode)>(() => (startNode, endNode, vinNode, feedbackNode));
            // 如果所有节点都存在，返回成功
            return _plcNodesCache.Value;
        }
        /// <summary>
        /// 初始化PLC节点监听
        /// </summary>
        private void InitWatcher()
        {
            try
            {
                // If node validation throws, the error is logged and no node is watched at all.
                // The start node is watched only when it is separate from the part-code node.
                var nodes = ValidateAndGetPlcNodes();

                // 如果开始节点的类型和vin节点相同，则以收到vin信息作为开始

                if (!VinAsStart)
                {
                    _plc.Watch(nodes.startNode, HandleStartSignal);
                }
                _plc.Watch(nodes.vinNode, HandleVinSignal);
                _plc.Watch(nodes.endNode, HandleEndSignal);
                _logger.Debug($"{Title}开始监听PLC信号");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"{Title}PLC节点验证失败，停止初始化PLC监听");
            }
        }
        private void HandleVinSignal(object value)
        {
            // The raw code is logged, published and written back as feedback. The CleanCode form
            // is stored in _vin and passed to the service and to StartHandler. A failure to
            // publish is swallowed so that the feedback write and the start still happen.
            if (value == null) return; // 检查 null 值
            string code = value.ToString(); // 直接使用字符串值
            if(string.IsNullOrEmpty(code)) return; // 空字符串不处理
            var nodes = ValidateAndGetPlcNodes();
            _logger.Debug($"{Title}读取零件码{code}");
           
            _vin = code.CleanCode();
            _logger.Debug($"{Title}处理零件码{_vin}");
            _bosService.Vin = _vin;

            try
            {
                // The topic is the part-code node's Title, so subscribers keyed by that title
                // receive the uncleaned code.
                EventCenter.Instance.Publish<string>(nodes.vinNode.Title, code, false); // 发布扫码事件
                _logger.Info($"{Title}发送扫码事件，零件码：" + code);
            }
            catch
            {
            }
            // 回写零件码
            if (NeedFeedbackVin)
            {
                try
                {
                    _logger.Debug($"{Title}开始写入反馈{code}");
                    _plc.WriteNode(nodes.vinFeedbackNode, code);
                    _logger.Debug($"{Title}写入反馈{code}成功");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"{Title}写入反馈{code}失败");
                }
            }

            // 以零件码作为开始信号
            if (VinAsStart)
            {
                // StartHandler's task is not awaited here, so this handler returns while the saves
                // are still running.
                _isRunning = true;
                StartHandler();
            }
        }

        // 处理开始信号
        private async void HandleStartSignal(object value)
        {
            // The value is compared as text through bool.Parse, which accepts "True" or "False" in
            // any case and throws on any other text. Only true starts a cycle.
            if (!bool.Parse(value.ToString() ?? "false")) return;
            _logger.Debug($"{Title}收到开始信号");
            _isRunning = true;
            _logger.Debug($"{Title}开始验证PLC节点");
            await StartHandler();
        }
        /// <summary>
        /// The id returned by AddProcess for the current cycle. HandleEndSignal passes it to
        /// StopProcess; it is zero when the current cycle added no process row.
        /// </summary>
        private int _processId;
        /// <summary>
        /// Runs in order: update the UI on the dispatcher, save the product if it does not exist
        /// yet, add a process row, record the start time, start the data service and raise
        /// AfterStart. The product and process saves are in separate try blocks, so a failed
        /// product save still records the process.
        /// </summary>
        private async Task StartHandler()
        {
            // 验证PLC节点
            ValidateAndGetPlcNodes();
            _processId = 0;
            // 更新UI
            await UIThreadHelper.InvokeAsync(() =>
            {
                _blockViewModel.Vin = _vin;
                _blockViewModel.Title = Title;
                _blockViewModel.Status = MonitorBlockStatus.Running;
            }, DispatcherPriority.Normal);
            // 保存产品数据
            if (!string.IsNullOrEmpty(_vin))
            {
                try
                {
                    _logger.Debug($"{Title}开始保存产品数据: " + _vin);
                    _productRepository.SaveWhenNotExist(_vin, "");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"{Title}保存产品信息失败，零件码：" + _vin);
                }
                // 保存工序数据
                try
                {
                    _logger.Debug($"{Title}开始保存工序数据: " + _vin);
                    _processId = await _processRepository.AddProcess(_vin, Title, "点焊");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"{Title}保存工序信息失败，零件码：" + _vin);
                }
            }
            // The start time is taken after the database writes, so it marks when data collection
            // begins rather than when the signal arrived.
            _startTime = DateTime.Now;
            _bosService.Start(0);
           
            try
            {
                AfterStart?.Invoke(_vin, _startTime);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "调用OnEnd方法失败");
            }
        }
        private DateTime _startTime;
        private DateTime _endTime;
        /// <summary>
        /// Stops the service, closes the process row, raises AfterEnd and resets the UI, in that
        /// order. Each step has its own try block so a failure does not skip the rest. Example: a
        /// start true sets the running flag, a first end true finishes the cycle, and a second end
        /// true is ignored.
        /// </summary>
        private async void HandleEndSignal(object value)
        {
            var result = bool.Parse(value.ToString() ?? "false");
            // 需要先启动进行验证
            if (!_isRunning) return;
            // 不为false的时候都是true
            if (!result) return;
            _logger.Debug($"{Title}收到结束信号");
            // The flag is cleared before the first await, so a repeated true that arrives while
            // saving is still in progress returns early.
            _isRunning = false;

            // 收到结束信号，需要执行保存操作
            try
            {
                _endTime = DateTime.Now;
                await _bosService.Stop();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"{Title}保存BOS数据失败: " + Title);
            }

            try
            {
                await _processRepository.StopProcess(_processId);
            }
            catch (Exception ex)
            {
                _logger.Error($"{Title}更新工序{_processId}结束时间失败", ex);
            }
            try
            {
                AfterEnd?.Invoke(_vin, _startTime, _endTime);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "调用AfterEnd方法失败");
            }
            await UIThreadHelper.InvokeAsync(() =>
            {
                _blockViewModel.ResetAllDisplay();
                _blockViewModel.ResetAllPlots();
                _blockViewModel.Vin = "-";
                _blockViewModel.Status = MonitorBlockStatus.Normal;
            }, DispatcherPriority.Normal);
        }
        /// <summary>
        /// Set by the start signal, or by the part code when it acts as the start, and cleared by
        /// the end signal. It is the only thing that decides whether an end signal is handled.
        /// </summary>
        private bool _isRunning = false;
        public void Dispose()
        {

        }

    }
    /// <summary>
    /// BOS模块配置
    /// </summary>
    public class BosModuleSettings : ConfigBase
    {
        public int TotalPointNum
        {
            get; set;
        }= 0 ;
        public bool EnablePointNumCheck
        {
            get; set;
        } = false;
        public bool EnableSingleTimerPointCheck
        {
            get; set;
        } = false;
        /// <summary>
        /// 写入频率，单位毫秒
        /// </summary>
        public int Interval
        {
            // ApplyBosSettings copies this value to the service's Interval.
            get; set;
        } = 1000;

        /// <summary>
        /// 点位数量
        /// </summary>
        public Dictionary<string, int> PointNumMapping = new Dictionary<string, int>();
        /// <summary>
        /// 存储信号链接的PLC连接情况
        /// </summary>
        public string TargetPlcKey { get; set; } = string.Empty;
        /// <summary>
        /// 触发信号的TimerName
        /// </summary>
        public string TriggerTimer { get; set; } = string.Empty;
        /// <summary>
        /// 报警写入节点KEY
        /// 为空时无报警反馈
        /// </summary>
        public string AlarmNodeKey { get; set; } = string.Empty;
        /// <summary>
        /// 是否开启进程监听
        /// </summary>
        public bool EnableBosProcessWatcher { get; set; } = true;
        /// <summary>
        /// 是否开启进程崩溃报警
        /// </summary>
        public bool EnableBosProcessAlarm { get; set; } = true;
        /// <summary>
        /// Validate requires both of these keys whenever EnableBosProcessAlarm is true.
        /// </summary>
        public string BosErrorNodeKey { get; set; } = string.Empty;
        public string BosReadyNodeKey { get; set; } = string.Empty;

        /// <summary>
        /// 数据库配置
        /// </summary>
        public SolleRa.Sugar.SqlSugarConfig DbConfig { get; set; } = new()
        {
            Username = "ExtUser",
            Password = "<db-password>",
            Host = ".\\BOS_SQLSERV_2014",
            Database = "BOS_6000_DB",
            EnableUnderline = false
        };
        /// <summary>
        /// 验证设置是否有效
        /// </summary>
        /// <returns>验证结果</returns>
        public override ConfigValidationResult Validate()
        {
            // Collects every error instead of stopping at the first. With the alarm enabled and
            // all three keys blank, which is the default, two errors are returned, so a fresh
            // default settings object fails validation until the keys are set.
            ConfigValidationResult result = new ConfigValidationResult();
            // 验证目标PLC
            if (EnableBosProcessAlarm && string.IsNullOrWhiteSpace(TargetPlcKey))
            {
                result.AddError("启用崩溃报警时，目标PLC必须设置");
            }
            if(EnableBosProcessAlarm)
            {
                if(string.IsNullOrWhiteSpace(BosErrorNodeKey) || string.IsNullOrWhiteSpace(BosReadyNodeKey))
                {
                    result.AddError("启用崩溃报警时，反馈节点不能为空");
                }
            }
            return result;
        }
    }
}
