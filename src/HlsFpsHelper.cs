namespace CydaTra
{
    using System;
    using Stat;

    /// <summary>
    ///     Расчет среднего FPS за период.
    /// </summary>
    internal class HlsFpsHelper
    {
        private const double MinFps = 1;

        private const double MaxFps = 30;

        private const double MilisecondsInSecond = 1000.0;

        private readonly double _minFps;

        private readonly double _maxFps;

        private readonly double _meanFps;

        private readonly DateTimeFlowStatistics _timeFlowStatistics;

        /// <summary>
        /// Создать калькулятор FPS
        /// </summary>
        /// <param name="meanFps">FPS который будет использоваться если нет достаточно информации для вычисления</param>
        /// <param name="minFps">Минимально возможное значение FPS</param>
        /// <param name="maxFps">Максимально возможное значение FPS</param>
        public HlsFpsHelper(double meanFps, double minFps = MinFps, double maxFps = MaxFps)
        {
            _minFps = minFps;
            _maxFps = maxFps;
            _meanFps = meanFps;
            _timeFlowStatistics = new DateTimeFlowStatistics(5000, 5);
        }

        /// <summary>
        ///     Добавить информацию о новом меременном интерваме кадров
        /// </summary>
        /// <param name="dateTime"> время кадра в UTC. Формат System.DateTime. </param>
        public void AddTime(DateTime dateTime)
        {
            _timeFlowStatistics.Add(dateTime);
        }

        /// <summary>
        ///     Получить скорректированный средний интернал межлу кадрами в милисекундах
        /// </summary>
        /// <returns> Интервал в милисекундах</returns>
        public double GetAvgFramesIntervalMs()
        {
            return MilisecondsInSecond / GetNormalizedAvgFps();
        }

        private double GetNormalizedAvgFps()
        {
            double avgDifferenceBetweenFrames = _timeFlowStatistics.Avg;
            double avgFps = avgDifferenceBetweenFrames > 0
                                ? MilisecondsInSecond / avgDifferenceBetweenFrames
                                : _meanFps;
            // применяем нормализацию
            return Math.Max(Math.Min(avgFps, _maxFps), _minFps);
        }
    }
}
