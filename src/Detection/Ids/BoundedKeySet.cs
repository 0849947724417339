namespace CyteBex.Core.Detection.Ids;

/// <summary>
/// A set of keys that holds at most a fixed number; past it the oldest key is forgotten.
/// Thread safe: it takes its own lock.
/// </summary>
internal sealed class BoundedKeySet
{
    private readonly int _capacity;
    private readonly HashSet<string> _keys;
    private readonly Queue<string> _order = new();
    private readonly Lock _gate = new();

    public BoundedKeySet(int capacity, IEqualityComparer<string> comparer)
    {
        _capacity = capacity;
        _keys = new HashSet<string>(comparer);
    }

    /// <summary>False when the key is already held; otherwise adds it.</summary>
    public bool TryAdd(string key)
    {
        lock (_gate)
        {
            if (!_keys.Add(key))
            {
                return false;
            }

            _order.Enqueue(key);
            while (_order.Count > _capacity)
            {
                _keys.Remove(_order.Dequeue());
            }

            return true;
        }
    }
}
