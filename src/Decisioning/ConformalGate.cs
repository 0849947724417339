namespace CyteBex.Core.Decisioning;

/// <summary>A split-conformal prediction set over {Benign, Threat} (SPEC §7.8).</summary>
public readonly record struct PredictionSet(bool Benign, bool Threat)
{
    /// <summary>True when exactly one class is in the set — a confident selection.</summary>
    public bool IsConfident => Benign != Threat;

    /// <summary>True when both classes are in the set (abstain) or neither is (reject) —
    /// either way the Forest disagrees with itself and defers/escalates.</summary>
    public bool IsUncertain => Benign == Threat;
}

/// <summary>
/// Split-conformal calibration over the Random Forest's two-class probabilities
/// (SPEC §7.8). A class is in the prediction set when its conformal p-value exceeds
/// that class's significance level. All feedback events form the calibration sample,
/// so the guarantee holds under the base rate of suspicious-but-benign activity on a
/// home network (SPEC §14.3).
///
/// Until a class has at least 20 calibration points, the guarantee has nothing to
/// stand on and that class is left out of the set.
/// </summary>
public sealed class ConformalGate
{
    private const int MinCalibrationPerClass = 20;
    private readonly int _window;
    private readonly double _benignSignificance;
    private readonly double _threatSignificance;

    // Nonconformity of a calibration point for a class = 1 − that class's probability.
    private readonly Queue<double> _benignNonconformity = new();
    private readonly Queue<double> _threatNonconformity = new();

    public ConformalGate(int window = 500, double benignSignificance = 0.02, double threatSignificance = 0.10)
    {
        // Each class queue is trimmed to the window on its own. A window of at least 40 therefore
        // leaves ample room for the 20 points a class needs before it can enter the set.
        if (window < 40) throw new ArgumentOutOfRangeException(nameof(window));
        if (benignSignificance <= 0 || benignSignificance >= 1
            || threatSignificance <= 0 || threatSignificance >= 1)
        {
            throw new ArgumentException("Significance levels must be in (0, 1).");
        }

        _window = window;
        _benignSignificance = benignSignificance;
        _threatSignificance = threatSignificance;
    }

    public int BenignCalibrationCount => _benignNonconformity.Count;
    public int ThreatCalibrationCount => _threatNonconformity.Count;

    /// <summary>Adds one resolved event to the calibration sample.</summary>
    public void Calibrate(double threatProbability, bool wasThreat)
    {
        double p = Math.Clamp(threatProbability, 0.0, 1.0);
        Queue<double> queue = wasThreat ? _threatNonconformity : _benignNonconformity;
        // A benign event is stored as p and a threat event as 1 − p, the same per-class scores
        // PredictionSet compares against.
        queue.Enqueue(wasThreat ? 1.0 - p : p);
        while (queue.Count > _window) queue.Dequeue();
    }

    /// <summary>The conformal prediction set for a pending event.</summary>
    public PredictionSet PredictionSet(double threatProbability)
    {
        double p = Math.Clamp(threatProbability, 0.0, 1.0);
        // Benign nonconformity of this event is p; threat nonconformity is 1 − p.
        double pBenign = PValue(_benignNonconformity, p);
        double pThreat = PValue(_threatNonconformity, 1.0 - p);

        // Both flags true means abstain and both false means reject. With fewer than 20 stored
        // points a class stays out whatever its p-value.
        bool benign = _benignNonconformity.Count >= MinCalibrationPerClass
                      && pBenign > _benignSignificance;
        bool threat = _threatNonconformity.Count >= MinCalibrationPerClass
                      && pThreat > _threatSignificance;
        return new PredictionSet(benign, threat);
    }

    private static double PValue(Queue<double> calibration, double nonconformity)
    {
        // PredictionSet never relies on this value, because an empty queue already fails its count
        // check.
        if (calibration.Count == 0) return 1.0;
        int atLeastAsStrange = 0;
        foreach (double value in calibration)
        {
            // Ties count as at least as strange, so an equal score raises the p-value rather than
            // lowering it.
            if (value >= nonconformity) atLeastAsStrange++;
        }

        // The +1 counts the test point itself, so the p-value is never zero. With 99 stored points
        // and 4 at least as large, (4 + 1) / 100 = 0.05. A full 500-point window bottoms out at
        // 1/501, about 0.002, which is below both default significance levels.
        return (atLeastAsStrange + 1.0) / (calibration.Count + 1.0);
    }
}
