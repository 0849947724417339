namespace CyteBex.Core.Learning.Anomaly;

/// <summary>
/// Half-Space Trees (in River as <c>anomaly.HalfSpaceTrees</c>): an ensemble of random axis-aligned
/// partitions over a bounded feature space. A region that received very little mass in the reference
/// window is anomalous. This is the "never seen this combination before" detector.
///
/// Details:
/// <list type="bullet">
/// <item>Once a window has completed, scoring reads the reference mass of that window; before that it reads
/// the mass of the window being filled.</item>
/// <item>Descent stops at a leaf or at a node whose mass is below the size limit (windowSize/10); the tree's
/// contribution is that node's mass × 2^(node depth).</item>
/// <item>The raw score is judged against running statistics of learned raw scores; only scores below their
/// mean count as anomalous.</item>
/// </list>
/// </summary>
public sealed class HalfSpaceTrees
{
    private sealed class Node
    {
        public Node(int dimension, double split, Node? left, Node? right)
        {
            Dimension = dimension;
            Split = split;
            Left = left;
            Right = right;
        }

        public int Dimension { get; }
        public double Split { get; }
        /// <summary>Null for a leaf.</summary>
        public Node? Left { get; }
        public Node? Right { get; }

        /// <summary>Mass accumulated in the current (filling) reference window, incremented on the way down.</summary>
        public long LatestMass;
        /// <summary>Mass from the previous completed window: what "recent" looks like, used for scoring.</summary>
        public long ReferenceMass;
    }

    private readonly int _treeCount;
    private readonly int _maxDepth;
    private readonly int _windowSize;
    private readonly int _sizeLimit;
    private readonly int _seed;
    private readonly ExponentialMovingStats _rawStats;
    private string[] _featureOrder = [];
    private Node[] _roots = [];
    private int _latestCount;
    private bool _rolled;
    private long _learned;

    public HalfSpaceTrees(int treeCount = 25, int maxDepth = 8, int windowSize = 250, int seed = 1)
    {
        if (treeCount < 1 || maxDepth < 1 || windowSize < 1) throw new ArgumentOutOfRangeException(nameof(treeCount));
        _treeCount = treeCount;
        _maxDepth = maxDepth;
        _windowSize = windowSize;
        // windowSize 250 gives a limit of 25. The floor of 1 keeps a limit in place for windows
        // under 10.
        _sizeLimit = Math.Max(1, windowSize / 10);
        _seed = seed;
        // Raw-score statistics have a half-life of four windows, so the baseline spans several
        // rolls.
        _rawStats = new ExponentialMovingStats(windowSize * 4);
    }

    public long LearnedCount => _learned;

    /// <summary>
    /// Anomaly score in [0, 1]; higher is more anomalous. Returns 0 until the forest has seen enough data
    /// to know what a normal region looks like.
    /// </summary>
    public double Score(IReadOnlyDictionary<string, double> features)
    {
        ArgumentNullException.ThrowIfNull(features);
        // Scoring stays at 0 until the forest exists, at least two raw scores are known, and one
        // full window has been learned.
        if (_roots.Length == 0 || _rawStats.Count < 2 || _learned < _windowSize) return 0;

        var raw = RawScore(features);
        var sigma = Math.Max(_rawStats.StandardDeviation, 1e-9);
        // Less mass than usual means sparse territory, so only a raw score below the mean counts.
        // z = 2 gives 1 - e^-2 ≈ 0.865.
        var z = (_rawStats.Mean - raw) / sigma;
        if (z <= 0) return 0;
        return Math.Clamp(1 - Math.Exp(-0.5 * z * z), 0, 1);
    }

    public void Learn(IReadOnlyDictionary<string, double> features)
    {
        ArgumentNullException.ThrowIfNull(features);
        // The feature set is fixed by the first Learn. Names that appear later are never split on,
        // and absent ones read as 0.5.
        if (_roots.Length == 0) Build(features.Keys);

        // The raw score is taken before insertion, so the statistics describe how points score
        // against mass that excludes them.
        _rawStats.Observe(RawScore(features));
        foreach (var root in _roots) Insert(root, features, depth: 0);

        _learned++;
        _latestCount++;
        // Every windowSize learns the filling masses become the reference, replacing it wholesale.
        if (_latestCount >= _windowSize)
        {
            foreach (var root in _roots) Roll(root);
            _latestCount = 0;
            // From the first roll onwards, scoring always reads ReferenceMass.
            _rolled = true;
        }
    }

