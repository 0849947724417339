namespace CyteBex.Core.Learning.Anomaly;

/// <summary>
/// What the detector saw this time: each member's view and the final score. Sequence is null when no
/// event order was supplied. Everything here lives in [0, 1], higher meaning more anomalous.
/// </summary>
public sealed record AnomalyBreakdown(
    double HalfSpaceTrees,   // multi-dimensional structure not seen before
    double ScalarMax,        // worst single robust z-score or EWMA divergence
    double? Sequence,        // how unusual the order of events is (absent when no order was supplied)
    double Acute,            // the blend, before the anomaly likelihood transform
    double Temporal,         // likelihood of the blended score relative to recent history
    double Novelty);         // magnitude that something changed at all
