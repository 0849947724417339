namespace CyteBex.Core.Abstractions;

/// <summary>What the reputation sources know about a file.</summary>
public enum FileReputationBand
{
    /// <summary>
    /// Unknown is the zero value, so a default band reads as Unknown.
    /// </summary>
    Unknown,
    KnownGood,
    KnownBad
}
