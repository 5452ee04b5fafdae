/*
 * Backs the BOS spot-welding settings page by wiring a view model to load, save and reset. The
 * control creates the view model, makes it the binding context and listens to its SettingsChanged
 * event, which fires on every property or mapping-row change and marks the page unsaved. Load copies
 * the module settings, and reset the default settings, into the view model and then clears the
 * unsaved flag. Save converts the view
 * model back into a BosModuleSettings and writes it to the module's config file path.
 */
using Core.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using SolleRa.Config;
using SolleRa.WpfModule.Controls.Controls;

namespace Module.Bos6000
{
    /// <summary>
    /// Interaction logic for BosSettingsControl.xaml
    /// </summary>
    public partial class BosSettingsControl : BaseSettingsControl
    {
        private readonly BosSettingsViewModel _vm;
        public BosSettingsControl()
        {
            _vm = new BosSettingsViewModel();
            DataContext = _vm;

            // Subscribed before InitializeComponent, so any view-model property change from here
            // on, including ones made while the XAML is set up, reaches the handler.
            _vm.SettingsChanged += OnViewModelSettingsChanged;
            InitializeComponent();
        }
        public override string CategoryName => "Bos";

        public override string DisplayTitle => "BOS点焊";

        protected override async Task OnLoadSettingsAsync()
        {
            BosModuleSettings settings = Bos6000Module.GetModuleSettings();
            _vm.LoadSettings(settings);
            // LoadSettings assigns properties, and each change raises SettingsChanged, which sets
            // HasUnsavedChanges to true; clearing it afterwards leaves a freshly loaded page
            // marked clean.
            HasUnsavedChanges = false;
        }

        protected override async Task OnSaveSettingsAsync()
        {
            // ToSettings builds a new settings object each time, so the saved mapping holds only
            // the rows that pass its name and duplicate filter.
            await ConfigManager.Instance.SaveConfigAsync(Bos6000Module.BosModuleConfigFilePath, _vm.ToSettings(), true);
        }

        /// <summary>
        /// 处理视图模型设置更改事件
        /// </summary>
        private void OnViewModelSettingsChanged(object? sender, EventArgs e)
        {
            // Forwards to the base class with the fixed name "ViewModel" and null old and new
            // values, since the event does not say which property changed.
            HasUnsavedChanges = true;
            // 触发BaseSettingsControl的事件链
            OnSettingsChanged("ViewModel", null, null);
        }

        protected override async Task OnResetToDefaultAsync()
        {
            // Loads a new BosModuleSettings, which holds the defaults, using the same steps as
            // OnLoadSettingsAsync.
            BosModuleSettings settings = new BosModuleSettings();
            _vm.LoadSettings(settings);
            HasUnsavedChanges = false;
        }

        protected override ValidationResult OnValidateSettings()
        {
            // No field is checked, so validation always passes.
            return new ValidationResult { IsValid = true };
        }
    }

    /// <summary>
    /// BOS设置视图模型 - 专门绑定 BosModuleSettings
    /// </summary>
    public partial class BosSettingsViewModel : ObservableObject
    {
        [ObservableProperty]
        private int _interval = 1000;

        [ObservableProperty]
        private bool _enableBosProcessWatcher = true;

        [ObservableProperty]
        private bool _enableBosProcessAlarm;

        [ObservableProperty]
        private string _bosErrorNodeKey = string.Empty;

        [ObservableProperty]
        private string _bosReadyNodeKey = string.Empty;

        [ObservableProperty]
        private bool _enablePointNumCheck;

        [ObservableProperty]
        private string _alarmNodeKey = string.Empty;

        [ObservableProperty]
        private string _triggerTimer = string.Empty;

        [ObservableProperty]
        private int _totalPointNum;

        [ObservableProperty]
        private string _targetPlcKey = string.Empty;

        /// <summary>
        /// 点表映射集合（UI绑定用）
        /// </summary>
        public ObservableCollection<TimerMappingItem> PointMappings { get; } = new ObservableCollection<TimerMappingItem>();

