/*
 * What ReceiveAsync returns: a parsed Message, or a close request without one.
 */
namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure;


public class ReceiveResult
{
	public ReceiveResultType Type { get; init; }
	public Message? Message { get; init; }
}
