/*
 * Stand-in for the S7 PLC library (SolleRa.S7), a device that can't be had here. Node values live
 * in memory. The device side, SetValue and GetValue, plays the PLC: a changed value calls that
 * node's watchers, and a value the code writes can be read back.
 */
using SolleRa.S7.WatchModel;
using System.Collections.Concurrent;

namespace SolleRa.S7.WatchModel
{
    public class S7PlcNode
    {
        public string Key { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
    }
}

namespace SolleRa.S7
{
    public class S7PlcConfig
    {
        private S7Plc? _plc;
        public string Name { get; set; } = string.Empty;
        public List<S7PlcNode> Nodes { get; set; } = new List<S7PlcNode>();
        public S7PlcNode? GetNode(string key) => Nodes.FirstOrDefault(n => n.Key == key);
        public S7Plc GetPlc() => _plc ??= new S7Plc(Name);
    }

    public class S7Plc
    {
        private readonly ConcurrentDictionary<string, object> _values = new();
        private readonly ConcurrentDictionary<string, List<Action<object>>> _watchers = new();
        public S7Plc(string name) => Name = name;
        public string Name { get; }
        public bool IsConnected { get; private set; }
        public bool IsRunning => IsConnected;

        public Task ConnectAsync(int retryTimes)
        {
            IsConnected = true;
            return Task.CompletedTask;
        }

        public void Watch(S7PlcNode node, Action<object> onChanged) => _watchers.GetOrAdd(node.Key, _ => new List<Action<object>>()).Add(onChanged);

        public void WriteNode(S7PlcNode node, object value) => SetValue(node.Key, value);

        /// <summary>
        /// 设备端：设置节点值，值变化时通知监听者
        /// </summary>
        public void SetValue(string key, object value)
        {
            if (_values.TryGetValue(key, out var old) && Equals(old, value)) return;
            _values[key] = value;
            if (_watchers.TryGetValue(key, out var watchers))
            {
                foreach (var watcher in watchers.ToArray()) watcher(value);
            }
        }

        /// <summary>
        /// 设备端：读取节点值
        /// </summary>
        public object? GetValue(string key) => _values.TryGetValue(key, out var value) ? value : null;
    }
}
