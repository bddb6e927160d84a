/*
 * Typed handler for one request type that returns a RequestResult of its response type;
 * AddRequestHandlers registers implementations against each closed form.
 */
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures;
using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Messaging.Abstractions;


public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest
{
	Task<RequestResult<TResponse>> HandleAsync(TRequest request, IPrintRelayConnection connection, CancellationToken cancellationToken = default);
}
