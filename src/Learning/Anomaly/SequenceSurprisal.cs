namespace CyteBex.Core.Learning.Anomaly;

/// <summary>
/// Sequence surprisal: the fraction of a segment's n-grams that the model has never seen. It can flag an
/// event order that is unusual even when every individual measurement looks fine.
///
/// This table decides whether an event order has been *seen*, not whether it is physically possible; a
/// genuinely new sequence scores 1.0. <see cref="AnomalyEnsemble"/> folds several views together so that an
/// unfamiliar sequence does not dominate the score by itself. Tokens the caller considers transient
/// (seconds, uptime, random request identifiers) must be dropped upstream.
/// </summary>
public sealed class SequenceSurprisal
{
    /// <summary>Cap on remembered n-grams; beyond it the oldest are forgotten.</summary>
    private const int MaxNgrams = 20_000;

    /// <summary>Below this many learned n-grams any score is meaningless, so scoring returns 0.</summary>
    private const int MinNgramsForSignal = 20;

    /// <summary>
    /// Joining tokens with a separator keeps ["a","bc"] and ["ab","c"] as different keys, as long
    /// as tokens contain no newline.
    /// </summary>
    private const char Separator = '\n';

    private readonly int _n;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _evictionOrder = new();
    private readonly Queue<string> _history = new();

    public SequenceSurprisal(int n = 4)
    {
        // n of at least 2 ensures every n-gram describes an order rather than a single token.
        if (n < 2) throw new ArgumentOutOfRangeException(nameof(n), "An n-gram needs at least two tokens.");
        _n = n;
    }

    public int LearnedNgramCount => _seen.Count;

    /// <summary>Feed one event as it happens, keeping a rolling window of the last n.</summary>
    public void Observe(string token)
    {
        ArgumentNullException.ThrowIfNull(token);
        // The history persists between calls, so learned n-grams can span the end of one segment
        // and the start of the next.
        _history.Enqueue(token);
        while (_history.Count > _n) _history.Dequeue();
        // Only a full window of n tokens forms an n-gram.
        if (_history.Count == _n) Add(string.Join(Separator, _history));
    }

    /// <summary>Feed every token of a segment in order.</summary>
    public void Observe(IEnumerable<string> tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        foreach (var token in tokens) Observe(token);
    }

    /// <summary>
    /// Fraction of the segment's n-grams that are unseen, in [0, 1]. A segment shorter than n scores 0:
    /// it contains no sequence information, and scoring it at 1.0 would read as maximally surprising.
    /// The score is also 0 while too few n-grams have been learned.
    /// </summary>
    public double ScoreSequence(IReadOnlyList<string> tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        // Scoring requires 20 distinct learned n-grams and at least n tokens in the segment.
        if (_seen.Count < MinNgramsForSignal || tokens.Count < _n) return 0;

        int total = 0, unseen = 0;
        // Six tokens with n = 4 give three n-grams; one unseen yields 0.33.
        for (int i = 0; i + _n <= tokens.Count; i++)
        {
            total++;
            // N-grams are built with the same separator as learned keys so lookups match.
            var ngram = string.Join(Separator, tokens.Skip(i).Take(_n));
            if (!_seen.Contains(ngram)) unseen++;
        }
        return total == 0 ? 0 : (double)unseen / total;
    }

    /// <summary>At the cap, forget the oldest n-grams so new behaviour can enter.</summary>
    private void Add(string ngram)
    {
        // A repeated n-gram is not re-queued. Eviction follows first insertion, not last use.
        if (!_seen.Add(ngram)) return;
        _evictionOrder.Enqueue(ngram);
        while (_evictionOrder.Count > MaxNgrams) _seen.Remove(_evictionOrder.Dequeue());
    }
}
