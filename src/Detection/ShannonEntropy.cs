namespace CyteBex.Core.Detection;

/// <summary>
/// Byte-level Shannon entropy (bits per byte) - the measure behind ransomware encryption
/// detection, since genuinely encrypted content approaches 8.0 regardless of what it
/// encrypts, while normal documents, source code and JSON settings sit clearly lower
/// (compressed/binary content such as images tops out around 6-7.5 in practice).
/// </summary>
public static class ShannonEntropy
{
    /// <summary>Entropy in bits per byte (0.0-8.0, inclusive) over <paramref name="data"/>; 0.0 for an empty span.</summary>
    public static double Measure(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return 0d;
        }

        // One counter for each possible byte value, 1 KB on the stack. Each count is at most the
        // span length, so an int cannot overflow.
        Span<int> counts = stackalloc int[256];
        foreach (var value in data)
        {
            ++counts[value];
        }

        var length = (double)data.Length;
        var total = 0d;

        foreach (var count in counts)
        {
            if (count == 0)
            {
                continue;
            }

            var probability = count / length;
            // Log2 of a probability below 1 is negative, so subtracting adds to the total.
            // Example: two byte values, half each, gives 1.0. All 256 values equally often gives
            // the maximum, 8.0.
            total -= probability * Math.Log2(probability);
        }

        return total;
    }
}
