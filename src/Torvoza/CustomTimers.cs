/*
 * Keeps a process-wide, name-keyed registry of System.Timers timers whose callbacks run through
 * Immediately, which logs any exception under the timer's name instead of letting it escape. Add
 * replaces and disposes any timer with the same key, Delete removes and disposes a timer, and Get
 * returns null for unknown keys. A new timer does not fire until Start is called.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 按名称管理的定时器，回调中的异常只记日志。
    /// </summary>
    public class CustomTimers
    {
        /// <summary>
        /// All reads and writes of this dictionary happen inside lock on it.
        /// </summary>
        private static readonly Dictionary<string, CustomTimers> _timers = new Dictionary<string, CustomTimers>();
        private readonly Timer _timer;
        private readonly string _key;
        private readonly object _state;
        private readonly Action<object> _callback;

        private CustomTimers(string key, object state, Action<object> callback, double interval, bool autoReset)
        {
            _key = key;
            _state = state;
            _callback = callback;
            _timer = new Timer(interval) { AutoReset = autoReset };
            // Elapsed is raised on a thread-pool thread, so with AutoReset true one timer's
            // callbacks can overlap when a run lasts longer than the interval.
            _timer.Elapsed += (sender, e) => Immediately();
        }

        public double Interval
        {
            get { return _timer.Interval; }
            set { _timer.Interval = value; }
        }

        public static CustomTimers Get(string key)
        {
            lock (_timers)
            {
                CustomTimers timer;
                return _timers.TryGetValue(key, out timer) ? timer : null;
            }
        }

        public static CustomTimers Add(string key, object state, Action<object> callback, double interval, bool autoReset)
        {
            // The new timer is built before the old one under the same key is deleted, so the old
            // timer is disposed and the key then points to the new one.
            CustomTimers timer = new CustomTimers(key, state, callback, interval, autoReset);
            Delete(key);
            lock (_timers)
            {
                _timers[key] = timer;
            }
            return timer;
        }

        public static void Delete(string key)
        {
            lock (_timers)
            {
                CustomTimers timer;
                if (_timers.TryGetValue(key, out timer))
                {
                    _timers.Remove(key);
                    timer._timer.Dispose();
                }
            }
        }

        public void Start()
        {
            _timer.Start();
        }

        /// <summary>
        /// 在当前线程立即执行一次回调。
        /// </summary>
        public void Immediately()
        {
            try
            {
                _callback(_state);
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog(_key, ex);
            }
        }
    }
}
