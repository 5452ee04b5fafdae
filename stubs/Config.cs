/*
 * Stand-in for the host's configuration framework (SolleRa.Config): settings objects kept as JSON
 * files, fields included, with an optional in-memory cache. Saving logs the object's validation
 * errors, writes the file and raises ConfigChanged with the file name without its extension.
 */
using NLog;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace SolleRa.Config
{
    /// <summary>
    /// 配置基类
    /// </summary>
    public abstract class ConfigBase
    {
        public virtual ConfigValidationResult Validate()
        {
            return new ConfigValidationResult();
        }
    }

    /// <summary>
    /// 配置验证结果
    /// </summary>
    public class ConfigValidationResult
    {
        public List<string> Errors { get; } = new List<string>();
        public bool IsValid => Errors.Count == 0;
        public void AddError(string error) => Errors.Add(error);
    }

    public class ConfigChangedEventArgs : EventArgs
    {
        public string ConfigType { get; init; } = string.Empty;
    }

    /// <summary>
    /// 配置管理器
    /// </summary>
    public class ConfigManager
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { IncludeFields = true, WriteIndented = true };
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly ConcurrentDictionary<string, object> _cache = new();
        public static ConfigManager Instance { get; } = new ConfigManager();
        public event EventHandler<ConfigChangedEventArgs>? ConfigChanged;

        /// <summary>
        /// 读取配置，文件不存在时以默认值创建
        /// </summary>
        public async Task<T> GetOrCreateConfigAsync<T>(string path, Func<T> createDefault, bool useCache) where T : class
        {
            if (File.Exists(path))
            {
                return LoadConfig<T>(path, useCache)!;
            }
            var config = createDefault();
            await SaveConfigAsync(path, config, useCache);
            return config;
        }

        /// <summary>
        /// 读取配置，文件不存在时返回null
        /// </summary>
        public T? LoadConfig<T>(string path, bool useCache) where T : class
        {
            if (useCache && _cache.TryGetValue(path, out var cached))
            {
                return (T)cached;
            }
            if (!File.Exists(path))
            {
                return null;
            }
            var config = JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions)!;
            if (useCache)
            {
                _cache[path] = config;
            }
            return config;
        }

        /// <summary>
        /// 保存配置并通知配置变更
        /// </summary>
        public async Task SaveConfigAsync<T>(string path, T config, bool useCache) where T : class
        {
            if (config is ConfigBase configBase)
            {
                foreach (var error in configBase.Validate().Errors)
                {
                    _logger.Warn($"配置{path}验证失败：{error}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(config, JsonOptions));
            if (useCache)
            {
                _cache[path] = config;
            }
            ConfigChanged?.Invoke(this, new ConfigChangedEventArgs { ConfigType = Path.GetFileNameWithoutExtension(path) });
        }
    }
}
