/*
 * Suggested operator response for a detection: review, block, trust or dismiss.
 */
using CyteBex.Core.Abstractions;
using CyteBex.Core.Events;
using CyteBex.Core.Model;

namespace CyteBex.Core.Detection;

public enum RecommendedResponse
{
    Review,
    Block,
    Trust,
    Dismiss
}
