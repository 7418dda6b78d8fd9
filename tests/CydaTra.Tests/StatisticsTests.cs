/*
 * Tests flow statistics collectors that fill a window split into portions and report average,
 * minimum, maximum and, for time stamps, a rate. Each test adds values, then checks the figures
 * after a portion closes, after clearing, after a skip period or after a resize.
 */
using CydaTra.Stat;
using Xunit;

namespace CydaTra.Tests;

public class StatisticsTests
{
    [Fact]
    public void DateTimeStatisticsAverageIntervalsOverPortions()
    {
        // A 1 s window in 5 portions: a portion closes once it spans 200 ms.
        var stats = new DateTimeFlowStatistics(1000, 5);
        var t0 = DateTime.UtcNow;
        foreach (var ms in new[] { 0, 50, 100, 150, 200, 250 })
            stats.Add(t0.AddMilliseconds(ms));
        // Six stamps 50 ms apart give five 50 ms gaps, so 1000 / 50 yields 20 per second.
        Assert.Equal((50.0, 50.0, 50.0, 20.0), (stats.Avg, stats.Min, stats.Max, stats.Fps));
        foreach (var ms in new[] { 350, 450, 550 })
            stats.Add(t0.AddMilliseconds(ms));
        // Three 100 ms gaps are expected to raise the average to 75, while the minimum stays 50.
        Assert.Equal((75.0, 50.0, 100.0), (stats.Avg, stats.Min, stats.Max));
        Assert.True(stats.IsStatisticsActual());

        stats.Clear();
        Assert.Equal((0.0, 0.0), (stats.Avg, stats.Fps));
        Assert.False(stats.IsStatisticsActual());
    }

    [Fact]
    public void DoubleAndTickCountStatisticsCloseTheirPortions()
    {
        // 10 elements in 5 portions: two values a portion.
        var doubles = new DoubleFlowStatistics(10, 5);
        doubles.Add(1);
        // One value fills no portion yet, so the figures are not yet current.
        Assert.False(doubles.IsStatisticsActual());
        doubles.Add(3);
        Assert.Equal((2.0, 1.0, 3.0), (doubles.Avg, doubles.Min, doubles.Max));
        doubles.Add(5);
        doubles.Add(7);
        Assert.Equal((4.0, 1.0, 7.0), (doubles.Avg, doubles.Min, doubles.Max));

        var ticks = new TickCountFlowStatistics(1000, 5);
        foreach (var tick in new[] { 1000, 1100, 1200, 1300 })
            ticks.Add(tick);
        Assert.Equal(100.0, ticks.Avg);
    }

    [Fact]
    public void FirstMillisecondsAreSkipped()
    {
        // Values that arrive in the first 200 ms are dropped, so the two 100s must not reach the
        // average.
        var stats = new DoubleFlowStatistics(2, 1, skipFirstMs: 200);
        stats.Add(100);
        stats.Add(100);
        Assert.False(stats.IsStatisticsActual());
        Thread.Sleep(300);
        stats.Add(4);
        stats.Add(6);
        // (4 + 6) / 2 = 5 shows that the earlier 100s were left out.
        Assert.Equal(5.0, stats.Avg);
    }

    [Fact]
    public void ByPeriodStatisticsResizeTheirWindowToTheMeasuredRate()
    {
        // 5 s at the default 25 fps: 125 elements.
        var stats = new DoubleByPeriodFlowStatistics(5000, 25, 5);
        Assert.Equal(125, stats.MaxElementsCount);
        var until = DateTime.UtcNow.AddMilliseconds(1300);
        while (DateTime.UtcNow < until)
        {
            stats.Add(1);
            Thread.Sleep(10);
        }
        // About 100 values a second were measured: the window grows toward 500.
        Assert.InRange(stats.MaxElementsCount, 150, 600);
    }
}
