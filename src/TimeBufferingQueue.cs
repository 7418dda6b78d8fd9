/*
 * Delays incoming reference-counted items, such as frames, so they come out at steady intervals
 * matched to the measured input rate. Enqueue stamps each item with a planned dequeue time: the
 * previous plan plus the average input interval, nudged in small steps by a drift correction, or
 * reset to now plus the buffering delay when the plan drifts too far. Dequeue and HasData compare
 * these times with the caller's clock, drop overdue items and release one early when too long has
 * passed since the last dequeue. All public methods share one lock and take the current time as a
 * parameter.
 */
namespace CydaTra
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    using Stat;

    /// <summary>
    /// Pairs an item with its planned dequeue time. Copying goes through the item's own
    /// CreateReferencedCopy and keeps the time, and disposing disposes the item.
    /// </summary>
    public class ReferencedTimedData<T> : IReferencedData, IDisposable where T : IReferencedData
    {
        public readonly T Value;
        public readonly DateTime Time;

        public ReferencedTimedData(DateTime time, T value)
        {
            Value = value;
            Time = time;
        }

        public void Dispose()
        {
            Value.Dispose();
        }

        public IReferencedData CreateReferencedCopy()
        {
            return new ReferencedTimedData<T>(Time,
                                              (T) Value.CreateReferencedCopy());
        }
    }

    public class TimeBufferingQueue<T> where T : class, IReferencedData
    {
        private const double StatisticsDefaultFps = 30;
        private const double StatisticsWindowMs = 10 * 1000;
        private const int StatisticsSkipFirstMs = 1 * 1000;
        private const int StatisticsAnalysePortionsCnt = 5;

        private readonly int _maxQueueSize;
        private readonly int _initialBufferingDurationMs;

        private readonly Queue<ReferencedTimedData<T>> _queue = new Queue<ReferencedTimedData<T>>(StatisticsAnalysePortionsCnt);
        private readonly object _objLocker = new object();

        private double _avgIntervalMs = 1000/StatisticsDefaultFps;

        private double _bufferingDurationMs;
        private DateTime _previousDequeueTime;
        private readonly DoubleByPeriodFlowStatistics _correctionErrorMsStatistic
            = new DoubleByPeriodFlowStatistics(StatisticsWindowMs, StatisticsDefaultFps, StatisticsAnalysePortionsCnt, StatisticsSkipFirstMs);
        private DateTime _lastDequeueTime;
        private DateTime _lastEnqueueTime;
        private readonly DateTimeFlowStatistics _fpsStatistic
            = new DateTimeFlowStatistics(StatisticsWindowMs, StatisticsAnalysePortionsCnt, StatisticsSkipFirstMs);
        /// <summary>
        /// Drift in milliseconds still to be applied to planned times; positive moves them later
        /// and negative earlier.
        /// </summary>
        private double _needCorrectMs;

        public TimeBufferingQueue(DateTime now, int maxQueueSize = 5, int bufferingDurationMs = 100)
        {
            _maxQueueSize = maxQueueSize;
            _initialBufferingDurationMs = bufferingDurationMs;

            _lastDequeueTime = now;
            _lastEnqueueTime = now;
            _bufferingDurationMs = DetermineBufferingDuration();
        }

        /// <summary>
        /// The queue stores its own referenced copy, so the caller still owns data. When the queue
        /// is already at its maximum size, the oldest item is dropped and disposed.
        /// </summary>
        public void Enqueue(DateTime now, T data)
        {
            lock (_objLocker)
            {
                _fpsStatistic.Add(now);

                var isFpsStatusNormal = _fpsStatistic.IsStatisticsActual(5000);
                _avgIntervalMs = isFpsStatusNormal ? _fpsStatistic.Avg : 1000/StatisticsDefaultFps;

                _bufferingDurationMs = DetermineBufferingDuration();
                var nowPlusBuffering = now.AddMilliseconds(_bufferingDurationMs);

                var dequeueTime = DetermineDequeueTime(nowPlusBuffering);
                CorrectDequeueTime(nowPlusBuffering, ref dequeueTime);
                _previousDequeueTime = dequeueTime;

                // While the rate statistics are not actual, the item is planned at now plus the
                // buffering delay, though _previousDequeueTime keeps the corrected plan.
                if (!isFpsStatusNormal)
                {
                    dequeueTime = nowPlusBuffering;
                }

                var pair = new ReferencedTimedData<T>(dequeueTime,
                                                      (T) data.CreateReferencedCopy());

                var willDequeue = _queue.Count == _maxQueueSize;
                if (willDequeue)
                {
                    using (_queue.Dequeue())
                    {
                    }
                }

                _lastEnqueueTime = now;
                _queue.Enqueue(pair);
            }
        }

        public bool HasData(DateTime now)
        {
            lock (_objLocker)
            {
                var count = CountWithSmallerTime(now);
                if (count > 0)
                {
                    return true;
                }
                if (NeedDequeueBecauseTooMuchEnqueues(now))
                {
                    return true;
                }

                return false;
            }
        }

        public void Clear()
        {
            lock (_objLocker)
            {
                foreach (var pair in _queue)
                {
                    pair.Dispose();
                }

                _queue.Clear();
            }
        }

        public T Dequeue(DateTime now)
        {
            lock (_objLocker)
            {
                var count = CountWithSmallerTime(now);
                // dequeue trash
                for (; count > 1; count--)
                {
                    using (_queue.Dequeue())
                    {
                    }
                }

                // When several items are due, all but the last due one have already been disposed
                // from the front. The front item is then returned as a new referenced copy and the
                // queued holder is disposed. Null is returned when nothing is due and no early
                // release applies.
                if (count > 0 || NeedDequeueBecauseTooMuchEnqueues(now))
                {
                    using (var pair = _queue.Dequeue())
                    {
                        if (pair == null)
                        {
                            return null;
                        }

                        _lastDequeueTime = now;
                        return (T) pair.Value.CreateReferencedCopy();
                    }
                } 

                return null;
            }
        }

        /// <summary>
        /// Keeps the delay below what a full queue can hold. Example: at 20 ms per frame and size
        /// 5, 20*5*0.85 = 85 is under the default 100, so the delay becomes 20*5*0.75 = 75 ms; at
        /// 33.3 ms, 141.7 is not under 100, so 100 is kept.
        /// </summary>
        private double DetermineBufferingDuration()
        {
            if (_avgIntervalMs*_maxQueueSize*0.85 < _initialBufferingDurationMs)
            {
                return _avgIntervalMs*_maxQueueSize*0.75;
            }

            return _initialBufferingDurationMs;
        }

        /// <summary>
        /// The next time is planned as the previous plan plus one average interval. If that plan
        /// differs from now plus the delay by more than the delay itself, as at start or after a
        /// pause, the plan restarts at now plus the delay, and the drift statistics and pending
        /// correction are discarded.
        /// </summary>
        private DateTime DetermineDequeueTime(DateTime nowPlusBuffering)
        {
            var idealDequeueTime = _previousDequeueTime
                .AddMilliseconds(_avgIntervalMs);

            var diff = (nowPlusBuffering - idealDequeueTime).Duration();
            // time has passed second enqueue should be made
            // here is added first frame in queue
            if (diff.TotalMilliseconds > _bufferingDurationMs)
            {
                _previousDequeueTime = nowPlusBuffering
                    .AddMilliseconds(-_avgIntervalMs); // to prevent next frame added with wrong interval

                idealDequeueTime = nowPlusBuffering;

                _correctionErrorMsStatistic.Clear();
                _needCorrectMs = 0.0;
            }
            return idealDequeueTime;
        }

        /// <summary>
        /// Tracks how far planned times lead or lag now plus the delay. Once the statistics are
        /// actual and average at least 2 ms off, that average, negated, becomes the pending
        /// correction. Each item then takes a step of at most 10% of the interval and at least 2
        /// ms. Example: an interval of 33.3 ms and a pending -10 ms give a step of -3.33 ms,
        /// leaving -6.67 ms.
        /// </summary>
        private void CorrectDequeueTime(DateTime nowPlusBuffering, ref DateTime dequeueTime)
        {
            var statCorrectionMs = (_previousDequeueTime - nowPlusBuffering).TotalMilliseconds;
            _correctionErrorMsStatistic.Add(statCorrectionMs);

            if (_correctionErrorMsStatistic.IsStatisticsActual(5000) 
                && Math.Abs(_correctionErrorMsStatistic.Avg) >= 2 /* ms, min interval is 16 ms but it is too slow*/)
            {
                _needCorrectMs = -_correctionErrorMsStatistic.Avg;
                _correctionErrorMsStatistic.Clear();
            }

            var absNeedCorrectMs = Math.Abs(_needCorrectMs);
            if (absNeedCorrectMs < 2 /* ms, min interval is 16 ms but it is too slow*/)
            {
                return;
            }

            // 10% of frame interval
            var correctionMs = Math.Min(_avgIntervalMs*0.1, absNeedCorrectMs);
            correctionMs = Math.Max(correctionMs, 2);
            correctionMs *= Math.Sign(_needCorrectMs);
            dequeueTime = dequeueTime.AddMilliseconds(correctionMs);
            _needCorrectMs -= correctionMs;
        }

        private int CountWithSmallerTime(DateTime now)
        {
            return _queue.Count(pair => pair.Time <= now);
        }

        /// <summary>
        /// True when items are waiting, something was enqueued after the last dequeue, and more
        /// than the buffering delay has passed since that dequeue, measured as an absolute
        /// difference.
        /// </summary>
        private bool NeedDequeueBecauseTooMuchEnqueues(DateTime now)
        {
            if (_queue.Any() && _lastEnqueueTime > _lastDequeueTime)
            {
                var diff = (now - _lastDequeueTime).Duration();
                return diff.TotalMilliseconds > _bufferingDurationMs;
            }

            return false;
        }
    }
}
