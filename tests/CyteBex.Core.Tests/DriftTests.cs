using CyteBex.Core.Learning.Drift;

namespace CyteBex.Core.Tests;

public sealed class DriftTests
{
    private static readonly DateTimeOffset Start = new(2026, 1, 5, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void LevelShiftFiresOnceAndTheStreamAdaptsForTheWindow()
    {
        var governor = new DriftGovernor(adaptationWindow: TimeSpan.FromHours(1));
        var signals = new List<DriftSignal>();
        var at = Start;
        void Feed(double level, int count)
        {
            for (var i = 0; i < count; i++)
            {
                at = at.AddSeconds(10);
                if (governor.Observe("host:Rate", level + i % 3, at) is { } signal) signals.Add(signal);
            }
        }

        Feed(10, 100);
        Assert.Empty(signals);
        Feed(40, 40);
        Feed(90, 40);

        var drift = Assert.Single(signals);
        Assert.InRange(drift.ObservationsBeforeShift, 100, 110);
        Assert.True(governor.IsAdapting("host:Rate", at));
        Assert.False(governor.IsAdapting("host:Rate", at.AddHours(2)));
        Assert.Equal(1, governor.DriftCount("host:Rate"));
    }

    [Fact]
    public void PageHinkleyIgnoresNaN()
    {
        var detector = new PageHinkley();
        for (var i = 0; i < 40; i++) detector.Observe(i % 2);

        Assert.False(detector.Observe(double.NaN));
        Assert.Equal(40, detector.Count);
    }
}
