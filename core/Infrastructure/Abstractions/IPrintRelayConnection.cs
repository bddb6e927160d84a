/*
 * The sending side of a relay connection as handlers receive it: RequestAsync awaits a request's
 * typed result, and Notify sends an event without waiting.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;


public interface IPrintRelayConnection
{
	Task<RequestResult<TResult>> RequestAsync<TResult>(IRequest<TResult> request, CancellationToken cancellationToken = default);

	void Notify(IEvent @event);
}
