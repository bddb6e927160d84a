/*
 * Takes each incoming event together with the connection it came on, which the handler can use to
 * send back.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;


public interface IPrintRelayConnectionEventHandler
{
	Task HandleAsync(IEvent @event, IPrintRelayConnection connection, CancellationToken cancellationToken);
}
