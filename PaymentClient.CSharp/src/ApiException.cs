/*
 * Carries a failed service call's message together with the server's error code, HTTP status and
 * request path; the message-only constructor leaves these null, zero and empty.
 */
namespace PaymentClient.CSharp;

public sealed class ApiException : Exception
{
    public ApiException(string message) : base(message)
    {
    }

    public ApiException(
        string message,
        string? code,
        int httpStatusCode,
        string requestPath,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        HttpStatusCode = httpStatusCode;
        RequestPath = requestPath;
    }

    public string? Code { get; }

    public int HttpStatusCode { get; }

    public string RequestPath { get; } = string.Empty;
}
