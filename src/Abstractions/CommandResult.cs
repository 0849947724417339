/*
 * Holds a command's outcome: success flag, captured output and error text.
 */
namespace CyteBex.Core.Abstractions;

public sealed record CommandResult(
    bool Succeeded,
    string Output,
    string Error);
