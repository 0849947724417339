/*
 * Groups a router's kind, base URL, username and secret into one immutable value.
 */
namespace CyteBex.Core.Abstractions;

/// <summary>
/// Two instances are equal only when all four fields match.
/// </summary>
public sealed record RouterCredentials(RouterKind Kind, string BaseUrl, string Username, string Secret);
