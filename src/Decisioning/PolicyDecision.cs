namespace CyteBex.Core.Decisioning;

/// <summary>
/// The outcome of one autonomous decision: what is actually done, and what the
/// policy would have done on its own. Logging the two side by side is what lets
/// you audit the policy later instead of trusting it while it runs.
/// <para>
/// <see cref="Action"/> is the final decision; in advisory mode it is always
/// Ask, while <see cref="Suggested"/> keeps the policy's own proposal.
/// </para>
/// </summary>
public sealed record PolicyDecision(PolicyAction Action, PolicyAction Suggested, string Rationale);