    /// <summary>Score first, then fold the observation in, so an anomaly is not already absorbed into its own reference.</summary>
    public double ScoreThenLearn(IReadOnlyDictionary<string, double> features)
    {
        var score = Score(features);
        Learn(features);
        return score;
    }

    private void Build(IEnumerable<string> featureNames)
    {
        // An ordinal sort makes dimension indices independent of the dictionary's enumeration
        // order.
        _featureOrder = featureNames.OrderBy(n => n, StringComparer.Ordinal).ToArray();
        if (_featureOrder.Length == 0)
            throw new InvalidOperationException("Half-Space Trees need at least one feature.");

        // The same seed and feature names always produce the same forest.
        var random = new Random(_seed);
        _roots = new Node[_treeCount];
        for (int t = 0; t < _treeCount; t++)
        {
            // features are scaled to [0, 1] before they reach the trees
            var mins = new double[_featureOrder.Length];
            var maxs = new double[_featureOrder.Length];
            Array.Fill(maxs, 1.0);
            _roots[t] = BuildNode(0, mins, maxs, random);
        }
    }

    private Node BuildNode(int depth, double[] mins, double[] maxs, Random random)
    {
        // A leaf has dimension -1 and no children.
        if (depth >= _maxDepth) return new Node(-1, 0, null, null);

        var dimension = random.Next(_featureOrder.Length);
        // The split is drawn from the middle half of the node's range; at the root of [0, 1] it
        // falls in [0.25, 0.75].
        var split = mins[dimension] + (maxs[dimension] - mins[dimension]) * (random.NextDouble() * 0.5 + 0.25);

        // The bound arrays are cloned so each subtree narrows its own copy.
        var leftMaxs = (double[])maxs.Clone();
        leftMaxs[dimension] = split;
        var rightMins = (double[])mins.Clone();
        rightMins[dimension] = split;

        return new Node(
            dimension,
            split,
            BuildNode(depth + 1, mins, leftMaxs, random),
            BuildNode(depth + 1, rightMins, maxs, random));
    }

    private void Insert(Node node, IReadOnlyDictionary<string, double> features, int depth)
    {
        // Every node on the path is counted, because scoring may stop at any depth.
        node.LatestMass++;
        if (node.Left is null || depth >= _maxDepth) return;

        var value = Value(features, node.Dimension);
        // A value equal to the split goes right. Right is never null where Left is set.
        Insert(value < node.Split ? node.Left : node.Right!, features, depth + 1);
    }

    /// <summary>Sum over the trees of mass × 2^(node depth) at the node where descent stops.</summary>
    private double RawScore(IReadOnlyDictionary<string, double> features)
    {
        double total = 0;
        foreach (var root in _roots)
        {
            var node = root;
            var depth = 0;
            while (true)
            {
                var mass = _rolled ? node.ReferenceMass : node.LatestMass;
                // Descent stops where the mass is below the limit, because counts that small say
                // little about deeper regions.
                if (node.Left is null || depth >= _maxDepth || mass < _sizeLimit)
                {
                    // A mass of 12 at depth 3 adds 96. The 2^depth factor offsets the roughly
                    // halving volume per level.
                    total += mass * Math.Pow(2, depth);
                    break;
                }
                var value = Value(features, node.Dimension);
                node = value < node.Split ? node.Left : node.Right!;
                depth++;
            }
        }
        return total;
    }

    /// <summary>
    /// Present values are clamped to [0, 1], so an unscaled input still lands inside the root's
    /// range.
    /// </summary>
    private double Value(IReadOnlyDictionary<string, double> features, int dimension)
    {
        // a feature the observation lacks gets the neutral midpoint rather than zero
        return features.TryGetValue(_featureOrder[dimension], out var value)
            ? Math.Clamp(value, 0, 1)
            : 0.5;
    }

    private static void Roll(Node node)
    {
        // The recursion depth is bounded by maxDepth.
        node.ReferenceMass = node.LatestMass;
        node.LatestMass = 0;
        if (node.Left is not null)
        {
            Roll(node.Left);
            Roll(node.Right!);
        }
    }
}
