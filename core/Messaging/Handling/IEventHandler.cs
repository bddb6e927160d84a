/*
 * Typed handler for one event type; AddEventHandlers registers each implementation as transient
 * for every closed form it implements.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Handling;


public interface IEventHandler<in TEvent> where TEvent : IEvent
{
	Task HandleAsync(TEvent @event, IPrintRelayConnection connection, CancellationToken cancellationToken = default);
}
