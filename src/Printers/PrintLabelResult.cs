/*
 * Outcome of printing a label: success with no message, or failure carrying one, created only
 * through the two static members.
 */
using System.Diagnostics.CodeAnalysis;

namespace Argon.Sdk.Printers.Relays.WebSocket.Client.Printers;

public sealed class PrintLabelResult
{
    /// <summary>
    /// The attribute tells the compiler ErrorMessage is non-null whenever IsSuccess is false.
    /// </summary>
    [MemberNotNullWhen(false, nameof(ErrorMessage))]
    public bool IsSuccess { get; }

    public string? ErrorMessage { get; }

    private PrintLabelResult(bool isSuccess, string? errorMessage = null)
    {
        IsSuccess = isSuccess;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Each access creates a new instance.
    /// </summary>
    public static PrintLabelResult Success => new(true);

    public static PrintLabelResult Failure(string errorMessage) => new(false, errorMessage);
}