        /// <summary>
        /// These two rows show until LoadSettings runs, which clears them before adding the stored
        /// mapping.
        /// </summary>
        public BosSettingsViewModel()
        {
            // 点表行的增删和编辑也通知设置改变
            PointMappings.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (TimerMappingItem item in e.NewItems) item.PropertyChanged += (_, _) => OnSettingsChanged();
                OnSettingsChanged();
            };
            // 默认添加
            PointMappings.Add(new TimerMappingItem { TimerName = "R1_Timer", PointCount = 15 });
            PointMappings.Add(new TimerMappingItem { TimerName = "R2_Timer", PointCount = 20 });
        }

        [RelayCommand]
        private void AddMapping()
        {
            PointMappings.Add(new TimerMappingItem { TimerName = "New_Timer", PointCount = 0 });
        }

        [RelayCommand]
        private void RemoveMapping(TimerMappingItem? item)
        {
            // A null item or one not in the collection is ignored.
            if (item != null && PointMappings.Contains(item)) PointMappings.Remove(item);
        }

        /// <summary>
        /// 转换为原本的 BosModuleSettings
        /// </summary>
        public BosModuleSettings ToSettings()
        {
            var settings = new BosModuleSettings
            {
                Interval = Interval,
                EnableBosProcessWatcher = EnableBosProcessWatcher,
                EnableBosProcessAlarm = EnableBosProcessAlarm,
                BosErrorNodeKey = BosErrorNodeKey,
                BosReadyNodeKey = BosReadyNodeKey,
                EnablePointNumCheck = EnablePointNumCheck,
                AlarmNodeKey = AlarmNodeKey,
                TriggerTimer = TriggerTimer,
                TotalPointNum = TotalPointNum,
                PointNumMapping = [],
                TargetPlcKey = TargetPlcKey
            };

            // 转换点表
            foreach (var item in PointMappings)
            {
                // Blank names are skipped and, for repeated names, the first row wins; for rows
                // R1_Timer 15, R1_Timer 20 and a blank name with 5, the result is only R1_Timer
                // mapped to 15.
                if (!string.IsNullOrWhiteSpace(item.TimerName) && !settings.PointNumMapping.ContainsKey(item.TimerName))
                {
                    settings.PointNumMapping.Add(item.TimerName, item.PointCount);
                }
            }

            return settings;
        }

        /// <summary>
        /// 从原本的 BosModuleSettings 加载
        /// </summary>
        public void LoadSettings(BosModuleSettings settings)
        {
            // A null argument leaves every property and mapping row as it was.
            if (settings == null) return;

            Interval = settings.Interval;
            EnableBosProcessWatcher = settings.EnableBosProcessWatcher;
            EnableBosProcessAlarm = settings.EnableBosProcessAlarm;
            BosErrorNodeKey = settings.BosErrorNodeKey;
            BosReadyNodeKey = settings.BosReadyNodeKey;
            EnablePointNumCheck = settings.EnablePointNumCheck;
            AlarmNodeKey = settings.AlarmNodeKey;
            TriggerTimer = settings.TriggerTimer;
            TotalPointNum = settings.TotalPointNum;
            TargetPlcKey = settings.TargetPlcKey;

            // Rows are rebuilt in the dictionary's enumeration order.
            PointMappings.Clear();
            foreach (var kvp in settings.PointNumMapping)
            {
                PointMappings.Add(new TimerMappingItem { TimerName = kvp.Key, PointCount = kvp.Value });
            }
        }

        /// <summary>
        /// Only the view model's own properties pass through here; mapping rows raise
        /// SettingsChanged through the handlers set in the constructor. The generated setters call
        /// this only when the new value differs from the old one.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            // SettingsChanged fires before PropertyChanged is raised for the same change.
            OnSettingsChanged();
            base.OnPropertyChanged(e);
        }


        // 后端设置改变通知
        public event EventHandler? SettingsChanged;

        private void OnSettingsChanged()
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// 定时器映射项
    /// </summary>
    public partial class TimerMappingItem : ObservableObject
    {
        [ObservableProperty]
        private string _timerName = string.Empty;

        [ObservableProperty]
        private int _pointCount;
    }
}
