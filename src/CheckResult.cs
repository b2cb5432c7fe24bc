/*
 * Pairs a check's state with a message that describes its outcome.
 */
namespace Pelravia;

internal sealed record CheckResult(CheckState State, string Message);
