/*
 * Exception that carries a numeric status code and an error code with its message, both fixed when
 * it is constructed.
 */
namespace LordeVio.Core.Abstractions;

public sealed class KernelApiException : Exception
{
    public KernelApiException(int statusCode, string errorCode, string message) : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public int StatusCode { get; }
    public string ErrorCode { get; }
}
