namespace CyteBex.Core.Detection;

/// <summary>
/// Plain-English background on one trusted program: what it is, why it is normally
/// trusted, and how attackers misuse it.
/// </summary>
public sealed record ProcessFact(string WhatItIs, string WhyItsTrusted, string WhyAttackersAbuseIt);
