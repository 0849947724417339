using System;

namespace CyteBex.Core.Learning.Anomaly;

/// <summary>
/// Worked verdict: a weighted average of 0.2 and a loudest dimension of 0.9 give max(0.2, 0.9 × 0.4
/// = 0.36) = 0.36. The settings are init-only, so a variant is made with a with-expression.
/// </summary>
public sealed record AnomalyEnsembleOptions
{
    /// <summary>Number of half-space trees in the ensemble.</summary>
    public int HalfSpaceTreeCount { get; init; } = 25;

    /// <summary>Maximum depth of each tree.</summary>
    public int HalfSpaceTreeDepth { get; init; } = 8;

    /// <summary>Sliding-window length used by each tree for novelty estimation.</summary>
    public int HalfSpaceWindowSize { get; init; } = 250;

    /// <summary>Random seed used when building the trees.</summary>
    public int HalfSpaceSeed { get; init; } = 1;

    /// <summary>Length of the categorical n-gram used by <see cref="SequenceAnomalyDetector"/>.</summary>
    public int SequenceNgramSize { get; init; } = 4;

    /// <summary>
    /// How much of the final ensemble verdict the loudest single dimension is
    /// allowed to carry on its own, as a fraction of one.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The ensemble averages its dimensions, which is the right thing most of
    /// the time: most metrics are within normal range and should pull the
    /// verdict back down. But a single loud dimension — something never seen
    /// before — must not be outvoted by many calm ones.
    /// </para>
    /// <para>
    /// So the verdict is <c>max(weighted_avg, loudest_dimension × LoudestMemberWeight)</c>.
    /// A value of 0 gives the pure-average behaviour.
    /// </para>
    /// </remarks>
    public double LoudestMemberWeight { get; init; } = 0.4;
}
