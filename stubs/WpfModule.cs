/*
 * Stand-in for the host application's module framework (SolleRa.WpfModule): the module base class,
 * the readiness state machine, localization, the settings page base and the UI-thread helper. The
 * settings page and the UI-thread helper use WPF and run on Windows only.
 */
using SolleRa.WpfModule.Controls.Controls;
using System.Collections.Concurrent;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SolleRa.WpfModule.Module
{
    /// <summary>
    /// 模块基类，由宿主创建并依次调用InitializeAsync和OnStartupAsync
    /// </summary>
    public abstract class ModuleBase
    {
        public abstract string ModuleId { get; }
        public abstract string ModuleName { get; }
        public abstract bool HasSettingsPage { get; }
        public abstract ISettingsControl GetSettingsPage();
        public abstract List<Type> GetDatabaseTableTypes();
        public abstract Task<bool> InitializeAsync();
        public abstract Task OnStartupAsync();
    }

    /// <summary>
    /// 系统就绪状态机：所有条件满足时系统就绪，Retry重试每个未满足条件的动作
    /// </summary>
    public class SystemReadinessStateMachine
    {
        private readonly ConcurrentDictionary<string, bool> _conditions = new();
        private readonly ConcurrentDictionary<string, (Func<bool> Action, bool UpdateCondition)> _retryActions = new();
        public static SystemReadinessStateMachine Instance { get; } = new SystemReadinessStateMachine();
        public IReadOnlyDictionary<string, bool> Conditions => _conditions;
        public bool IsReady => _conditions.Values.All(isMet => isMet);

        public void SetCondition(string name, bool isMet) => _conditions[name] = isMet;

        /// <summary>
        /// updateCondition为true时，重试结果写回条件
        /// </summary>
        public void SetRetryAction(string name, Func<bool> action, bool updateCondition) => _retryActions[name] = (action, updateCondition);

        public void RemoveCondition(string name)
        {
            _conditions.TryRemove(name, out _);
            _retryActions.TryRemove(name, out _);
        }

        public void Retry()
        {
            foreach (var (name, isMet) in _conditions)
            {
                if (isMet || !_retryActions.TryGetValue(name, out var retry)) continue;
                var result = retry.Action();
                if (retry.UpdateCondition) SetCondition(name, result);
            }
        }
    }
}

namespace SolleRa.WpfModule.I18n
{
    /// <summary>
    /// 本地化：按当前UI语言从已注册的资源类型中取字符串，找不到时返回键
    /// </summary>
    public class LocalizationProvider
    {
        private readonly List<ResourceManager> _resourceManagers = new();
        public static LocalizationProvider Default { get; } = new LocalizationProvider();

        public void AddLangTypes(params Type[] langTypes)
        {
            foreach (var langType in langTypes) _resourceManagers.Add(new ResourceManager(langType));
        }

        public string this[string key] =>
            _resourceManagers.Select(m => m.GetString(key, CultureInfo.CurrentUICulture)).FirstOrDefault(s => s != null) ?? key;
    }
}

namespace SolleRa.WpfModule.Controls.Utils
{
    public static class UIThreadHelper
    {
        /// <summary>
        /// 在WPF应用的调度器上执行，没有调度器时直接执行
        /// </summary>
        public static Task InvokeAsync(Action action, DispatcherPriority priority)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action, priority).Task;
        }
    }
}

namespace SolleRa.WpfModule.Controls.Controls
{
    public interface ISettingsControl
    {
        string CategoryName { get; }
        string DisplayTitle { get; }
        bool HasUnsavedChanges { get; }
        Task LoadSettingsAsync();
        Task<ValidationResult> SaveSettingsAsync();
        Task ResetToDefaultAsync();
        ValidationResult ValidateSettings();
    }

    public class ValidationResult
    {
        public bool IsValid { get; set; }
    }

    /// <summary>
    /// 设置页基类：保存前先验证，保存后清除未保存标记
    /// </summary>
    public abstract class BaseSettingsControl : UserControl, ISettingsControl
    {
        public abstract string CategoryName { get; }
        public abstract string DisplayTitle { get; }
        public bool HasUnsavedChanges { get; protected set; }
        public event Action<string, object?, object?>? SettingsChanged;

        public Task LoadSettingsAsync() => OnLoadSettingsAsync();
        public Task ResetToDefaultAsync() => OnResetToDefaultAsync();
        public ValidationResult ValidateSettings() => OnValidateSettings();

        public async Task<ValidationResult> SaveSettingsAsync()
        {
            var result = OnValidateSettings();
            if (!result.IsValid) return result;
            await OnSaveSettingsAsync();
            HasUnsavedChanges = false;
            return result;
        }

        protected void OnSettingsChanged(string propertyName, object? oldValue, object? newValue) => SettingsChanged?.Invoke(propertyName, oldValue, newValue);
        protected abstract Task OnLoadSettingsAsync();
        protected abstract Task OnSaveSettingsAsync();
        protected abstract Task OnResetToDefaultAsync();
        protected abstract ValidationResult OnValidateSettings();
    }
}
