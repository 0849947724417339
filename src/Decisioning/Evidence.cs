namespace CyteBex.Core.Decisioning;

/// <summary>
/// One piece of evidence about a threat: a probability the event is malicious
/// (0.5 = no information) from a source that is only so reliable (0 = ignore it,
/// 1 = fully trust it). Unreliable evidence is discounted toward "no information"
/// rather than being allowed to dominate the verdict.
/// </summary>
public sealed record Evidence(string Source, double Probability, double Reliability);

/// <summary>Combined probability plus the per-source breakdown behind it.</summary>
public sealed record FusionResult(double Probability, IReadOnlyList<EvidenceContribution> Contributions);

/// <summary>One source's signed pull on the overall verdict, in log-odds.</summary>
public sealed record EvidenceContribution(string Source, double LogOddsShift);

/// <summary>
/// Discounted Bayesian fusion of independent evidence. Each source contributes
/// its probability's log-odds relative to the prior, scaled by its reliability;
/// contributions add, so agreement compounds and a single weak or unreliable
/// source cannot flip the verdict on its own.
/// </summary>
public sealed class EvidenceFusion
{
    /// <summary>Probabilities are clamped to <c>[0.0001, 0.9999]</c> so a saturated source cannot produce infinite log-odds.</summary>
    private const double ProbabilityClamp = 0.0001;

    private readonly double _priorLogit;

    public EvidenceFusion(double prior = 0.5)
    {
        // Logit of 0 or 1 is infinite, so the prior must lie strictly between them.
        if (prior is <= 0 or >= 1) throw new ArgumentOutOfRangeException(nameof(prior));
        _priorLogit = Logit(prior);
    }

    public FusionResult Fuse(IReadOnlyList<Evidence> evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        // Starting from the prior's log-odds means empty evidence returns the prior itself.
        double score = _priorLogit;
        var contributions = new List<EvidenceContribution>(evidence.Count);

        foreach (var item in evidence)
        {
            var reliability = Math.Clamp(item.Reliability, 0, 1);
            // Zero-reliability evidence is still listed, with a zero shift, so contributions stay
            // one per input and in input order.
            if (reliability <= 0)
            {
                contributions.Add(new EvidenceContribution(item.Source, 0));
                continue;
            }

            var probability = Math.Clamp(item.Probability, ProbabilityClamp, 1 - ProbabilityClamp);
            // Only the distance from the prior counts. With prior 0.5, probability 0.9 (log-odds
            // about 2.20) at reliability 0.5 shifts the score by about 1.10, and a probability
            // equal to the prior shifts nothing.
            var shift = reliability * (Logit(probability) - _priorLogit);
            score += shift;
            contributions.Add(new EvidenceContribution(item.Source, shift));
        }

        return new FusionResult(Sigmoid(score), contributions);
    }

    /// <summary>
    /// The fused verdict as a 0-100 score, the same scale the deterministic
    /// engines use.
    /// </summary>
    public double FuseToScore(IReadOnlyList<Evidence> evidence) => Fuse(evidence).Probability * 100;

    private static double Logit(double p) => Math.Log(p / (1 - p));

    private static double Sigmoid(double z) => 1 / (1 + Math.Exp(-z));
}
