using CyteBex.Core.Model;

namespace CyteBex.Core.Abstractions;

/// <summary>Reads the local ARP table, seeing every device on the LAN even its DNS cannot resolve.</summary>
public interface IArpTableProvider
{
    /// <summary>The local neighbours, empty when the table cannot be read.</summary>
    IReadOnlyList<NetworkNeighbour> GetNeighbours();

    /// <summary>Solicits every device on the attached subnets so a follow read sees them all.</summary>
    Task PrimeNeighboursAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>The neighbour for one IP address, or null when ARP holds no answer for it.</summary>
    NetworkNeighbour? ResolveNeighbour(string ipAddress) => null;

    /// <summary>Solicits every host on the attached subnets so the table can be read back complete.</summary>
    Task ProbeSubnetAsync(CancellationToken cancellationToken = default) => PrimeNeighboursAsync(cancellationToken);
}
