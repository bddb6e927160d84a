using Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Procedures.Abstractions;


namespace Argon.Sdk.Printers.Relays.WebSocket.Core.Infrastructure.Abstractions;


public interface IPrintRelayConnectionRequestHandler
{
	/// <summary>
	/// The object returned is sent back as the response's payload.
	/// </summary>
	Task<object> HandleAsync(IRequest request, IPrintRelayConnection connection, CancellationToken cancellationToken);
}
