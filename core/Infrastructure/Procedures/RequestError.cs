/*
 * Failure inside a RequestResult; codes used include REQUEST_FAILED and UNAUTHORIZED.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures;


public class RequestError
{
	public required string Code { get; init; }
	public required string Message { get; init; }
}
