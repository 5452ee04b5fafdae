/*
 * Stand-in for the host's event bus (SolleRa.Events) and logger facade (SolleRa.Logger): topics
 * with typed handlers, published in place or on the thread pool, and log lines passed on to NLog.
 */
using System.Collections.Concurrent;

namespace SolleRa.Events
{
    /// <summary>
    /// 事件中心
    /// </summary>
    public class EventCenter
    {
        private readonly ConcurrentDictionary<string, List<Delegate>> _handlers = new();
        public static EventCenter Instance { get; } = new EventCenter();

        public void Subscribe<T>(string topic, Action<T> handler)
        {
            var handlers = _handlers.GetOrAdd(topic, _ => new List<Delegate>());
            lock (handlers) handlers.Add(handler);
        }

        /// <summary>
        /// 发布事件，isAsync为true时在线程池中调用订阅者
        /// </summary>
        public void Publish<T>(string topic, T payload, bool isAsync)
        {
            if (!_handlers.TryGetValue(topic, out var handlers)) return;
            Action<T>[] targets;
            lock (handlers) targets = handlers.OfType<Action<T>>().ToArray();
            foreach (var handler in targets)
            {
                if (isAsync) Task.Run(() => handler(payload));
                else handler(payload);
            }
        }
    }
}

namespace SolleRa.Logger
{
    public static class Log
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetLogger("SolleRa");
        public static void Debug(string message) => Logger.Debug(message);
    }
}
