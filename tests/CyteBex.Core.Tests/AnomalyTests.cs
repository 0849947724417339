using CyteBex.Core.Learning.Anomaly;

namespace CyteBex.Core.Tests;

public sealed class AnomalyTests
{
    private static Dictionary<string, double> Features(double bytes, double peers) =>
        new() { ["Bytes"] = bytes, ["Peers"] = peers };

    [Fact]
    public void OutlierScoresWellAboveATypicalObservation()
    {
        var ensemble = new AnomalyEnsemble();
        for (var i = 0; i < 600; i++)
        {
            ensemble.Observe(Features(1000 + i % 7 * 10, 3 + i % 2));
        }

        var typical = ensemble.Observe(Features(1030, 3), learn: false);
        var outlier = ensemble.Observe(Features(90_000, 40), learn: false);

        Assert.True(typical < 30, $"typical {typical}");
        Assert.True(outlier > typical + 40, $"outlier {outlier} vs typical {typical}");
        Assert.Equal(1, ensemble.LastBreakdown.ScalarMax);
        Assert.Equal(602, ensemble.Observations);
    }

    [Fact]
    public void DetectorsStayQuietUntilWarmedUp()
    {
        var robust = new RobustZScore();
        var ewma = new DualWindowEwma();
        var likelihood = new AnomalyLikelihood();
        var scaler = new OnlineMinMaxScaler();
        var trees = new HalfSpaceTrees(windowSize: 50);
        for (var i = 0; i < 29; i++)
        {
            robust.Observe(i % 3);
            ewma.Observe(i % 3);
            likelihood.Observe(0.1);
            if (i < 19) scaler.Learn(Features(i, i));
            trees.Learn(Features(0.5, 0.5));
        }
        ewma.Observe(500);

        Assert.Equal(0, robust.Anomaly(1_000));
        Assert.Equal(0, ewma.Anomaly());
        Assert.Equal(0, likelihood.Process(1));
        Assert.Equal(0.5, scaler.Transform(Features(0, 100))["Bytes"]);
        Assert.Equal(0, trees.Score(Features(0.99, 0.01)));

        robust.Observe(1);
        Assert.Equal(1, robust.Anomaly(1_000));
    }

    [Fact]
    public void UnseenEventOrderIsSurprising()
    {
        var sequence = new SequenceSurprisal(n: 3);
        string[] routine = [.. Enumerable.Range(0, 30).Select(i => $"step{i}")];
        sequence.Observe(routine);

        Assert.Equal(0, sequence.ScoreSequence(routine[..6]));
        Assert.Equal(1, sequence.ScoreSequence(["step5", "step1", "step9", "step2"]));
        Assert.Equal(0, sequence.ScoreSequence(["step5", "step1"]));
    }
}
