namespace CyteBex.Core.Learning;

/// <summary>
/// Identifies one entity the learning engine builds a baseline for.
/// Value-equal so profiles are found regardless of how a key was reached.
/// </summary>
public readonly record struct EntityKey(LearnedEntityKind Kind, string Id)
{
    /// <summary>Normalises into a stable key.</summary>
    public static EntityKey ForProcessImage(string imageName)
        => new(LearnedEntityKind.ProcessImage,
            Normalise(imageName).ToLowerInvariant());

    /// <summary>Keyed by hash rather than path, because a path changes when a file is
    /// moved; the hash identifies the content that actually runs.</summary>
    public static EntityKey ForApplication(string sha256Hash)
        => new(LearnedEntityKind.Application, Normalise(sha256Hash));

    /// <summary>
    /// Upper-cased so the same device keys the same whichever case the address arrived in.
    /// Separators are not normalised, so "-" and ":" forms give different keys.
    /// </summary>
    public static EntityKey ForDevice(string macAddress)
        => new(LearnedEntityKind.Device, Normalise(macAddress).ToUpperInvariant());

    public static EntityKey ForRemoteHost(string address)
        => new(LearnedEntityKind.RemoteHost, Normalise(address).ToLowerInvariant());

    /// <summary>
    /// The trailing dot is dropped so "example.com." and "example.com" share one profile.
    /// </summary>
    public static EntityKey ForDomain(string domain)
        => new(LearnedEntityKind.Domain,
            Normalise(domain).ToLowerInvariant().TrimEnd('.'));

    public static EntityKey ForPort(int port)
        => new(LearnedEntityKind.Port, port.ToString());

    public static EntityKey ForUser(string userName)
        => new(LearnedEntityKind.User, Normalise(userName).ToLowerInvariant());

    /// <summary>
    /// There is one machine-wide profile with a fixed Id.
    /// </summary>
    public static EntityKey ForMachine() => new(LearnedEntityKind.Machine, "self");

    public override string ToString()
        => $"{Kind}/{Id}";

    /// <summary>
    /// Inverse of <see cref="ToString"/>. Kind is a simple token with no separator, Id is
    /// the rest, so the format round-trips.
    /// </summary>
    public static bool TryParse(string text, out EntityKey key)
    {
        key = default;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var idx = text.IndexOf('/');
        // This rejects an empty Kind (slash first) and an empty Id (slash last). Only the first
        // slash splits, so an Id may itself contain slashes.
        if (idx <= 0 || idx == text.Length - 1)
        {
            return false;
        }

        if (!Enum.TryParse<LearnedEntityKind>(text.AsSpan(0, idx), out var kind))
        {
            return false;
        }

        // The Id is taken as-is and not re-normalised, so the factory casing and trimming rules
        // are not re-applied.
        key = new EntityKey(kind, text[(idx + 1)..]);
        return true;
    }

    /// <summary>
    /// Null, empty or whitespace input throws ArgumentException. Every factory except ForPort and
    /// ForMachine therefore rejects blank ids.
    /// </summary>
    private static string Normalise(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return value.Trim();
    }
}
