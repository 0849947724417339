using CyteBex.Core.Events;
using CyteBex.Core.Learning;
using CyteBex.Core.Model;

namespace CyteBex.Core.Abstractions;

public enum ActivationOutcome
{
    /// <summary>
    /// Activated is the zero value, so a default ActivationOutcome reads as Activated.
    /// </summary>
    Activated,

    /// <summary>The server understood the request and declined it.</summary>
    Refused,

    /// <summary>No answer was possible.</summary>
    Unreachable
}
