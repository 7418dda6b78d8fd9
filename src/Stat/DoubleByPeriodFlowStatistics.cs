using System;
using System.Linq;
namespace CydaTra.Stat {
	public class DoubleByPeriodFlowStatistics : DoubleFlowStatistics {
		private readonly double _analyseWindowMs;
		private readonly double _defaultAvgFps;
		private double _avgFps;
		private readonly DateTimeFlowStatistics _fpsStatistic;
		/// <param name="analyseWindowMs">
		/// Продолжительность окна для анализа колличества элементов
		/// </param>
		/// <param name="defaultAvgFps">
		/// Значение ожидаемой средней частты для подсчета колличества элементов,
		/// если не будет определено значение
		/// </param>
		/// <param name="analysePortions">
		/// На сколько порций будет разделена продолжительность - 
		/// определяет попорционный анализ статистики
		/// </param>
		/// <param name="skipFirstMs">
		/// Столько первых милисекунд будут пропущены для анализа статистики
		/// </param>
		public DoubleByPeriodFlowStatistics(double analyseWindowMs = 5000, double defaultAvgFps = 25, int analysePortions = 5, int skipFirstMs = 0)
			: base(CalcMaxElementsCount(analyseWindowMs, defaultAvgFps), analysePortions, skipFirstMs) {
			_analyseWindowMs = analyseWindowMs;
			_defaultAvgFps = defaultAvgFps;
			BeforeAdd += OnBeforeAdd;
			_fpsStatistic = new DateTimeFlowStatistics(analyseWindowMs, analysePortions, skipFirstMs);
		}
		private static int CalcMaxElementsCount(double analyseWindowMs, double fps) {
			var res = (int)Math.Round(analyseWindowMs/(1000/fps));
			if (res < 2) {
				res = 2;
			}
			return res;
		}
		private void OnBeforeAdd(double d) {
			_fpsStatistic.Add(DateTime.UtcNow);
			_avgFps = _fpsStatistic.IsStatisticsActual((int)_analyseWindowMs) ? _fpsStatistic.Fps : _defaultAvgFps;
			var maxElementsCount = CalcMaxElementsCount(_analyseWindowMs, _avgFps);
			var curMaxElementsCount = MaxElementsCount;
			var maxtestValue = Math.Max(2, curMaxElementsCount*0.1);
			if (Math.Abs(curMaxElementsCount - maxElementsCount) > maxtestValue) {
				MaxElementsCount = maxElementsCount;
			}
		}
	}
}
