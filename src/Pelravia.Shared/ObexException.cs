/*
 * An exception that carries a one-byte code, so catch filters can match specific codes.
 */
namespace Pelravia.Shared;

public sealed class ObexException(string message, byte code) : Exception(message)
{
    public byte Code { get; } = code;
}
