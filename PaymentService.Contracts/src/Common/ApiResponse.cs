namespace PaymentService.Contracts.Common;

/// <summary>
/// The envelope every server answer comes in: success flag, code, message and data.
/// </summary>
public sealed class ApiResponse<T>
{
    public bool Success { get; set; }
    public string? Code { get; set; }
    public string? Message { get; set; }
    public T? Data { get; set; }
}
