/*
 * Keeps rolling min, max, average and last value over a stream of samples. It splits the stream
 * into portions and remembers the statistics of the last few completed portions. Add is the one
 * entry point: it raises BeforeAdd, applies the start-up skip, turns the raw item into a number
 * through GetValue, asks IsPortionFull whether the portion is complete, and folds finished
 * portions into the results. The time-based subclasses measure gaps between timestamps and close
 * portions by elapsed time, while DoubleFlowStatistics takes values as they are and closes
 * portions by count. All state is guarded by ObjLocker, and the subclass hooks run inside Add's
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CydaTra.Stat {
	public abstract class BaseFlowStatistics<T> {
		protected BaseFlowStatistics(int analysePortions = 5, int skipFirstMs = 0) {
			lock (ObjLocker) {
				SkipFirstMs = skipFirstMs;
				AnalysePortions = analysePortions;
			}
		}
		protected readonly int SkipFirstMs;
		protected readonly int AnalysePortions;
		protected readonly object ObjLocker = new object();
		protected int PortionIndexOfItems;
		protected T PortionFirstItemRawValue;
		private double _portionMaxValue;
		private double _portionMinValue;
		private double _portionAvgValue;
		private readonly Queue<double> _portionsMaxValuesQueue = new Queue<double>(5);
		private readonly Queue<double> _portionsMinValuesQueue = new Queue<double>(5);
		private readonly Queue<double> _portionsAvgValuesQueue = new Queue<double>(5);
		private int _lastAddTicks;
		private bool? _skipFirstMsActivated;
		private int _skipFirstMsTicks;
		protected abstract double? GetValue(T rawValue);
		protected abstract bool IsPortionFull(T rawValue);
		protected abstract void BaseClear();
		private double _min;
		public double Min {
			get {
				lock (ObjLocker) {
					return _min;
				}
			}
		}
		private double _max;
		public double Max {
			get {
				lock (ObjLocker) {
					return _max;
				}
			}
		}
		private double _avg;
		public double Avg {
			get {
				lock (ObjLocker) {
					return _avg;
				}
			}
		}
		private double _last;
		public double Last {
			get {
				lock (ObjLocker) {
					return _last;
				}
			}
		}
		/// <summary>
		/// Raised under the lock before the skip check, so handlers see every raw item, including
		/// items that are later skipped or that GetValue turns into null.
		/// </summary>
		protected event Action<T> BeforeAdd;
		private void RaiseBeforeAdd(T rawValue) {
			var handler = BeforeAdd;
			if (handler != null) {
				handler(rawValue);
			}
		}
		public void Add(T rawValue) {
			lock (ObjLocker) {
				RaiseBeforeAdd(rawValue);
				if (ShouldSkip()) {
					return;
				}
				// A null from GetValue drops the item without touching Last or the idle timestamp;
				// the time-based subclasses return null for the first timestamp after creation or
				// Clear.
				var val = GetValue(rawValue);
				if (val == null) {
					return;
				}
				var dVal = val.Value;
				_portionAvgValue += dVal;
				_last = dVal;
				// The first value of a portion seeds its min and max, and its raw item becomes the
				// reference that IsPortionFull measures from.
				if (PortionIndexOfItems == 0) {
					_portionMinValue = dVal;
					_portionMaxValue = dVal;
					PortionFirstItemRawValue = rawValue;
				} else {
					if (_portionMinValue > dVal) {
						_portionMinValue = dVal;
					}
					if (_portionMaxValue < dVal) {
						_portionMaxValue = dVal;
					}
				}
				PortionIndexOfItems += 1;
				if (IsPortionFull(rawValue)) {
					// The running sum becomes the portion mean, so every completed portion counts
					// equally in Avg whatever its number of items.
					_portionAvgValue /= PortionIndexOfItems;
					// History is trimmed to AnalysePortions minus one, so history plus the current
					// portion never exceeds AnalysePortions; e.g. with 5 portions, stored means
					// 10, 20, 30, 40 and a current mean of 50 give Avg = 150 / 5 = 30.
					while (_portionsAvgValuesQueue.Count >= AnalysePortions) {
						_portionsAvgValuesQueue.Dequeue();
						_portionsMinValuesQueue.Dequeue();
						_portionsMaxValuesQueue.Dequeue();
					}
					var mean = _portionsAvgValuesQueue.Count + 1;
					var sum = _portionAvgValue + _portionsAvgValuesQueue.Sum();
					_avg = (sum/mean);
					_min = _portionsMinValuesQueue.Concat(new[] {
						_portionMinValue
					}).Min();
					_max = _portionsMaxValuesQueue.Concat(new[] {
						_portionMaxValue
					}).Max();
					_portionsAvgValuesQueue.Enqueue(_portionAvgValue);
					_portionsMinValuesQueue.Enqueue(_portionMinValue);
					_portionsMaxValuesQueue.Enqueue(_portionMaxValue);
					PortionIndexOfItems = 0;
					_portionAvgValue = 0;
					_portionMinValue = 0;
					_portionMaxValue = 0;
				} else {
					// Between completions Max and Min only widen toward the open portion's
					// extremes, except before the first completed portion, when they simply mirror
					// it; Avg changes only when a portion closes.
					if (_max < _portionMaxValue || _portionsMaxValuesQueue.Count == 0) {
						_max = _portionMaxValue;
					}
					if (_min > _portionMinValue || _portionsMinValuesQueue.Count == 0) {
						_min = _portionMinValue;
					}
				}
				// Only accepted values refresh this timestamp, which IsStatisticsActual uses to
				// judge staleness.
				_lastAddTicks = Environment.TickCount;
			}
		}
		public void Clear() {
			lock (ObjLocker) {
				_portionsAvgValuesQueue.Clear();
				_portionsMinValuesQueue.Clear();
				_portionsMaxValuesQueue.Clear();
				PortionIndexOfItems = 0;
				PortionFirstItemRawValue = default(T);
				_portionAvgValue = 0;
				_portionMinValue = 0;
				_portionMaxValue = 0;
				_lastAddTicks = 0;
				_avg = 0;
				_max = 0;
				_min = 0;
				_skipFirstMsActivated = null;
				BaseClear();
			}
		}
		/// <summary>
		/// True only while the last accepted value is younger than actualPeriodMs and at least one
		/// portion has completed.
		/// </summary>
		public bool IsStatisticsActual(int actualPeriodMs = 5000) {
			lock (ObjLocker) {
				return Environment.TickCount - _lastAddTicks < actualPeriodMs && _portionsAvgValuesQueue.Count > 0;
			}
		}
		/// <summary>
		/// With SkipFirstMs above zero, the first call records the start tick and every later call
		/// within SkipFirstMs of it is skipped; a negative difference ends the skip early, and
		/// Clear resets the state to null so skipping starts again.
		/// </summary>
		private bool ShouldSkip() {
			if (_skipFirstMsActivated == null) {
				if (SkipFirstMs > 0) {
					_skipFirstMsActivated = true;
					_skipFirstMsTicks = Environment.TickCount;
					return true;
				}
				_skipFirstMsActivated = false;
			} else if (_skipFirstMsActivated == true) {
				var dif = Environment.TickCount - _skipFirstMsTicks;
				if (dif <= SkipFirstMs && dif >= 0) {
					return true;
				}
				_skipFirstMsActivated = false;
			}
			return false;
		}
	}
	public class DateTimeFlowStatistics : BaseFlowStatistics<DateTime> {
		private readonly double _portionAnalyseWindowMs;
		/// <summary>
		/// Avg here is the mean gap in milliseconds, so an average of 40 ms gives 25; an average of
		/// zero gives 0.
		/// </summary>
		public double Fps {
			get {
				var ms = Avg;
				if (ms > 0) {
					return 1000/ms;
				}
				return 0;
			}
		}
		public DateTimeFlowStatistics(double analyseWindowMs = 5000, int analysePortions = 5, int skipFirstMs = 0)
			: base(analysePortions, skipFirstMs) {
			lock (ObjLocker) {
				// Portion length in milliseconds, e.g. 5000 / 5 = 1000 ms, never below 1.
				_portionAnalyseWindowMs = analyseWindowMs/analysePortions;
				if (_portionAnalyseWindowMs < 1) {
					_portionAnalyseWindowMs = 1;
				}
			}
		}
		private DateTime _lastValueTicks;
		/// <summary>
		/// Returns the milliseconds since the previous timestamp; the first timestamp and any
		/// timestamp that goes backwards produce null, but each one still becomes the new
		/// reference.
		/// </summary>
		protected override double? GetValue(DateTime rawValue) {
			double? dif = null;
			if (_lastValueTicks != default(DateTime)) {
				var ts = rawValue - _lastValueTicks;
				dif = ts.TotalMilliseconds;
			}
			if (dif != null && dif < 0) {
				dif = null;
			}
			_lastValueTicks = rawValue;
			return dif;
		}
		protected override bool IsPortionFull(DateTime rawValue) {
			// Measured from the first timestamp in the current portion that produced a value.
			return (rawValue - PortionFirstItemRawValue).TotalMilliseconds >= _portionAnalyseWindowMs;
		}
		protected override void BaseClear() {
			_lastValueTicks = default(DateTime);
		}
	}
	public class DoubleFlowStatistics : BaseFlowStatistics<double> {
		private int _maxElementsCount;
		public int MaxElementsCount {
			get {
				lock (ObjLocker) {
					return _maxElementsCount;
				}
			}
			set {
				lock (ObjLocker) {
					_maxElementsCount = value;
					// Per-portion item count by integer division, never below 1: 125 / 5 = 25,
					// while 3 / 5 = 0 is raised to 1. A smaller value set mid-portion closes that
					// portion on the next Add, because IsPortionFull uses >=.
					_portionMaxElementsCount = _maxElementsCount/AnalysePortions;
					if (_portionMaxElementsCount < 1) {
						_portionMaxElementsCount = 1;
					}
				}
			}
		}
		private int _portionMaxElementsCount;
		public DoubleFlowStatistics(int maxElementsCount, int analysePortions = 5, int skipFirstMs = 0)
			: base(analysePortions, skipFirstMs) {
			lock (ObjLocker) {
				MaxElementsCount = maxElementsCount;
			}
		}
		protected override double? GetValue(double rawValue) {
			return rawValue;
		}
		protected override bool IsPortionFull(double rawValue) {
			return PortionIndexOfItems >= _portionMaxElementsCount;
		}
		protected override void BaseClear() {
		}
	}
	/// <summary>
	/// Uses the same interval scheme as DateTimeFlowStatistics but for integer tick readings, and
	/// it passes no skip period to the base.
	/// </summary>
	public class TickCountFlowStatistics : BaseFlowStatistics<int> {
		private readonly double _portionAnalyseWindowMs;
		public TickCountFlowStatistics(double analyseWindowMs = 5000, int analysePortions = 5)
			: base(analysePortions) {
			lock (ObjLocker) {
				_portionAnalyseWindowMs = analyseWindowMs/analysePortions;
				if (_portionAnalyseWindowMs < 1) {
					_portionAnalyseWindowMs = 1;
				}
			}
		}
		private int _lastValueTicks;
		protected override double? GetValue(int rawValue) {
			double? dif = null;
			// Zero counts as no previous reading, so a reading of exactly 0 never starts an
			// interval.
			if (_lastValueTicks != 0) {
				dif = rawValue - _lastValueTicks;
			}
			if (dif != null && dif < 0) {
				dif = null;
			}
			_lastValueTicks = rawValue;
			return dif;
		}
		protected override bool IsPortionFull(int rawValue) {
			return rawValue - PortionFirstItemRawValue >= _portionAnalyseWindowMs;
		}
		protected override void BaseClear() {
			_lastValueTicks = 0;
		}
	}
}
