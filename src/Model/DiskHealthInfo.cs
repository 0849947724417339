namespace CyteBex.Core.Model;

/// <summary>Health of one physical disk.</summary>
public sealed record DiskHealthInfo(string Name, DiskHealthStatus Status);
